/*
 * Checks lookups in the generated XAML type-info provider for `WinUIEx.TitleBar` that resolve
 * without a running WinUI. It covers the type's base, members and flags, and whether repeated
 * lookups by name, type or long member name give back the same objects.
 */
using WinUIEx.WinUIEx_XamlTypeInfo;
using Xunit;

namespace EvlaVo.Tests.XamlTypeInfo;

// Only look-ups that stay inside this provider: a return-type stub of another library (e.g. Byte)
// would ask WinUI's own provider, which needs a running WinUI.
public class XamlTypeInfoProviderTests
{
    [Fact]
    public void TitleBarByNameIsLocalUserTypeOverControlWithItsMembersAndSharedWithTypeLookup()
    {
        var provider = new XamlTypeInfoProvider();
        var type = provider.GetXamlTypeByName("WinUIEx.TitleBar");

        Assert.True(Assert.IsType<XamlUserType>(type).IsLocalType);
        Assert.True(type.IsConstructible);
        Assert.Equal("Microsoft.UI.Xaml.Controls.Control", type.BaseType.FullName);
        Assert.Equal("Title", type.GetMember("Title").Name);
        Assert.Equal("IsBackButtonVisible", type.GetMember("IsBackButtonVisible").Name);
        Assert.Null(type.GetMember("NoSuchMember"));
        // A lookup by CLR type returns the same object as the lookup by name.
        Assert.Same(type, provider.GetXamlTypeByType(typeof(WinUIEx.TitleBar)));
        // An empty name resolves to null.
        Assert.Null(provider.GetXamlTypeByName(""));
    }

    [Fact]
    public void MembersByLongNameCarryTheirTypeAndFlags()
    {
        var provider = new XamlTypeInfoProvider();
        var title = provider.GetMemberByLongName("WinUIEx.TitleBar.Title");

        Assert.Equal("String", title.Type.FullName);
        Assert.True(title.IsDependencyProperty);
        Assert.False(title.IsReadOnly);
        // Looking up the same long name again returns the same member instance.
        Assert.Same(title, provider.GetMemberByLongName("WinUIEx.TitleBar.Title"));
        // The lookup also covers a member of a WinUI control type, which is reported as read-only.
        Assert.True(provider.GetMemberByLongName("Microsoft.UI.Xaml.Controls.TreeViewNode.Depth").IsReadOnly);
        Assert.Null(provider.GetMemberByLongName("WinUIEx.TitleBar.Missing"));
    }
}
