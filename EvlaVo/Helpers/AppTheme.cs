/*
 * Shared palette and element factories for views built in code. The dark or light choice comes
 * from the Windows app mode in the registry, read once at type start and then tracked through the
 * user preference event, which raises ThemeChanged on a flip. Each colour property picks between a
 * dark and a light ARGB value from the tracked mode. The factories build cards, buttons, links,
 * scrollers and combo boxes whose rows carry a value in Tag and a small indicator beside the text.
 */
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Views.Pages;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using Windows.UI;

namespace EvlaVo.Helpers;

/// <summary>
/// Colours, brushes and element factories shared by the code-built views; the light or dark
/// palette follows the Windows app mode.
/// </summary>
internal static class AppTheme
{
    private const string PersonalizeKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    /// <summary>
    /// Read when the type is first used; after that only the preference handler changes it.
    /// </summary>
    private static bool s_wasDark = IsDark;

    /// <summary>Raised on the system-events thread when the Windows app mode flips.</summary>
    internal static event Action? ThemeChanged;

    /// <summary>
    /// The static constructor subscribes once for the life of the process.
    /// </summary>
    static AppTheme() => EvlaVo.Services.System.SystemEventsSubscription.Add(() => SystemEvents.UserPreferenceChanged += (_, e) =>
    {
        // Only General preference changes that actually flip the mode count, so repeated events
        // for the same mode raise nothing.
        if (e.Category != UserPreferenceCategory.General || IsDark == s_wasDark) return;
        s_wasDark = !s_wasDark;
        ThemeChanged?.Invoke();
    });

    /// <summary>
    /// A missing value reads as 1, so the light theme is assumed.
    /// </summary>
    internal static bool IsDark => Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", 1) is 0;

    internal static ElementTheme ElementTheme => IsDark ? ElementTheme.Dark : ElementTheme.Light;

    /// <summary>
    /// Computed on every read, so each read after a flip returns the new palette's colour.
    /// </summary>
    internal static Color TextPrimary => Pick(0xFFFFFFFF, 0xFF1A1A1A);
    internal static Color SubtleText => Pick(0xFFA3A3AB, 0xFF5F5F66);
    internal static Color WarningText => Pick(0xFFFFB454, 0xFF9A5B00);
    internal static Color AccentGreenText => Pick(0xFF6CCB5F, 0xFF0F7B0F);
    internal static Color AccentBlueText => Pick(0xFF60CDFF, 0xFF005FB8);
    internal static Color AccentAmber => Pick(0xFFFFB900, 0xFFC27C0E);
    internal static Color CardBorderColor => Pick(0x33FFFFFF, 0x1F000000);
    internal static Color CardBg => Pick(0xFF2B2B2B, 0xFFFBFBFB);
    internal static Color RowBg => Pick(0x14FFFFFF, 0x0C000000);

    private static Color Pick(uint dark, uint light)
    {
        // The tracked mode, not a registry read per brush.
        var v = s_wasDark ? dark : light;
        // Unpacks the 32-bit value into bytes from high to low: alpha, red, green, blue.
        return Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>
    /// Returns a new brush on every call.
    /// </summary>
    internal static SolidColorBrush Brush(Color color) => new(color);

    internal static Border CreateCard(UIElement child, double padding) => new()
    {
        Child = child,
        Padding = new Thickness(padding),
        CornerRadius = new CornerRadius(8),
        Background = Brush(CardBg),
        BorderBrush = Brush(CardBorderColor),
        BorderThickness = new Thickness(1),
    };

    internal static Button CreateAccentButton(string text, RoutedEventHandler onClick)
    {
        var button = CreateSecondaryButton(text, onClick);
        // Without the style in application resources, the button keeps the secondary look.
        if (Application.Current.Resources.TryGetValue("AccentButtonStyle", out var style)) button.Style = (Style)style;
        return button;
    }

    internal static Button CreateSecondaryButton(string text, RoutedEventHandler onClick)
    {
        var button = new Button { Content = text, MinWidth = 96, CornerRadius = new CornerRadius(4) };
        button.Click += onClick;
        return button;
    }

    internal static ActionToggleButton CreateActionToggleButton(string primary, string cancel, bool isPill) => new(primary, cancel, isPill);

    internal static TextBlock CreateActionLink(string text, Action onClick, string? tooltip = null)
    {
        var link = new Hyperlink();
        link.Inlines.Add(new Run { Text = text });
        link.Click += (_, _) => onClick();
        var block = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        block.Inlines.Add(link);
        if (tooltip is not null) ToolTipService.SetToolTip(block, tooltip);
        return block;
    }

    internal static FrameworkElement CreateDialogScroller(UIElement content) => new ScrollViewer
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        // Keeps the scroll bar off the controls.
        Padding = new Thickness(0, 0, 16, 0),
    };

