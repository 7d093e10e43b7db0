/*
 * App serves XAML type lookups by asking the WinUI control metadata first and the WinUIEx metadata
 * second. It also builds the main window, whose Closed event runs cleanup and exits, and restarts
 * the hotkey hook and standing capture after the machine resumes. The mini recorder pill gets its
 * window events through stored handlers that run via RunPillAction, which drops input from a
 * replaced pill. View-model changes and messages redraw it on the pill's dispatcher through
 * PresentPill, and ShutdownMiniRecorder undoes each subscription. EnhancementDialogState carries
 * the enhancement or image dialog's controls and flags, and it checks reference image files.
 */
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.Win32;
using EvlaVo.Helpers;
using EvlaVo.Models;
using EvlaVo.Models.Enums;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.Input;
using EvlaVo.Services.System;
using EvlaVo.ViewModels;
using EvlaVo.Views;

namespace EvlaVo;

public partial class App
{
    /// <summary>
    /// Created at the first lookup; the WinUIEx provider is built with the App.
    /// </summary>
    private IXamlMetadataProvider? _winUiMetadata;
    private readonly WinUIEx.WinUIEx_XamlTypeInfo.XamlTypeInfoProvider _winUiExMetadata = new();

    private IXamlMetadataProvider WinUiMetadata => _winUiMetadata ??= new Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();

    /// <summary>
    /// A type WinUI does not know falls through to WinUIEx; a null from both goes back to the
    /// caller.
    /// </summary>
    public IXamlType GetXamlType(Type type) => WinUiMetadata.GetXamlType(type) ?? _winUiExMetadata.GetXamlTypeByType(type);

    public IXamlType GetXamlType(string fullName) => WinUiMetadata.GetXamlType(fullName) ?? _winUiExMetadata.GetXamlTypeByName(fullName);

    /// <summary>
    /// Only WinUI's namespace definitions are reported.
    /// </summary>
    public XmlnsDefinition[] GetXmlnsDefinitions() => WinUiMetadata.GetXmlnsDefinitions();

    /// <summary>
    /// Creates the resource dictionary if none exists and merges the WinUI control resources into
    /// it. AppTheme.CreateAccentButton looks up its style in these resources.
    /// </summary>
    private void InitializeComponent() => (Resources ??= new ResourceDictionary()).MergedDictionaries.Add(new XamlControlsResources());

    internal bool IsQuitting => _isQuitting;

    /// <summary>
    /// Resolved from the service container on every access, not held in a field.
    /// </summary>
    private MainViewModel _viewModel => Services.GetRequiredService<MainViewModel>();

    private AppRestartService _restartService => Services.GetRequiredService<AppRestartService>();

    /// <summary>Creates the main window; closing it only hides it (see MainWindow), so Closed means the app is quitting.</summary>
    private void CreateMainWindow()
    {
        var window = new Views.MainWindow();
        _mainWindow = window;
        MainWindowInstance = window;
        MainWindow = window;
        // Cleanup runs before Exit, so it finishes while the app is still up.
        window.Closed += (_, _) =>
        {
            Cleanup();
            Exit();
        };
    }

    private async Task WaitForXamlRootAsync()
    {
        // Polls every 100 ms until the window content has a XamlRoot or the timeout passes. On
        // timeout it just returns, so the root can still be null afterwards.
        var deadline = DateTime.UtcNow + XamlRootWaitTimeout;
        while ((_mainWindow?.Content as FrameworkElement)?.XamlRoot is null && DateTime.UtcNow < deadline)
            await Task.Delay(100);
    }

