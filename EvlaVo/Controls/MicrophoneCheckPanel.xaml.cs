/*
 * Runs a microphone test inside one card whose content is swapped between an idle view, a
 * recording view and a result view, with the current view's name stored in the card's tag. The
 * constructor subscribes to the recorder's progress and completion events, and Close removes those
 * handlers and cancels the recorder. Both handlers queue their work onto the panel's dispatcher
 * and drop it once the panel is closed. Progress updates the recording view's bar and label, and
 * completion builds the result view. SetRecording reports each change between recording and not
 * recording to listeners.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using EvlaVo.Helpers;
using EvlaVo.Services.Audio;

namespace EvlaVo.Controls;

internal sealed class MicrophoneCheckPanel : StackPanel
{
    private readonly MicrophoneCheckRecorder _recorder;
    /// <summary>
    /// Single container kept for the panel's whole life; NewContent replaces only its child, tag
    /// and border.
    /// </summary>
    private readonly Border _card;
    private string? _microphoneName;
    /// <summary>
    /// Set only while the recording view is shown, so progress callbacks that arrive after the view
    /// changes find null and do nothing.
    /// </summary>
    private TextBlock? _listening;
    private ProgressBar? _progress;
    private bool _recording;
    /// <summary>
    /// Last progress value in tenths of a second; it starts at -1 so that a first report of 0
    /// seconds still updates the view.
    /// </summary>
    private int _lastTenths = -1;
    /// <summary>
    /// Once set, queued UI callbacks and StartTest return without touching the card.
    /// </summary>
    private bool _closed;

    internal event Action<bool>? RecordingChanged;
    // Fires once a finished test's outcome is on screen.
    internal event Action? ResultShown;

    internal MicrophoneCheckPanel(MicrophoneCheckRecorder recorder)
    {
        _recorder = recorder;
        Spacing = 8;
        _card = AppTheme.CreateCard(new StackPanel(), 20);
        Children.Add(_card);
        _recorder.SpeechSecondsChanged += OnSpeechSeconds;
        _recorder.Completed += OnCompleted;
        ShowIdle();
        // Not awaited, so the name arrives later and redraws only an idle view that is still
        // showing.
        LoadMicrophoneNameAsync();
    }

    internal void Close()
    {
        // Repeated calls return here, so the handlers are removed and the recorder is cancelled
        // only once.
        if (_closed) return;
        _closed = true;
        _recorder.SpeechSecondsChanged -= OnSpeechSeconds;
        _recorder.Completed -= OnCompleted;
        _recorder.Cancel();
        SetRecording(false);
    }

    // If endpoint identity is unavailable the microphone stays unnamed.
    private async Task LoadMicrophoneNameAsync()
    {
        string? name = await _recorder.DescribeMicrophoneAsync();
        // The lookup may finish on another thread, so the update is queued to the panel's
        // dispatcher.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_closed) return;
            _microphoneName = name;
            // Only a still-showing idle view is redrawn; a running test or a result keeps its
            // content, and the name appears in the next view built.
            if (!_recording && _listening is null && _card.Tag as string == "idle") ShowIdle();
        });
    }

    private void ShowIdle()
    {
        var content = NewContent("idle", false);
        AddPassage(content);
        content.Children.Add(Small("Any language works. The test recording is not saved or sent."));
        var start = AppTheme.CreateAccentButton("Start test", (_, _) => StartTest());
        content.Children.Add(Centered(start));
    }

    private void StartTest()
    {
        if (_closed) return;
        var content = NewContent("recording", false);
        AddPassage(content);
        // The bar's range is the recorder's speech target, so reaching the target fills it.
        _progress = new ProgressBar { Minimum = 0, Maximum = MicrophoneCheckRecorder.TargetSpeechSeconds, Value = 0, Margin = new(0, 8, 0, 0) };
        AutomationProperties.SetName(_progress, "Speech heard");
        _listening = Small(MicrophoneCheckText.Listening(0));
        _listening.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(_progress);
        content.Children.Add(_listening);
        content.Children.Add(Centered(AppTheme.CreateSecondaryButton("Stop", (_, _) => _recorder.Stop())));
        // Reset so that the first progress report of a new test updates the view even if it equals
        // the previous test's last value.
        _lastTenths = -1;
        SetRecording(true);
        // Not awaited; progress and the outcome come back through the subscribed events.
        _recorder.StartAsync();
    }

    // Dispatch only when the tenths actually change so the UI thread is not flooded.
    private void OnSpeechSeconds(double seconds)
    {
        // Truncates to tenths, so 1.21 s and 1.27 s both give 12 and only the first of the two is
        // dispatched.
        int tenths = (int)(seconds * 10);
        // Exchange stores the new value and returns the old one atomically, because the recorder
        // may report from a thread other than the UI thread.
        if (Interlocked.Exchange(ref _lastTenths, tenths) == tenths) return;
        DispatcherQueue.TryEnqueue(() =>
        {
            // The view may have been swapped or the panel closed since this work was queued.
            if (_closed || _progress is null || _listening is null) return;
            // Clamped because the speech heard can run past the target.
            _progress.Value = Math.Min(seconds, MicrophoneCheckRecorder.TargetSpeechSeconds);
            _listening.Text = MicrophoneCheckText.Listening(seconds);
        });
    }

    private void OnCompleted(MicrophoneCheckOutcome outcome)
        => DispatcherQueue.TryEnqueue(() => { if (!_closed) ShowResult(outcome); });

    private void ShowResult(MicrophoneCheckOutcome outcome)
    {
        var kind = outcome.Result.Kind;
        bool warning = MicrophoneCheckText.IsWarning(kind);
        // A missing name must not erase a name already known from the pre-test lookup;
        // prefer the fresher one only when it is actually present.
        if (!string.IsNullOrWhiteSpace(outcome.DeviceName)) _microphoneName = outcome.DeviceName;
        var content = NewContent("result", warning);
        var heading = new TextBlock
        {
            Text = (kind == MicrophoneCheckKind.NoCutsFound ? "✓ " : "")
                   + MicrophoneCheckText.Heading(outcome.Result),
            FontSize = 15,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = AppTheme.Brush(warning ? AppTheme.WarningText
                       : kind == MicrophoneCheckKind.NoCutsFound
                           ? AppTheme.AccentGreenText
                           : AppTheme.TextPrimary),
        };
        // The polite live setting and the LiveRegionChanged event raised at the end let screen
        // readers announce the result without interrupting.
        AutomationProperties.SetLiveSetting(heading, AutomationLiveSetting.Polite);
        content.Children.Add(heading);
        var body = MicrophoneCheckText.Body(kind);
        if (body is not null) content.Children.Add(Small(body));
        if (kind == MicrophoneCheckKind.SpeechCut)
        {
            var steps = MicrophoneCheckAdvice.StepsFor(outcome.Identity);
            // The flag is true when the list contains that one particular step, and it changes the
            // wording used for every step.
            bool lenovo = steps.Contains(MicrophoneCheckStep.LenovoVantage);
            foreach (var step in steps) content.Children.Add(Small("• " + MicrophoneCheckText.Step(step, lenovo), true));
        }
        // Denied access gets the privacy-settings link in place of the sound-settings link, so at
        // most one of the two is added.
        if (kind == MicrophoneCheckKind.CaptureFailed && outcome.AccessDenied)
        {
            content.Children.Add(SettingsLink("Open microphone privacy settings", "ms-settings:privacy-microphone"));
        }
        else if (kind is MicrophoneCheckKind.CaptureFailed or MicrophoneCheckKind.NoSound
            or MicrophoneCheckKind.SpeechCut or MicrophoneCheckKind.Quiet)
        {
            content.Children.Add(SettingsLink("Open Sound settings", "ms-settings:sound"));
        }
        if (kind == MicrophoneCheckKind.SpeechCut)
            content.Children.Add(SettingsLink(
                "Where to find these settings",
                "https://microphone-guide.example/microphone-check?src=app-mic",
                "https://microphone-guide.example/microphone-check?src=app-mic"));
        // A clean or merely quiet result makes retesting the secondary button; every other result
        // makes it the accent button.
        bool testAgainIsSecondary = kind is MicrophoneCheckKind.NoCutsFound or MicrophoneCheckKind.Quiet;
        var again = testAgainIsSecondary ? AppTheme.CreateSecondaryButton("Test again", (_, _) => StartTest())
                                   : AppTheme.CreateAccentButton("Test again", (_, _) => StartTest());
        content.Children.Add(Centered(again));
        // Cleared before ResultShown fires, so its listeners already see recording as off.
        SetRecording(false);
        ResultShown?.Invoke();
        // Uses the heading's existing automation peer or creates one, so the live-region event can
        // be raised on it.
        var peer = FrameworkElementAutomationPeer.FromElement(heading)
                   ?? FrameworkElementAutomationPeer.CreatePeerForElement(heading);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    // Reuses the card and swaps its content.
    private StackPanel NewContent(string state, bool warning)
    {
        // Clearing these stops progress callbacks from writing into a view that is no longer
        // shown.
        _progress = null;
        _listening = null;
        var content = new StackPanel { Spacing = 8 };
        _card.Child = content;
        // The tag names the current view, and LoadMicrophoneNameAsync checks it for "idle".
        _card.Tag = state;
        // Amber border for warnings and the normal card border otherwise; the thickness is set
        // again on every swap.
        _card.BorderBrush = AppTheme.Brush(warning ? AppTheme.AccentAmber : AppTheme.CardBorderColor);
        _card.BorderThickness = new Thickness(1);
        return content;
    }

    private void AddPassage(StackPanel content)
    {
        // The name line appears only once a name is known.
        if (_microphoneName is not null)
            content.Children.Add(Small(MicrophoneCheckText.MicrophoneLine(_microphoneName)));
        content.Children.Add(new TextBlock
        {
            Text = "I'm testing my microphone. Today I want to send a note to the team, book a meeting for "
               + "Thursday afternoon, and buy coffee, bread and fresh tomatoes on the way home. After that, "
               + "I'll call my sister and ask whether she wants to join us for dinner on Saturday.",
            FontSize = 15,
            LineHeight = 24,
            TextWrapping = TextWrapping.Wrap,
            Foreground = AppTheme.Brush(AppTheme.TextPrimary),
        });
    }

    private void SetRecording(bool recording)
    {
        // Only real transitions raise RecordingChanged, so calling Close after a result does not
        // report false a second time.
        if (_recording == recording) return;
        _recording = recording;
        RecordingChanged?.Invoke(recording);
    }

    private static TextBlock Small(string text, bool primary = false) => new()
    {
        Text = text,
        FontSize = primary ? 13 : 12,
        TextWrapping = TextWrapping.Wrap,
        Foreground = AppTheme.Brush(primary ? AppTheme.TextPrimary : AppTheme.SubtleText),
    };

    private static FrameworkElement Centered(Button button)
    {
        button.HorizontalAlignment = HorizontalAlignment.Center;
        button.Margin = new(0, 8, 0, 0);
        return button;
    }

    private static TextBlock SettingsLink(string text, string uri, string? tooltip = null)
        => AppTheme.CreateActionLink(text, () => ShellLink.TryOpen(uri), tooltip);
}
