// Stand-in for WinUIEx's TitleBar control and its TitleBarTemplateSettings, with the members the XAML type info reads and writes.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace WinUIEx;

public class TitleBar : Control
{
    private static DependencyProperty Register<T>(string name) =>
        DependencyProperty.Register(name, typeof(T), typeof(TitleBar), new PropertyMetadata(default(T)));

    public static readonly DependencyProperty IconSourceProperty = Register<IconSource>(nameof(IconSource));
    public static readonly DependencyProperty HeaderProperty = Register<object>(nameof(Header));
    public static readonly DependencyProperty TitleProperty = Register<string>(nameof(Title));
    public static readonly DependencyProperty SubtitleProperty = Register<string>(nameof(Subtitle));
    public static readonly DependencyProperty ContentProperty = Register<object>(nameof(Content));
    public static readonly DependencyProperty FooterProperty = Register<object>(nameof(Footer));
    public static readonly DependencyProperty IsBackButtonVisibleProperty = Register<bool>(nameof(IsBackButtonVisible));
    public static readonly DependencyProperty IsBackEnabledProperty = Register<bool>(nameof(IsBackEnabled));
    public static readonly DependencyProperty IsPaneToggleButtonVisibleProperty = Register<bool>(nameof(IsPaneToggleButtonVisible));
    public static readonly DependencyProperty TemplateSettingsProperty = Register<TitleBarTemplateSettings>(nameof(TemplateSettings));

    /// <summary>
    /// No DefaultStyleKey is set here. WinUIEx's TitleBar loads its own default template; this
    /// control has none of its own and draws nothing unless a style supplies a template.
    /// </summary>
    public TitleBar() => SetValue(TemplateSettingsProperty, new TitleBarTemplateSettings());

    public IconSource IconSource { get => (IconSource)GetValue(IconSourceProperty); set => SetValue(IconSourceProperty, value); }
    public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Subtitle { get => (string)GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }
    public object Content { get => GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
    public object Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }
    public bool IsBackButtonVisible { get => (bool)GetValue(IsBackButtonVisibleProperty); set => SetValue(IsBackButtonVisibleProperty, value); }
    public bool IsBackEnabled { get => (bool)GetValue(IsBackEnabledProperty); set => SetValue(IsBackEnabledProperty, value); }
    public bool IsPaneToggleButtonVisible { get => (bool)GetValue(IsPaneToggleButtonVisibleProperty); set => SetValue(IsPaneToggleButtonVisibleProperty, value); }
    public TitleBarTemplateSettings TemplateSettings => (TitleBarTemplateSettings)GetValue(TemplateSettingsProperty);
}

public class TitleBarTemplateSettings : DependencyObject;