    // The default CarouselPanel centres the selected row and loops; a plain stack lists from the top.
    internal static void UsePlainListPanel(ComboBox combo) => combo.ItemsPanel = (ItemsPanelTemplate)XamlReader.Load(
        "<ItemsPanelTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><StackPanel/></ItemsPanelTemplate>");

    internal static void AddProviderItems(ComboBox combo, IEnumerable<AIProvider> providers)
    {
        // Items are added as plain label strings, so they carry no Tag.
        foreach (var provider in ProviderListLayout.Ordered(providers)) combo.Items.Add(AIProviderDisplay.Label(provider));
    }

    internal static bool TryGetSelectedIndicatorTag(ComboBox combo, out string? tag)
    {
        // True only for a ComboBoxItem with a string Tag, so plain string items, such as the
        // provider labels, give false.
        tag = (combo.SelectedItem as ComboBoxItem)?.Tag as string;
        return tag is not null;
    }

    internal static string? SelectedIndicatorTag(ComboBox? combo)
        => combo is not null && TryGetSelectedIndicatorTag(combo, out var tag) ? tag : null;

    internal static void PopulateImageAspectComboWithIndicators(ComboBox combo, string? selected, IEnumerable<string> aspects)
        => PopulateWithIndicators(combo, selected, aspects, (_, _, aspect) => AspectIndicator(aspect));

    internal static void PopulateImageSizeTierComboWithIndicators(ComboBox combo, string? selected, IEnumerable<string> tiers)
        => PopulateWithIndicators(combo, selected, tiers, LevelIndicator);

    internal static void PopulateImageQualityComboWithIndicators(ComboBox combo, string? selected, IEnumerable<string> qualities)
        => PopulateWithIndicators(combo, selected, qualities, LevelIndicator);

    internal static void PopulateImageThinkingComboWithIndicators(ComboBox combo, string? selected, IEnumerable<string> levels)
        => PopulateWithIndicators(combo, selected, levels, LevelIndicator);

    /// <summary>
    /// One row per value, its Tag the value itself; the selection falls back to the first row when
    /// the wanted value is not offered.
    /// </summary>
    private static void PopulateWithIndicators(ComboBox combo, string? selected, IEnumerable<string> values,
        Func<int, int, string, FrameworkElement> indicator)
    {
        var list = values.ToList();
        combo.Items.Clear();
        for (var i = 0; i < list.Count; i++)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var mark = indicator(i, list.Count, list[i]);
            mark.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(mark);
            // Uppercases only the first letter, as in "high" to "High"; an empty value is shown as
            // it is.
            row.Children.Add(new TextBlock { Text = list[i].Length > 0 ? char.ToUpperInvariant(list[i][0]) + list[i][1..] : list[i] });
            combo.Items.Add(new ComboBoxItem { Content = row, Tag = list[i] });
        }
        var index = list.FindIndex(v => string.Equals(v, selected, StringComparison.OrdinalIgnoreCase));
        // The match ignores case, and a null selected value matches nothing. An empty list leaves
        // no selection.
        combo.SelectedIndex = index >= 0 ? index : list.Count > 0 ? 0 : -1;
    }

    // Filled dots rise with the row's place in the list, which runs from least to most.
    private static FrameworkElement LevelIndicator(int index, int count, string _) => new TextBlock
    {
        Text = new string('●', index + 1) + new string('○', count - index - 1),
        FontSize = 8,
        Foreground = Brush(AccentBlueText),
    };

    // A small frame in the shape of a "w:h" ratio; anything else draws a square.
    private static FrameworkElement AspectIndicator(string aspect)
    {
        var parts = aspect.Split(':');
        double w = 1, h = 1;
        // Any part that is not a positive number resets both sides to 1.
        if (parts.Length != 2 || !double.TryParse(parts[0], out w) || !double.TryParse(parts[1], out h) || w <= 0 || h <= 0) w = h = 1;
        // The longer side is scaled to 16. Example: "16:9" draws 16 by 9, "3:4" draws 12 by 16,
        // and "abc" draws 16 by 16.
        var scale = 16 / Math.Max(w, h);
        return new Border
        {
            Width = w * scale,
            Height = h * scale,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(2),
            BorderBrush = Brush(SubtleText),
        };
    }
}