    private void ExitWithLegalFailure()
    {
        Serilog.Log.Warning("Legal terms not accepted — exiting");
        // The quitting flag is set before the flush and the process exit with code 1.
        _isQuitting = true;
        FlushDurableStateBeforeForcedExit();
        Environment.Exit(1);
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Only a resume acts; suspend and status changes are ignored.
        if (e.Mode != PowerModes.Resume) return;
        Serilog.Log.Information("Power resume — scheduling hotkey hook restart");
        // The work runs on the main window's dispatcher; with no window, nothing is scheduled.
        _mainWindow?.DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                // Same settle time as after unlock: the hook and devices come back slowly after sleep.
                await Task.Delay(1500);
                await TryRestartHotkeyHookAsync("power resume");
                // The standing capture check runs only if launch set the service.
                if (_standingCaptureService is { } standing) await standing.EnsureHealthyAsync("power-resume");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to restart hotkey hook after power resume");
            }
        });
    }

    /// <summary>Creates the recorder pill and drives it from the view model.</summary>
    private void SetupMiniRecorder(MainViewModel vm)
    {
        var window = new MiniRecorderWindow();
        var controller = new MiniRecorderPresentationController(window, window);
        // These fields let PresentPill and ShutdownMiniRecorder reach the same view model, window
        // and controller later.
        _miniRecorderViewModel = vm;
        _miniRecorderWindow = window;
        _pillController = controller;
        // Stop ends a recording; pressed while transcribing or enhancing it cancels that step.
        _pillStopHandler = h => RunPillAction(h, () =>
            vm.RecordingState is RecordingState.Transcribing or RecordingState.Enhancing ? vm.CancelPipelineAsync() : vm.ToggleRecordAsync());
        // The pill's action button redoes or retries the last recording.
        _pillActionHandler = h => RunPillAction(h, vm.RedoOrRetryLastAsync);
        _pillDismissHandler = h => RunPillAction(h, () =>
        {
            // Dismiss drops the message, the last recording and both retry and redo states, then
            // redraws, so the pill can hide once nothing is left to show.
            _pillMessage = null;
            vm.DiscardLastRecording();
            vm.ClearRetryState();
            vm.ClearRedoStatePublic();
            PresentPill();
            return Task.CompletedTask;
        });
        // Hide goes straight to the controller, without the current-pill check of RunPillAction.
        _pillHideHandler = controller.HideByUser;
        _pillMessageActionHandler = h => RunPillAction(h, () =>
        {
            // Any action other than the two named ones, None included, copies the last
            // transcription.
            if (_pillMessage?.Action == PillMessageAction.OpenLicensePage) RestoreMainWindow();
            else if (_pillMessage?.Action == PillMessageAction.CopyEnhancedText) vm.CopyFirstUseFollowUp(ClipboardService.TrySetText);
            else ClipboardService.TrySetText(vm.LastTranscription);
            return Task.CompletedTask;
        });
        // The handlers live in fields so ShutdownMiniRecorder can remove these exact delegate
        // instances.
        window.StopRequested += _pillStopHandler;
        window.ActionRequested += _pillActionHandler;
        window.DismissRequested += _pillDismissHandler;
        window.HideRequested += _pillHideHandler;
        window.MessageActionRequested += _pillMessageActionHandler;
        vm.PropertyChanged += OnMiniRecorderViewModelChanged;
        vm.MiniRecorderMessage += OnMiniRecorderMessage;
        // A monitor or DPI change moves the pill to the new work area.
        _miniRecorderDisplaySettingsChangedHandler = (_, _) => window.DispatcherQueue.TryEnqueue(PresentPill);
        // Kept in a field so shutdown can dispose it and stop the redraws.
        _displayChangeListener = new DisplayChangeListener(_miniRecorderDisplaySettingsChangedHandler);
        PresentPill();
    }

    /// <summary>
    /// Text, tone and action of the message on the idle pill; null when none is shown.
    /// </summary>
    private (string Text, MiniRecorderTone Tone, PillMessageAction Action)? _pillMessage;
    private static readonly TimeSpan PillMessageLife = TimeSpan.FromSeconds(5);
    private DateTime _pillMessageUntilUtc;


    /// <summary>
    /// An async void has no caller to observe a fault, so any exception from the action is logged
    /// here instead.
    /// </summary>
    private async void RunPillAction(PillHandle handle, Func<Task> action)
    {
        // Input from a pill that has since been replaced is ignored.
        if (_pillController?.IsCurrent(handle) != true) return;
        try { await action(); }
        catch (Exception ex) { Serilog.Log.Error(ex, "Mini recorder action failed"); }
    }

    /// <summary>
    /// Message state changes only on the pill's dispatcher, so it never changes while PresentPill
    /// is drawing.
    /// </summary>
    private void OnMiniRecorderMessage(string text, MiniRecorderTone tone, PillMessageAction action) =>
        _miniRecorderWindow?.DispatcherQueue.TryEnqueue(() =>
        {
            _pillMessage = (text, tone, action);
            _pillMessageUntilUtc = DateTime.UtcNow + PillMessageLife;
            PresentPill();
        });

    private void OnMiniRecorderViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these four properties affect the pill; any other change is ignored.
        if (e.PropertyName is nameof(MainViewModel.IsMiniRecorderVisible) or nameof(MainViewModel.RecordingState)
            or nameof(MainViewModel.ArmedAffordance) or nameof(MainViewModel.StatusText))
            _miniRecorderWindow?.DispatcherQueue.TryEnqueue(PresentPill);
    }

    private void PresentPill()
    {
        // Both are set only between SetupMiniRecorder and ShutdownMiniRecorder; outside that
        // window there is nothing to draw.
        if (_miniRecorderViewModel is not { } vm || _pillController is null) return;
        var state = vm.RecordingState;
        // A message belongs to the idle pill it was raised on; the next recording replaces it, and a plain
        // one that has faded does not come back with a later redraw.
        if (state != RecordingState.Idle
            || _pillMessage is { Action: PillMessageAction.None } && DateTime.UtcNow >= _pillMessageUntilUtc) _pillMessage = null;
        // Any armed state other than Redo or Retry shows no affordance.
        AffordanceKind? affordance = vm.ArmedAffordance switch
        {
            ArmedAffordance.Redo => AffordanceKind.Redo,
            ArmedAffordance.Retry => AffordanceKind.Retry,
            _ => null,
        };
        // Shown only when the view model allows it and there is something to show: a non-idle
        // state, an affordance or a message. Text takes the message first; otherwise idle shows
        // nothing, and a busy state shows StatusText, or the state's name when that is empty.
        // Example: Transcribing with an empty StatusText shows "Transcribing". A message that
        // carries an action is kept past its five seconds while idle.
        _pillController.Present(
            vm.IsMiniRecorderVisible && (state != RecordingState.Idle || affordance is not null || _pillMessage is not null),
            state,
            _pillMessage?.Text ?? (state == RecordingState.Idle ? "" : vm.StatusText is { Length: > 0 } status ? status : state.ToString()),
            _pillMessage?.Tone,
            affordance,
            _pillMessage?.Action ?? PillMessageAction.None);
    }

    private void ShutdownMiniRecorder()
    {
        if (_miniRecorderViewModel is { } vm)
        {
            vm.PropertyChanged -= OnMiniRecorderViewModelChanged;
            vm.MiniRecorderMessage -= OnMiniRecorderMessage;
        }
        // Disposed before the window closes, so display changes no longer queue redraws.
        _displayChangeListener?.Dispose();
        _displayChangeListener = null;
        if (_miniRecorderWindow is { } window)
        {
            window.StopRequested -= _pillStopHandler;
            window.ActionRequested -= _pillActionHandler;
            window.DismissRequested -= _pillDismissHandler;
            window.HideRequested -= _pillHideHandler;
            window.MessageActionRequested -= _pillMessageActionHandler;
            // A failed close is logged and shutdown goes on; the fields below are cleared either
            // way.
            try { window.Close(); } catch (Exception ex) { Serilog.Log.Debug(ex, "Mini recorder close failed"); }
        }
        _miniRecorderWindow = null;
        // With the controller gone, RunPillAction ignores late input and PresentPill returns
        // early.
        _pillController = null;
        _miniRecorderViewModel = null;
    }

    private sealed partial class EnhancementDialogState
    {
        public App app = null!;
        public AIEnhancementService enhancement = null!;
        public MainViewModel.RedoContext capturedContext = null!;
        public bool isImageGeneration;
        public ComboBox providerCombo = null!;
        public ComboBox modelCombo = null!;
        public ComboDropDownGate modelGate = null!;
        public int refreshGen;
        public ContentDialog dialog = null!;
        public ContentDialog? dialogRef;
        public bool dialogClosed;
        public bool modelsAvailable;
        public bool suppressModelTracking;
        public bool userAdjustedModel;
        public Action? updateConfirmEnabled;
        public Action? regateImageOptions;
        public Action? refreshReferenceAdvisory;
        public TextBox inputBox = null!;
        public ComboBox? aspectCombo, sizeCombo, qualityCombo, thinkingCombo, versionsCombo;
        public TextBlock? aspectLabel, sizeLabel, qualityLabel, thinkingLabel, batchBudgetNote;
        public QualitySelectionTracker qualityAsk = null!;
        public QualitySelectionTracker thinkingAsk = null!;
        public List<ReferenceImageSelection> pendingReferences = new();
        public string? lastLoggedOffer;

        /// <summary>
        /// Compares full paths without regard to case, so relative and absolute forms of one file
        /// count as the same.
        /// </summary>
        private static bool SamePath(string a, string b) =>
            string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

        private static bool TryValidateReferenceImage(string path, out string? problem, out long size)
        {
            var file = new FileInfo(path);
            // The extension is lowercased before the lookup. Existence is checked before Length is
            // read, because FileInfo.Length throws for a missing file.
            problem = !ReferenceImagePolicy.SupportedReferenceExtensions.Contains(file.Extension.ToLowerInvariant()) ? "Unsupported image type."
                : !file.Exists ? "Image not found."
                : file.Length == 0 ? "Image file is empty."
                : null;
            // A rejected file reports size 0.
            size = problem is null ? file.Length : 0;
            return problem is null;
        }

        // Image dialogs offer only providers that can generate images; text dialogs offer all.
        internal bool IsProviderOffered(AIProvider provider) => !isImageGeneration || ImageOptions.DefaultModelFor(provider) is not null;
    }
}
