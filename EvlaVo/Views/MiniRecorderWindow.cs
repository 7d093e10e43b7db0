/*
 * Shows the recorder pill for each PillPresentation the controller renders, and also serves as the
 * controller's one-shot fade timer through Arm. Render stores the presentation's handle and hides
 * the window when the presentation is not visible. Otherwise it sets the text, the tone colour and
 * which buttons show, sizes the window for the monitor's DPI, centres it near the bottom of the
 * work area and shows it without activating it. Each button click raises its event with the last
 * rendered handle, so a listener can tell a stale pill from the current one.
 */
using EvlaVo.Models.Enums;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace EvlaVo.Views;

/// <summary>The always-on-top recorder pill; it never takes focus from the window being dictated into.</summary>
public sealed class MiniRecorderWindow : Window, IMiniRecorderRenderer, IPillScheduler
{
    public readonly record struct MonitorPlacement(RectInt32 WorkArea);

    private readonly TextBlock _text = new() { FontSize = 13, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 260, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly Button _stop, _action, _message, _hide, _dismiss;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _timer;
    /// <summary>
    /// Updated on every Render, a hide included, so a click always reports the presentation last
    /// rendered.
    /// </summary>
    private PillHandle? _handle;

    public event Action<PillHandle>? DismissRequested;
    public event Action<PillHandle>? ActionRequested;
    public event Action<PillHandle>? StopRequested;
    public event Action<PillHandle>? HideRequested;
    public event Action<PillHandle>? MessageActionRequested;

    public MiniRecorderWindow()
    {
        // Each button gets a lambda that reads its event only at click time, so handlers added
        // after construction are still called; before the first Render no handle is set and a
        // click raises nothing.
        _stop = Make("\uE71A", "Stop", () => StopRequested);
        _action = Make("\uE72C", "Redo", () => ActionRequested);
        _message = Make("\uE8A7", "Open", () => MessageActionRequested);
        _hide = Make("\uE921", "Hide", () => HideRequested);
        _dismiss = Make("\uE711", "Dismiss", () => DismissRequested);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Padding = new Thickness(14, 4, 6, 4) };
        foreach (var child in new UIElement[] { _text, _stop, _action, _message, _hide, _dismiss }) row.Children.Add(child);
        Content = new Border { CornerRadius = new CornerRadius(20), Background = new SolidColorBrush(ColorHelper.FromArgb(235, 32, 32, 36)), Child = row, RequestedTheme = ElementTheme.Dark };
        Title = "EvlaVo recorder";
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.SetBorderAndTitleBar(false, false);
            presenter.IsAlwaysOnTop = true;
            presenter.IsResizable = presenter.IsMaximizable = presenter.IsMinimizable = false;
        }
        AppWindow.IsShownInSwitchers = false;
        // Only Quit closes the pill; Alt+F4 on it must not leave App holding a closed window.
        AppWindow.Closing += (_, e) => e.Cancel = !((App)Application.Current).IsQuitting;
        // Stopping the timer on close keeps a pending fade from firing after the window is gone.
        Closed += (_, _) => _timer?.Stop();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    public void Render(PillPresentation presentation)
    {
        _handle = presentation.Handle;
        if (!presentation.Visible)
        {
            AppWindow.Hide();
            return;
        }
        _text.Text = presentation.Text;
        _text.Foreground = new SolidColorBrush(presentation.Tone switch
        {
            MiniRecorderTone.Success => Colors.LightGreen,
            MiniRecorderTone.Warning => Colors.Orange,
            MiniRecorderTone.Error => Colors.IndianRed,
            _ => Colors.White,
        });
        // Stop shows only while recording, transcribing or enhancing; Dismiss below shows only
        // when idle.
        _stop.Visibility = Shown(presentation.State is RecordingState.Recording or RecordingState.Transcribing or RecordingState.Enhancing);
        _action.Visibility = Shown(presentation.Affordance is not null);
        // Any affordance other than Retry gets the Redo tooltip, and so does no affordance, where
        // the button is collapsed anyway.
        ToolTipService.SetToolTip(_action, presentation.Affordance == AffordanceKind.Retry ? "Retry" : "Redo");
        _message.Visibility = Shown(presentation.MessageAction != PillMessageAction.None);
        // Any message action other than CopyEnhancedText, None included, gets the Open license
        // tooltip.
        ToolTipService.SetToolTip(_message, presentation.MessageAction == PillMessageAction.CopyEnhancedText ? "Copy text" : "Open license");
        _dismiss.Visibility = Shown(presentation.State == RecordingState.Idle);
        // AppWindow sizes in physical pixels; the pill's layout is in effective pixels.
        var scale = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)) / 96.0;
        // At 144 DPI the scale is 1.5, so the pill becomes 630 by 66 physical pixels; the int cast
        // drops any fraction.
        AppWindow.Resize(new SizeInt32((int)(420 * scale), (int)(44 * scale)));
        // The resize comes first, so Place centres the new size; with no display found for the
        // window, the primary display's work area is used.
        Place(new MonitorPlacement(DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea));
        AppWindow.Show(false);
    }

    /// <summary>
    /// For a work area at 0,0 of 1920 by 1040 and a 630 by 66 pill, the pill lands at 645, 950. The
    /// 24-pixel gap is physical and is not scaled by DPI.
    /// </summary>
    public void Place(MonitorPlacement target) => AppWindow.Move(new PointInt32(
        target.WorkArea.X + (target.WorkArea.Width - AppWindow.Size.Width) / 2,
        target.WorkArea.Y + target.WorkArea.Height - AppWindow.Size.Height - 24));

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    /// <summary>
    /// Only one timer exists at a time: arming again stops the previous one, so a newer fade
    /// replaces a pending one instead of both firing. A null delay means five seconds.
    /// </summary>
    public void Arm(TimeSpan? delay, Action onFire)
    {
        _timer?.Stop();
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = delay ?? TimeSpan.FromSeconds(5);
        _timer.IsRepeating = false;
        _timer.Tick += (_, _) => onFire();
        _timer.Start();
    }

    private Button Make(string glyph, string tip, Func<Action<PillHandle>?> handlers)
    {
        var button = new Button { Content = new FontIcon { Glyph = glyph, FontSize = 12 }, Padding = new Thickness(7), Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0) };
        ToolTipService.SetToolTip(button, tip);
        // The click reports the pill it was shown for, so the controller can ignore a stale one.
        button.Click += (_, _) => { if (_handle is { } handle) handlers()?.Invoke(handle); };
        return button;
    }

    private static Visibility Shown(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
}
