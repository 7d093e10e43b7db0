/*
 * Describes types and members to the XAML framework through IXamlType and IXamlMember.
 * XamlSystemBaseType covers types the framework already knows: it answers most questions with null
 * or false and creates instances by reflection. XamlUserType replaces activation, collection
 * adding and static initialization with delegates, and its content property and member names are
 * set after construction. Neither the types nor XamlMember hold member or type objects; each
 * lookup goes to the provider by name, members by the long name "Type.Member". XamlMember reads
 * and writes values through its Getter and Setter delegates.
 */
using System.Collections;
using Microsoft.UI.Xaml.Markup;

namespace WinUIEx.WinUIEx_XamlTypeInfo;

// A type the XAML framework already knows: only its name and CLR type are described here.
internal class XamlSystemBaseType(string fullName, Type underlyingType) : IXamlType
{
    public string FullName { get; } = fullName;
    public Type UnderlyingType { get; } = underlyingType;
    public virtual IXamlType BaseType => null;
    public IXamlType BoxedType => null;
    public virtual IXamlMember ContentProperty => null;
    public bool IsArray => UnderlyingType.IsArray;
    public virtual bool IsBindable => false;
    public virtual bool IsCollection => false;
    public virtual bool IsConstructible => false;
    public bool IsDictionary => false;
    public bool IsMarkupExtension => false;
    public IXamlType ItemType => null;
    public IXamlType KeyType => null;
    /// <summary>
    /// Works through the parameterless constructor even though IsConstructible reports false for
    /// this base class.
    /// </summary>
    public virtual object ActivateInstance() => Activator.CreateInstance(UnderlyingType);
    public void AddToMap(object instance, object key, object item) => ((IDictionary)instance).Add(key, item);
    public virtual void AddToVector(object instance, object item) => ((IList)instance).Add(item);
    /// <summary>
    /// Parses with the invariant culture, so for a Double type "1.5" gives 1.5 whatever the user's
    /// locale.
    /// </summary>
    public object CreateFromString(string input) => Convert.ChangeType(input, UnderlyingType, System.Globalization.CultureInfo.InvariantCulture);
    public virtual IXamlMember GetMember(string name) => null;
    public virtual void RunInitializer() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(UnderlyingType.TypeHandle);
}

internal sealed class XamlUserType(XamlTypeInfoProvider provider, string fullName, Type underlyingType, IXamlType baseType)
    : XamlSystemBaseType(fullName, underlyingType)
{
    /// <summary>
    /// Only names added through AddMemberName are answered by GetMember; any other name gives null,
    /// even if the provider knows a member by that long name.
    /// </summary>
    private readonly HashSet<string> _memberNames = new();
    private string _contentPropertyName;
    private bool _isBindable;

    /// <summary>
    /// A null Activator makes the type report itself as not constructible, and a null CollectionAdd
    /// makes it report itself as not a collection.
    /// </summary>
    public Func<object> Activator { get; set; }
    public Action StaticInitializer { get; set; }
    public Action<object, object> CollectionAdd { get; set; }
    public bool IsReturnTypeStub { get; private set; }
    public bool IsLocalType { get; private set; }

    public override IXamlType BaseType => baseType;
    public override IXamlMember ContentProperty => _contentPropertyName is null ? null : provider.GetMemberByLongName(_contentPropertyName);
    public override bool IsBindable => _isBindable;
    public override bool IsCollection => CollectionAdd is not null;
    public override bool IsConstructible => Activator is not null;
    public override object ActivateInstance() => Activator();
    public override void AddToVector(object instance, object item) => CollectionAdd(instance, item);
    public override IXamlMember GetMember(string name) =>
        _memberNames.Contains(name) ? provider.GetMemberByLongName(FullName + "." + name) : null;
    public override void RunInitializer() => StaticInitializer();

    public void AddMemberName(string name) => _memberNames.Add(name);
    public void SetContentPropertyName(string longName) => _contentPropertyName = longName;
    public void SetIsReturnTypeStub() => IsReturnTypeStub = true;
    public void SetIsLocalType() => IsLocalType = true;
    public void SetIsBindable() => _isBindable = true;
}

internal sealed class XamlMember(XamlTypeInfoProvider provider, string name, string typeName) : IXamlMember
{
    private string _targetTypeName;

    public Func<object, object> Getter { get; set; }
    public Action<object, object> Setter { get; set; }
    public string Name => name;
    /// <summary>
    /// Looked up in the provider on every read rather than cached; TargetType uses whatever name
    /// SetTargetTypeName last stored.
    /// </summary>
    public IXamlType Type => provider.GetXamlTypeByName(typeName);
    public IXamlType TargetType => provider.GetXamlTypeByName(_targetTypeName);
    public bool IsAttachable { get; private set; }
    public bool IsDependencyProperty { get; private set; }
    public bool IsReadOnly { get; private set; }

    public void SetTargetTypeName(string targetTypeName) => _targetTypeName = targetTypeName;
    public void SetIsAttachable() => IsAttachable = true;
    public void SetIsDependencyProperty() => IsDependencyProperty = true;
    public void SetIsReadOnly() => IsReadOnly = true;
    public object GetValue(object instance) => Getter(instance);
    public void SetValue(object instance, object value) => Setter(instance, value);
}
