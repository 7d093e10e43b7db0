/*
 * Drives the voice pipeline. A hotkey toggle starts a recording aimed at the foreground window,
 * and a second toggle stops it, transcribes it, runs an optional AI prompt, then pastes or copies
 * the text and writes a history row. Image prompts go to a background image job instead.
 * RecordingState moves from Idle through Starting, Recording, Transcribing and Enhancing, and
 * FinishPipeline returns it to Idle while releasing the stage's cancellation source and the
 * recording's focus claim. The shared _pipelineCts lets CancelPipelineAsync stop whichever stage
 * is running. Outcomes arm either a Retry of the kept WAV or a Redo of the prompt, and users see
 * results through the MiniRecorderMessage event.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using EvlaVo.Helpers;
using EvlaVo.Models;
using EvlaVo.Models.Enums;
using EvlaVo.Models.Entities;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.AIEnhancement.LocalEngine;
using EvlaVo.Services.AppMode;
using EvlaVo.Services.Audio;
using EvlaVo.Services.Data;
using EvlaVo.Services.Input;
using EvlaVo.Services.Interaction;
using EvlaVo.Services.Legal;
using EvlaVo.Services.Licensing;
using EvlaVo.Services.System;
using EvlaVo.Services.TextProcessing;
using EvlaVo.Services.Transcription;
using Serilog;

namespace EvlaVo.ViewModels;

public partial class MainViewModel
{
    internal const string OutOfCreditsMessage = "Out of credits — top up your provider account";
    internal const string OutOfCreditsMessageShort = "Out of credits";
    /// <summary>
    /// Caps in UTF-16 code units for pill text; ComposeFallbackFailureStatus takes its cap as a
    /// parameter and hands it to TruncateForMiniRecorder.
    /// </summary>
    internal const int DefaultPillMaxCodeUnits = 55;
    internal const int ProviderMessageMaxCodeUnits = 90;
    internal const string DiskFullPillMessage = "Disk full — free some space and retry";
    /// <summary>
    /// DescribePreflightFailure matches an InvalidOperationException against this exact text, so
    /// editing it changes which failures keep their own wording on the pill.
    /// </summary>
    internal const string DownloadCancelledMessage = "Model download cancelled";

    /// <summary>
    /// This is a property, so each use asks the static Serilog Log for a logger tagged with this
    /// type as its source context.
    /// </summary>
    private static ILogger Logger => Log.ForContext<MainViewModel>();

    /// <summary>
    /// What a redo runs again: the text and its prompt, where the result goes, and the choices of
    /// the previous run that seed the picker. PreviousReferences is the seeding name of References.
    /// </summary>
    public sealed record RedoContext(
        string RawText,
        string? EnhancedText,
        CustomPrompt? Prompt,
        bool WasImageGeneration,
        IntPtr TargetWindow = default,
        bool WasPushToTalk = false,
        string? TranscriptionModelName = null,
        string? TranscriptionLanguage = null,
        AIProvider? PreviousProvider = null,
        string? PreviousModel = null,
        string? PreviousImageAspect = null,
        string? PreviousImageSizeTier = null,
        string? PreviousImageQuality = null,
        int? PreviousImageCount = null,
        bool IsNewGeneration = false,
        IReadOnlyList<ReferenceImageSelection>? References = null,
        string? PreviousImageThinking = null,
        IntPtr ScreenshotSourceWindow = default,
        bool ScreenshotMatchedPid = false,
        string SelectedText = "",
        int? MaxCompletionTokens = null,
        bool OnHistory = false,
        IReadOnlyList<ReferenceImageSelection>? PreviousReferences = null)
    {
        /// <summary>
        /// Replaces the positional References property, so a context built with only
        /// PreviousReferences still exposes that list as References. A with expression copies the
        /// stored value and does not rerun this initializer.
        /// </summary>
        public IReadOnlyList<ReferenceImageSelection>? References { get; init; } = References ?? PreviousReferences;
    }

    private readonly IServiceProvider _services;
    /// <summary>
    /// Its callback sets _enhancementPickerActive back to 0 when the redo picker confirms or
    /// cancels, and its BlocksRecording gates ToggleRecordAsync.
    /// </summary>
    private readonly PickerWait _pickerWait;
    /// <summary>
    /// Holds one captured paste target under an owner, Recording or Redo. Release reports whether
    /// it let go, and only then is the shown app name cleared.
    /// </summary>
    private readonly FocusSlot _focusSlot = new();
    /// <summary>
    /// Captured when the view model is built. When it is null, OnUi and OnFirstUseFollowUpSettled
    /// run their work inline on the calling thread.
    /// </summary>
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private long _pickerGeneration;
    private bool _pickerFromChooser;
    /// <summary>
    /// An int so Interlocked.Exchange can reset it from the picker's callback; 0 means no picker
    /// holds the enhancement dialog.
    /// </summary>
    private int _enhancementPickerActive;
    /// <summary>
    /// Set only when a picker opens during a running session. It is cleared when a new recording
    /// starts and in FinishPipeline, not when the dialog closes, so that session stays copy-only.
    /// </summary>
    private bool _pasteSuppressedByPicker;
    private int? _lastTranscriptionHistoryId;
    /// <summary>
    /// A counter rather than a flag, so overlapping dialogs each keep IsPickerDialogVisible true
    /// until the last one is disposed.
    /// </summary>
    private int _pickerDialogs;
    /// <summary>
    /// Resolved from the target app's process name at each start. It supplies the language override
    /// and the enhancement switch and prompt for that take.
    /// </summary>
    private AppModeConfig? _activeAppModeConfig;
    /// <summary>
    /// The running stage's cancellation source. FinishPipeline clears it only when it is still the
    /// same instance, so a newer stage's source survives an older stage's cleanup.
    /// </summary>
    private CancellationTokenSource? _pipelineCts;
    private IntPtr _recordingTarget;
    private bool _recordingIsPushToTalk;
    private CustomPrompt? _recordingPrompt;

    /// <summary>
    /// The toolkit's source generator turns each field into a public property that raises change
    /// notification, and the code below sets those properties.
    /// </summary>
    [ObservableProperty] private RecordingState _recordingState;
    [ObservableProperty] private ArmedAffordance _armedAffordance;
    [ObservableProperty] private bool _isMiniRecorderVisible;
    [ObservableProperty] private string _lastTranscription = "";
    [ObservableProperty] private bool _isModelLoaded;
    [ObservableProperty] private bool _isDownloadingModel;
    [ObservableProperty] private string _downloadModelName = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _pasteTargetAppName = "";

    /// <summary>A pill message: text, accent and the action its click offers.</summary>
    public event Action<string, MiniRecorderTone, PillMessageAction>? MiniRecorderMessage;
    /// <summary>
    /// These events ask the view to do something and wait for the task it returns. If several
    /// handlers are attached, C# returns only the last handler's task.
    /// </summary>
    public event Func<TranscriptionRetryPickerRequest, CancellationToken, Task<TranscriptionRetrySelection?>>? ShowTranscriptionRetryPickerRequested;
    public event Func<CancellationToken, Task<RedoChoice?>>? ShowRedoChoiceRequested;
    public event Func<bool, RedoContext, CancellationToken, Task?>? ShowModelPickerRequested;
    public event Func<RedoContext, CancellationToken, Task<EnhancementDialogSelection?>>? ShowImageOptionsPickerRequested;

    public MainViewModel(IServiceProvider services)
    {
        // The container is kept rather than the services themselves; each service is looked up
        // when it is first needed.
        _services = services;
        // Confirm and cancel end the redo picker, and with it the claim on the enhancement dialog.
        _pickerWait = new(() => Interlocked.Exchange(ref _enhancementPickerActive, 0));
    }

    // Resolved on use: these services reach back to the view models App builds around this one.
    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();
    /// <summary>
    /// Each access goes back to the container, so these names look like fields but are lookups, not
    /// cached references.
    /// </summary>
    private SettingsService _settings => Get<SettingsService>();
    private RedoCoordinator _redoCoordinator => Get<RedoCoordinator>();
    private LastRecordingSlot _lastRecording => Get<LastRecordingSlot>();
    private ReferencePersistence _referencePersistence => Get<ReferencePersistence>();
    private TranscriptionHistoryWriter _historyWriter => Get<TranscriptionHistoryWriter>();
    private TranscriptionHistoryService _historyService => Get<TranscriptionHistoryService>();
    private ModelDownloadManager _modelDownloader => Get<ModelDownloadManager>();
    private LocalModelPreparer _localModels => Get<LocalModelPreparer>();
    private TranscriptionServiceRegistry _transcriptionRegistry => Get<TranscriptionServiceRegistry>();
    private ImageGenerationJobService _imageJob => Get<ImageGenerationJobService>();
    private AIEnhancementService _enhancement => Get<AIEnhancementService>();
    // The redo card holds the paste target through the slot's Redo claim.
    private FocusSlot _redoFocusRetention => _focusSlot;

    /// <summary>
    /// True in every non-Idle state, Starting and Enhancing included, not just while audio is being
    /// captured.
    /// </summary>
    public bool IsRecordingPipelineBusy => RecordingState != RecordingState.Idle;
    /// <summary>
    /// A volatile read, because the counter is changed with Interlocked and may be read from
    /// another thread.
    /// </summary>
    public bool IsPickerDialogVisible => Volatile.Read(ref _pickerDialogs) > 0;

    /// <summary>
    /// The caller disposes the returned object to end the dialog's hold, for example in a using
    /// block around the dialog's lifetime.
    /// </summary>
    public IDisposable BeginPickerDialogVisible()
    {
        // The dialog takes the focus the running session would paste into, so its result is only copied.
        if (RecordingState != RecordingState.Idle) _pasteSuppressedByPicker = true;
        Interlocked.Increment(ref _pickerDialogs);
        return new ReleaseOnDispose(() => Interlocked.Decrement(ref _pickerDialogs));
    }

    /// <summary>
    /// Starts a recording, or stops the running one and transcribes it. A prompt hotkey passes its
    /// prompt's id, and the hold-to-talk key says so.
    /// </summary>
    public async Task ToggleRecordAsync(string? promptId = null, bool pushToTalk = false)
    {
        // A held key released while the model still loads stops the take as soon as it records.
        if (RecordingState == RecordingState.Starting && pushToTalk)
        {
            _stopWhenStarted = true;
            return;
        }
        if (RecordingState == RecordingState.Recording)
        {
            // Whether the take was held or tapped is known only when it stops.
            _recordingIsPushToTalk = pushToTalk;
            await StopAndTranscribeAsync();
            return;
        }
        // Transcribing and Enhancing, and a tapped toggle while Starting, land here.
        if (RecordingState != RecordingState.Idle)
        {
            Logger.Information("Record toggle ignored — pipeline is busy (state={State})", RecordingState);
            return;
        }
        if (App.IsExclusiveMaintenanceActive())
        {
            EmitMiniRecorderMessage("Update in progress — please wait", MiniRecorderTone.Warning);
            return;
        }
        if (_pickerWait.BlocksRecording)
        {
            EmitMiniRecorderMessage("Finish the open dialog first", MiniRecorderTone.Warning);
            return;
        }
        // Nothing is recorded before the welcome and the legal terms are through.
        if (!_settings.GetBool("hasCompletedOnboarding", false) || Get<LegalAcceptanceService>().RequiresPromptAtStartup())
        {
            EmitMiniRecorderMessage("Finish setting up EvlaVo first", MiniRecorderTone.Warning);
            return;
        }
        if (!IsLicenseAllowingRecording(out var message, out _))
        {
            EmitLicenseRefusalPill(message);
            return;
        }
        SpeechSpeedCheck.Current?.CancelForUserWork();
        // The state is set before the first await, so a second toggle during model loading sees
        // Starting and not Idle.
        RecordingState = RecordingState.Starting;
        _stopWhenStarted = false;
        // Each start bumps the epoch, which lets CopyFirstUseFollowUp tell whether a recording
        // began during a copy click.
        Interlocked.Increment(ref _recordingEpoch);
        IsMiniRecorderVisible = true;
        _recordingIsPushToTalk = pushToTalk;
        // Replaces any previous source without cancelling it; from this point the cancel tap
        // reaches this start's model preparation.
        var cts = _pipelineCts = new CancellationTokenSource();
        try
        {
            _recordingPrompt = PromptById(promptId);
            _pasteSuppressedByPicker = false;
            // The foreground window is captured now, before the pill or any dialog can take focus,
            // and later pastes aim at it.
            _recordingTarget = NativeInterop.GetForegroundWindow();
            PasteTargetAppName = Get<IActiveWindowService>().GetActiveProcessName();
            _activeAppModeConfig = Get<AppModeManager>().ResolveFor(PasteTargetAppName);
            _focusSlot.Capture(CapturedFocusOwner.Recording, _recordingTarget);
            var model = _settings.GetString("selectedModelName", "ggml-small-q8_0");
            // A name PredefinedModels does not know gives null, and null != false is true, so
            // unknown models are prepared like local ones.
            if (PredefinedModels.Find(model)?.IsLocal != false)
                await EnsureModelReadyAsync(cts.Token, null, null);
            var recorder = Get<AudioRecorderService>();
            // The recorder is looked up on every start, so the handler is removed before it is
            // added to keep exactly one subscription.
            recorder.MicrophoneCheckSuggested -= OnMicrophoneCheckSuggested;
            recorder.MicrophoneCheckSuggested += OnMicrophoneCheckSuggested;
            await recorder.StartRecordingAsync();
            // Recording is entered only after the recorder started; a failure above leaves the
            // state at Starting until the catch finishes the pipeline.
            RecordingState = RecordingState.Recording;
            StatusText = "Recording...";
        }
        catch (Exception ex)
        {
            Logger.Write(StartFailureLogLevel(ex, cts.IsCancellationRequested), ex, "Recording could not start");
            // Read before FinishPipeline disposes the source. A start that the user cancelled ends
            // without a pill.
            var cancelled = cts.IsCancellationRequested;
            FinishPipeline(cts);
            if (!cancelled) EmitMiniRecorderMessage(DescribePreflightFailure(ex), MiniRecorderTone.Error);
            return;
        }
        // Handles a key released during Starting: the take stops at once and counts as
        // push-to-talk.
        if (_stopWhenStarted && RecordingState == RecordingState.Recording)
        {
            _stopWhenStarted = false;
            _recordingIsPushToTalk = true;
            await StopAndTranscribeAsync();
        }
    }

    private bool _stopWhenStarted;

    /// <summary>
    /// The stop tap's cancel: a recording is dropped, a transcription abandoned, and an enhancement
    /// in flight skipped so the plain transcript is pasted.
    /// </summary>
    public async Task CancelPipelineAsync()
    {
        var cts = _pipelineCts;
        cts?.Cancel();
        // Every stage sees the cancellation, but only a live recording is ended here. Starting,
        // Transcribing and Enhancing finish through their own catch blocks once the token fires.
        if (cts is null || RecordingState != RecordingState.Recording) return;
        await Get<AudioRecorderService>().CancelRecordingAsync();
        FinishPipeline(cts);
        // The pill stays up only while a Retry or Redo card is armed.
        IsMiniRecorderVisible = ArmedAffordance != ArmedAffordance.None;
    }

    /// <summary>
    /// Transcribes the recording just stopped, or the retry's kept WAV, runs the text pipeline and
    /// the active prompt's enhancement, pastes into the captured window and writes history.
    /// A failure arms a retry of the same WAV.
    /// </summary>
    internal async Task StopAndTranscribeAsync(TranscriptionRetryContext? retry = null)
    {
        // A first take needs a live recording; a retry runs from Idle with its kept WAV.
        if (retry is null && RecordingState != RecordingState.Recording) return;
        RecordingState = RecordingState.Transcribing;
        IsMiniRecorderVisible = true;
        // A first take reuses the recording's source. A retry, which has none, gets a fresh one
        // that the cancel tap can reach.
        var cts = _pipelineCts ??= new CancellationTokenSource();
        string? wav;
        try { wav = retry?.WavPath ?? await Get<AudioRecorderService>().StopRecordingAsync(); }
        catch (Exception ex)
        {
            // A take that cannot be saved (a full disk, a locked file) must not leave the pipeline busy.
            Logger.Error(ex, "Recording could not be stopped");
            FinishPipeline(cts);
            EmitMiniRecorderMessage("Recording could not be saved", MiniRecorderTone.Error);
            return;
        }
        if (wav is null)
        {
            FinishPipeline(cts);
            EmitMiniRecorderMessage("Nothing was recorded", MiniRecorderTone.Warning);
            return;
        }
        var target = retry?.TargetWindow ?? _recordingTarget;
        var pushToTalk = retry?.WasPushToTalk ?? _recordingIsPushToTalk;
        // The retry's pick and override are combined with the current settings. On a first take
        // both retry values are null, so only the settings count.
        var model = RetryAttemptResolution.Model(retry?.UserModelPick, retry?.ModelOverride,
            _settings.GetString("selectedModelName", "ggml-small-q8_0"));
        var language = RetryAttemptResolution.Language(retry?.UserLanguagePick, retry?.LanguageOverride,
            _activeAppModeConfig?.LanguageOverride is { Length: > 0 } l ? l : _settings.GetString("SelectedLanguage", "auto"));
        var prompt = retry?.HotkeyPromptOverride ?? ActivePromptForRecording();
        var take = new TranscriptionRetryContext(wav, model, language, "", prompt, target, pushToTalk);
        _lastRecording.Hold(take);
        // Holding this take let the previous one go, so a retry armed on that WAV goes with it.
        if (_redoCoordinator.LastRetryContext?.WavPath is { } armedWav && !string.Equals(armedWav, wav, StringComparison.OrdinalIgnoreCase))
            ClearRetryState();
        // The no-speech gate: a silent take is held back from the engine, and Retry sends it anyway.
        if (retry?.SkipNoSpeechGate != true && Get<VoiceActivityDetectionService>().Check(wav) == NoSpeechVerdict.NoSpeech)
        {
            Logger.Information("No speech heard in the recording — not sent to the engine");
            ArmRetry(BuildRetryContext(wav, model, language, "", prompt, target, pushToTalk, retry, armFromNoSpeechBlock: true));
            FinishPipeline(cts);
            EmitMiniRecorderMessage("No speech detected", MiniRecorderTone.Warning);
            return;
        }
        // The language the engine will actually use for this model, which may differ from the one
        // requested. It is applied only after a successful transcription.
        var effective = EffectiveTranscriptionLanguage.ForModelName(model, language).Language;
        string raw;
        List<string> vocabulary = [];
        try
        {
            var info = PredefinedModels.Find(model);
            if (info?.IsLocal != false)
                await EnsureModelReadyAsync(cts.Token, retry is null ? null : model, retry is null ? null : language);
            SetPreflightStatus("Transcribing...");
            // The user's custom words go to the engine as hints and are passed to enhancement
            // later.
            vocabulary = (await Get<CustomVocabularyService>().GetAllAsync()).Select(w => w.Word).ToList();
            var heard = await _transcriptionRegistry.GetService(model)
                .TranscribeAsync(wav, effective, new TranscriptionHints(null, vocabulary), cts.Token);
            // Trimming means an output of only whitespace counts as empty and reaches the
            // no-speech branch below.
            raw = Get<TextPipelineRunner>().Run(heard).Trim();
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            Logger.Information("Transcription cancelled");
            FinishPipeline(cts);
            return;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Transcription failed");
            ArmRetry(BuildRetryContext(wav, model, language, "", prompt, target, pushToTalk, retry));
            FinishPipeline(cts);
            EmitMiniRecorderMessage(DescribePreflightFailure(ex), MiniRecorderTone.Error);
            // The pill is shown first, then App hears of the GPU refusal.
            if (ex is GpuSelfTestRefusedException refusal) GpuSelfTestRefused?.Invoke(refusal);
            return;
        }
        if (raw.Length == 0)
        {
            Logger.Information("No speech in the recording");
            ArmRetry(BuildRetryContext(wav, model, language, "", prompt, target, pushToTalk, retry, armFromNoSpeechBlock: true));
            FinishPipeline(cts);
            EmitMiniRecorderMessage("No speech detected", MiniRecorderTone.Warning);
            return;
        }
        // History and the redo keep the language the engine ran with, not the one asked for.
        language = effective;
        // The pipeline finishes before the picker opens, so the recorder is idle and free while
        // the user chooses options or the job runs.
        if (prompt?.IsImageGeneration == true)
        {
            FinishPipeline(cts);
            var imageProvider = ResolvePromptProvider(prompt);
            var imageModel = _enhancement.ResolveEffectiveImageModel(prompt, imageProvider);
            // The spoken prompt opens the image options picker, which can edit it and add references.
            if (ShowImageOptionsPickerRequested is { } pick)
            {
                var picked = await pick(new RedoContext(raw, null, prompt, true, target, pushToTalk, model, language,
                    PreviousProvider: imageProvider, PreviousModel: imageModel), CancellationToken.None);
                // A dismissed picker drops the take with no pill and no history row.
                if (picked is null) return;
                // The picker's choices go on a clone, so the stored prompt keeps its own image
                // settings.
                var chosen = prompt.Clone();
                (chosen.ImageAspect, chosen.ImageSizeTier, chosen.ImageQuality, chosen.ImageThinking) =
                    (picked.Aspect, picked.SizeTier, picked.Quality, picked.Thinking);
                StartImageGeneration(new ImageGenJobRequest(picked.EditedText, chosen, picked.Provider ?? imageProvider, picked.Model,
                    picked.References, ImageBatchPolicy.ClampCount(picked.Count), model, language, pushToTalk, false));
                return;
            }
            // The fallback makes a single image with no reference images.
            StartImageGeneration(new ImageGenJobRequest(raw, prompt, imageProvider, imageModel, null, 1,
                model, language, pushToTalk, false));
            return;
        }
        string? enhanced = null;
        BuiltInModelWarmingUpException? warmingUp = null;
        ProviderPillText? failure = null;
        var failureTone = MiniRecorderTone.Error;
        // Without a prompt the raw transcript is pasted as it stands and no Redo is armed.
        if (prompt is not null)
        {
            RecordingState = RecordingState.Enhancing;
            SetPreflightStatus("Enhancing...");
            try
            {
                enhanced = await _enhancement.EnhanceAsync(raw, prompt, vocabulary: vocabulary, ct: cts.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cts.IsCancellationRequested)
            {
                Logger.Warning(ex, "AI enhancement failed — pasting the transcript");
                failure = ProviderPillReasonForEnhancementFallback(ex);
                failureTone = EnhancementFallbackTone(ex);
                warmingUp = ex as BuiltInModelWarmingUpException;
            }
            catch (OperationCanceledException)
            {
                // A stop tap during enhancement skips it; the transcript is still pasted.
                Logger.Information("Enhancement skipped by the user");
            }
        }
        // If enhancement failed or was skipped, enhanced is null and the raw transcript is used.
        var text = enhanced ?? raw;
        // The paste comes before the history write, so a slow database does not delay text
        // reaching the target window.
        var outcome = await PasteAsync(text, target);
        LastTranscription = text;
        // Both the raw and the enhanced text are stored. The provider and model are recorded only
        // when enhancement produced text.
        var write = await _historyWriter.TryWriteWithDispositionAsync(new TranscriptionRecord
        {
            Text = raw, EnhancedText = enhanced, TranscriptionModel = model, Language = language,
            AIProvider = enhanced is null ? null : ResolvePromptProvider(prompt).ToString(),
            AIModel = enhanced is null ? null : _enhancement.ResolveModelForPrompt(prompt),
            PromptName = prompt?.Title, AppName = PasteTargetAppName, WasPushToTalk = pushToTalk,
            DurationSeconds = WavSeconds(wav),
        }, CancellationToken.None);
        _lastTranscriptionHistoryId = write.Id;
        // Drops the retry context but leaves ArmedAffordance as it is; the next lines set it
        // either way.
        ClearRetryState(disarmRedoCard: false);
        if (prompt is not null)
        {
            // Pending redo work is invalidated before the new context replaces the old one.
            _redoCoordinator.InvalidatePending();
            _redoCoordinator.LastContext = new RedoContext(raw, enhanced, prompt, false, target, pushToTalk, model, language,
                PreviousProvider: ResolvePromptProvider(prompt), PreviousModel: _enhancement.ResolveModelForPrompt(prompt));
            // Links the held WAV to this redo context if the WAV is still the held take.
            _lastRecording.PairIfHeld(wav, _redoCoordinator.LastContext);
        }
        ArmedAffordance = prompt is null ? ArmedAffordance.None : ArmedAffordance.Redo;
        FinishPipeline(cts);
        // A take pasted raw while the built-in model was warming up gets tracked for a later AI
        // version, and a waiting pill is shown.
        if (warmingUp is not null && FirstUseFollowUpPolicy.ShouldTrack(true, outcome == PasteAttemptOutcome.Pasted, false))
        {
            TrackFirstUseFollowUp(new(raw, prompt!, vocabulary, warmingUp.ModelId, write.Id, warmingUp.Settled));
            EmitMiniRecorderMessage(FirstUseFollowUpPolicy.WaitingMessage, MiniRecorderTone.Warning);
        }
        else if (failure is not null || outcome is PasteAttemptOutcome.ClipboardSetFailed)
        {
            // A provider failure or a clipboard failure gets a pill that says what happened to the
            // original text.
            var (status, tone) = EnhancementFallbackPresentation(outcome, failure, failureTone);
            EmitMiniRecorderMessage(status, tone);
        }
        else if (outcome != PasteAttemptOutcome.Pasted)
            EmitMiniRecorderMessage("Copied — press Ctrl+V to paste", MiniRecorderTone.Warning);
        else if (Interlocked.Exchange(ref _suggestMicrophoneCheck, 0) == 1)
            EmitMiniRecorderMessage("Speech keeps cutting out — try the microphone check", MiniRecorderTone.Warning);
        else
            IsMiniRecorderVisible = ArmedAffordance != ArmedAffordance.None;
    }

    /// <summary>
    /// The generation handed out by the latest Track call; any settlement with a different
    /// generation is stale.
    /// </summary>
    private long _followUpGeneration;
    /// <summary>
    /// Increased at each recording start and read without locks by CopyFirstUseFollowUp.
    /// </summary>
    private long _recordingEpoch;

    // The AI version of a take pasted raw while the built-in model warmed up; a newer take supersedes it.
    private void TrackFirstUseFollowUp(FirstUseFollowUpRequest request)
    {
        var followUp = Get<FirstUseEnhancementFollowUp>();
        // The service is looked up on every call, so the handler is removed before it is added to
        // avoid duplicate callbacks.
        followUp.Settled -= OnFirstUseFollowUpSettled;
        followUp.Settled += OnFirstUseFollowUpSettled;
        _followUpGeneration = followUp.Track(request);
    }

    private void OnFirstUseFollowUpSettled(FirstUseFollowUpResult result)
    {
        // Settled comes from the thread pool; the redo state belongs to the UI thread.
        if (_ui is not null && SynchronizationContext.Current != _ui)
        {
            _ui.Post(_ => OnFirstUseFollowUpSettled(result), null);
            return;
        }
        // A result from an older follow-up, or one arriving while a new take runs, is dropped.
        if (result.Generation != _followUpGeneration || RecordingState != RecordingState.Idle) return;
        var shown = FirstUseFollowUpPolicy.Present(result.Kind, ArmedAffordance == ArmedAffordance.Redo);
        if (shown.ClearSourceRedo) ClearRedoStatePublic();
        if (shown.RearmSourceRedo) ArmedAffordance = ArmedAffordance.Redo;
        IsMiniRecorderVisible = true;
        MiniRecorderMessage?.Invoke(shown.Message, shown.OffersCopy ? MiniRecorderTone.Success : MiniRecorderTone.Warning,
            shown.OffersCopy ? PillMessageAction.CopyEnhancedText : PillMessageAction.None);
    }

    /// <summary>The pill's copy click on a ready AI version; a recording started since makes it stale.</summary>
    public void CopyFirstUseFollowUp(Func<string, bool> setClipboard)
    {
        // The epoch is read before the copy and compared after it, so ShowsCopyResult can see
        // whether a recording started in between.
        var epochAtClick = _recordingEpoch;
        var copied = Get<FirstUseEnhancementFollowUp>().TryCopy(_followUpGeneration, setClipboard);
        if (!FirstUseFollowUpPolicy.ShowsCopyResult(RecordingState == RecordingState.Idle, epochAtClick, _recordingEpoch)) return;
        EmitMiniRecorderMessage(copied switch
        {
            FirstUseCopyResult.Copied => "AI version copied",
            FirstUseCopyResult.ClipboardFailed => "Couldn't copy the text to the clipboard",
            _ => FirstUseFollowUpPolicy.NotMadeMessage,
        }, copied == FirstUseCopyResult.Copied ? MiniRecorderTone.Success : MiniRecorderTone.Warning);
    }

    /// <summary>Raised when the GPU self-test refused the engine, so App can offer a restart.</summary>
    public event Action<GpuSelfTestRefusedException>? GpuSelfTestRefused;

    private CustomPrompt? PromptById(string? id) =>
        id is { Length: > 0 } ? _enhancement.GetPrompts().FirstOrDefault(p => p.Id == id) : null;

    private CustomPrompt? ActivePromptForRecording()
    {
        // A prompt's own hotkey runs that prompt whether or not AI is switched on.
        if (_recordingPrompt is { } chosen) return chosen;
        // The hotkey prompt comes first. After that, a resolved app mode's switch replaces the
        // global aiEnhancementEnabled setting, whose default is off.
        var mode = _activeAppModeConfig;
        if (!(mode?.EnhancementEnabled ?? _settings.GetBool("aiEnhancementEnabled", false))) return null;
        // A mode prompt id that matches no prompt falls back to the globally active prompt.
        return PromptById(mode?.PromptId) ?? _enhancement.GetActivePrompt();
    }

    private void FinishPipeline(CancellationTokenSource cts)
    {
        // CompareExchange clears the field and disposes the source only if it is still current, so
        // a newer stage's source is never disposed here.
        if (Interlocked.CompareExchange(ref _pipelineCts, null, cts) == cts) cts.Dispose();
        RecordingState = RecordingState.Idle;
        StatusText = "";
        _pasteSuppressedByPicker = false;
        // Only the Recording claim on the paste target is released; a Redo claim is kept.
        ReleaseCapturedFocusedElement(CapturedFocusOwner.Recording);
    }

    private void ArmRetry(TranscriptionRetryContext ctx)
    {
        // The context is stored before the card is armed, so any reaction to ArmedAffordance
        // already finds the WAV to retry.
        _redoCoordinator.LastRetryContext = ctx;
        ArmedAffordance = ArmedAffordance.Retry;
    }

    private async Task<PasteAttemptOutcome> PasteAsync(string text, IntPtr target)
    {
        // A picker open over the target would take the keystrokes, so the text is only copied.
        if (_pasteSuppressedByPicker || IsPickerDialogVisible) return CopyOnly(text, PasteAttemptOutcome.NoTargetPickerOpen);
        // Without a captured window the text cannot be pasted, so it is left on the clipboard.
        if (target == IntPtr.Zero) return CopyOnly(text, PasteAttemptOutcome.NoTarget);
        return await Get<ClipboardService>().PasteAsync(text, target);
    }

    // Text that is not pasted is left on the clipboard, as the "press Ctrl+V" pill says.
    private static PasteAttemptOutcome CopyOnly(string text, PasteAttemptOutcome outcome) =>
        ClipboardService.TrySetText(text) ? outcome : PasteAttemptOutcome.ClipboardSetFailed;

    /// <summary>
    /// Runs the redo's prompt again with the chosen model: text is re-enhanced and pasted, an image
    /// redo starts a new image job.
    /// </summary>
    private async Task RedoEnhancementAsync(string modelId, AIProvider? providerOverride, RedoContext ctx, string? heldWav)
    {
        // A redo runs the AI again, possibly on edited text: it stands behind the same licence gate.
        if (!IsLicenseAllowingRecording(out var refusal, out _))
        {
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
            EmitLicenseRefusalPill(refusal);
            return;
        }
        // The picker's provider wins; otherwise the prompt's own provider is used.
        var provider = providerOverride ?? ResolvePromptProvider(ctx.Prompt);
        var redo = ctx with { PreviousProvider = provider, PreviousModel = modelId };
        // The chosen model is recorded before the run, so a failed redo still offers the model
        // just tried.
        _redoCoordinator.LastContext = redo;
        PairChooserRedo(heldWav);
        if (ctx.WasImageGeneration)
        {
            // An image redo pastes nothing, so it lets go of the target before the job starts.
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
            StartImageGeneration(new ImageGenJobRequest(ctx.RawText, ctx.Prompt, provider, modelId, ctx.References,
                ImageBatchPolicy.ClampCount(ctx.PreviousImageCount ?? 1), ctx.TranscriptionModelName,
                ctx.TranscriptionLanguage, ctx.WasPushToTalk, ctx.IsNewGeneration));
            return;
        }
        RecordingState = RecordingState.Enhancing;
        IsMiniRecorderVisible = true;
        SetPreflightStatus("Enhancing...");
        // A text redo takes over _pipelineCts, so the cancel tap reaches this enhancement.
        var cts = _pipelineCts = new CancellationTokenSource();
        try
        {
            var enhanced = await _enhancement.EnhanceAsync(ctx.RawText, ctx.Prompt, provider, modelId, ct: cts.Token);
            var outcome = await PasteAsync(enhanced, ctx.TargetWindow);
            LastTranscription = enhanced;
            // The enhanced text is added to the stored context only after the paste, so the next
            // redo starts from the text the user saw.
            _redoCoordinator.LastContext = redo with { EnhancedText = enhanced };
            PairChooserRedo(heldWav);
            var write = await _historyWriter.TryWriteWithDispositionAsync(new TranscriptionRecord
            {
                Text = ctx.RawText, EnhancedText = enhanced, TranscriptionModel = ctx.TranscriptionModelName,
                Language = ctx.TranscriptionLanguage, AIProvider = provider.ToString(), AIModel = modelId,
                PromptName = ctx.Prompt?.Title, AppName = PasteTargetAppName, WasPushToTalk = ctx.WasPushToTalk,
            }, CancellationToken.None);
            // A history write that returns no id keeps the earlier id, rather than losing it.
            _lastTranscriptionHistoryId = write.Id ?? _lastTranscriptionHistoryId;
            FinishPipeline(cts);
            EmitMiniRecorderMessage(outcome == PasteAttemptOutcome.Pasted ? "Re-enhanced" : "Copied — press Ctrl+V to paste",
                outcome == PasteAttemptOutcome.Pasted ? MiniRecorderTone.Success : MiniRecorderTone.Warning);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            FinishPipeline(cts);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Redo enhancement failed");
            FinishPipeline(cts);
            EmitMiniRecorderMessage(ProviderPillTextForRedo(ex), MiniRecorderTone.Error);
        }
        finally
        {
            // Runs on every path, including cancel and failure, so the Redo claim never outlives
            // the redo.
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
        }
    }

    private void StartImageGeneration(ImageGenJobRequest req)
    {
        // The IsRunning check gives an early refusal, and TryStart can still refuse if another job
        // won the race.
        if (_imageJob.IsRunning)
        {
            RequestImageJobRefusalNotice();
            return;
        }
        var endpoint = _enhancement.EndpointFor(req.Provider);
        if (!_imageJob.TryStart(req, endpoint.BaseUrl, endpoint.ApiKey,
                image => PersistImageItemAsync(req, image), result => OnUi(() => FinishImageBatchAsync(req, result))))
        {
            RequestImageJobRefusalNotice();
            return;
        }
        IsMiniRecorderVisible = true;
        StatusText = "Generating image...";
    }

    /// <summary>
    /// The last file written by PersistImageItemAsync, used to copy a single image when history is
    /// off and no row holds its path.
    /// </summary>
    private string? _lastSavedImagePath;

    // The model check and download word their own failures (a cancelled or corrupt download).
    private static string DescribePreflightFailure(Exception ex) =>
        ex is InvalidDataException or InvalidOperationException { Message: DownloadCancelledMessage } ? ex.Message : DescribeTranscriptionFailure(ex);

    // Raised while the take is still transcribing; the pill shows it once the paste is through.
    private int _suggestMicrophoneCheck;
    private void OnMicrophoneCheckSuggested() => Interlocked.Exchange(ref _suggestMicrophoneCheck, 1);

    /// <summary>
    /// A file that cannot be read or parsed gives a duration of 0; any other exception propagates
    /// to the caller.
    /// </summary>
    private static double WavSeconds(string wav)
    {
        try
        {
            using var reader = new NAudio.Wave.WaveFileReader(wav);
            return reader.TotalTime.TotalSeconds;
        }
        catch (Exception ex) when (ex is IOException or FormatException)
        {
            return 0;
        }
    }

    private async Task<ImageItemPersist> PersistImageItemAsync(ImageGenJobRequest req, GeneratedImage image)
    {
        var path = await SaveGeneratedImageAsync(image.Bytes, image.Kind);
        // A file that could not be saved writes no history row.
        if (path is null) return new(ImageItemPersistOutcome.SaveFailed, null);
        _lastSavedImagePath = path;
        // Reference paths are stored in one column, joined by newlines; with no references it
        // stays null.
        var refs = req.References is { Count: > 0 } r ? string.Join('\n', r.Select(x => x.Path)) : null;
        var p = req.Prompt;
        var write = await _historyWriter.TryWriteWithDispositionAsync(BuildImageRow(req, "[Image generated]", path,
            DateTime.UtcNow, p?.ImageAspect, p?.ImageSizeTier, p?.ImageQuality, p?.ImageThinking, refs), CancellationToken.None);
        return write.Disposition switch
        {
            RowWriteDisposition.Committed => new(ImageItemPersistOutcome.Committed, new LastCommittedItem(write.Id!.Value, path,
                req.References, p?.ImageAspect, p?.ImageSizeTier, p?.ImageQuality, p?.ImageThinking)),
            RowWriteDisposition.Disabled => new(ImageItemPersistOutcome.HistoryDisabled, null),
            RowWriteDisposition.AttemptedAmbiguous => new(ImageItemPersistOutcome.RowAmbiguous, null),
            _ => new(ImageItemPersistOutcome.RowFailed, null),
        };
    }

    private async Task FinishImageBatchAsync(ImageGenJobRequest req, ImageBatchRunner.Result result)
    {
        StatusText = "";
        // A batch refused at shutdown changes nothing beyond clearing the status.
        if (result.Stop == ImageBatchRunner.BatchStop.ShutdownRefused) return;
        MarkerPersist? marker = null;
        if (result.Stop == ImageBatchRunner.BatchStop.ProviderFailure)
        {
            // A provider failure writes a marker row, and the marker's row id and selections feed
            // the re-armed redo.
            marker = await PersistFailedImageMarkerAsync(req, result.Failure!);
            if (marker.Outcome == MarkerPersistOutcome.ShutdownRefused) return;
        }
        (string, MiniRecorderTone)? copied = null;
        // Only a batch of exactly one completed image is copied to the clipboard.
        if (result.Stop == ImageBatchRunner.BatchStop.Completed && result.Total == 1)
            // With history off no row is committed, so the copy takes the file just saved.
            copied = (result.LastCommitted?.ImagePath ?? _lastSavedImagePath) is { } saved && Get<ClipboardService>().TrySetImage(saved)
                ? ("Image copied to clipboard", MiniRecorderTone.Success)
                : ("Image saved — couldn't copy it", MiniRecorderTone.Warning);
        var done = ComposeBatchCompletion(result.Stop, result.Completed, result.Total, req.Text, req.Prompt, req.Provider,
            req.Model, req.References, req.TranscriptionModelName, req.TranscriptionLanguage, req.WasPushToTalk,
            req.IsNewGeneration, result.LastCommitted, result.Failure, marker?.RowId, marker?.RearmSelections, null, copied);
        // Only a batch that produced a history row replaces the last history id.
        if (done.HistoryId is { } id) _lastTranscriptionHistoryId = id;
        if (done.MarkerEligible) LastTranscription = done.MarkerImagePath ?? "";
        _redoCoordinator.InvalidatePending();
        _redoCoordinator.LastContext = done.Redo;
        // The redo's references are marked as in use, so they are kept while the redo can still
        // offer them.
        _referencePersistence.SetArmedLiveReferences(PathsOf(done.Redo.References));
        ArmedAffordance = ArmedAffordance.Redo;
        EmitMiniRecorderMessage(done.Status, done.Tone);
    }

    private Task OnUi(Func<Task> work)
    {
        // With no captured UI context, or when already on it, the work runs directly and its
        // exceptions reach the caller.
        if (_ui is null || SynchronizationContext.Current == _ui) return work();
        var done = new TaskCompletionSource();
        // When posted, exceptions are logged and swallowed, and the returned task always completes
        // successfully once the work ends.
        _ui.Post(async _ =>
        {
            try { await work(); }
            catch (Exception ex) { Logger.Error(ex, "Image batch completion failed"); }
            finally { done.TrySetResult(); }
        }, null);
        return done.Task;
    }

    /// <summary>
    /// Every image row is flagged as an image generation and carries the job's transcription model,
    /// language and provider.
    /// </summary>
    private static TranscriptionRecord BuildImageRow(ImageGenJobRequest req, string marker, string? imagePath, DateTime timestamp,
        string? aspect, string? sizeTier, string? quality, string? thinking, string? referencePaths) => new()
        {
            Timestamp = timestamp, Text = req.Text, EnhancedText = marker, ImagePath = imagePath,
            ReferenceImagePaths = referencePaths, TranscriptionModel = req.TranscriptionModelName,
            Language = req.TranscriptionLanguage, AIProvider = req.Provider.ToString(), AIModel = req.Model,
            PromptName = req.Prompt?.Title, IsImageGeneration = true, WasPushToTalk = req.WasPushToTalk,
            ImageAspect = aspect, ImageSizeTier = sizeTier, ImageQuality = quality, ImageThinking = thinking,
        };

    // A reference the provider or disk no longer has is dropped, so the re-armed redo never offers it.
    private static IReadOnlyList<ReferenceImageSelection> SanitizeReferencesAfterFailure(
        IReadOnlyList<ReferenceImageSelection>? references, Exception ex)
    {
        var kept = (references ?? []).Where(r => File.Exists(r.Path)).ToArray();
        // For example, with three references of which one file is gone, two are kept and the log
        // reports a count of 1.
        if (kept.Length != (references?.Count ?? 0))
            Logger.Information("Dropped {Count} missing reference image(s) after {Error}", references!.Count - kept.Length, ex.GetType().Name);
        return kept;
    }

    private bool CommitImageAdmission() => _imageJob.TryAdmitCommit();

    public void CancelImageJob()
    {
        Logger.Information("Image generation cancel requested");
        _imageJob.Cancel();
    }

    private void RequestImageJobRefusalNotice() =>
        EmitMiniRecorderMessage("An image is already being generated", MiniRecorderTone.Warning);

    /// <summary>
    /// Null in gives null out, and SetArmedLiveReferences receives that null.
    /// </summary>
    private static IEnumerable<string>? PathsOf(IReadOnlyList<ReferenceImageSelection>? references) =>
        references?.Select(r => r.Path);

    internal bool IsLicenseAllowingRecording(out string message, out PillMessageAction action)
    {
        var status = Get<LicenseService>().GetCachedStatus();
        // The cached status is used without a fresh check, so this call does not wait on the
        // network.
        var blocked = LicenseService.IsRecordingBlocked(status);
        message = blocked ? status switch
        {
            LicenseStatus.GraceExpired => "License check overdue — connect to renew",
            LicenseStatus.Invalid => "License invalid — check the License page",
            LicenseStatus.DisabledReadOnly => "License disabled — check the License page",
            _ => "Tryout over — activate a license to record",
        } : "";
        // When recording is allowed, the message is empty and no pill action is offered.
        action = blocked ? PillMessageAction.OpenLicensePage : PillMessageAction.None;
        return !blocked;
    }

    internal void EmitLicenseRefusalPill(string message)
    {
        IsMiniRecorderVisible = true;
        // Unlike EmitMiniRecorderMessage, this pill always carries the open-licence-page action,
        // and its tone is always Warning.
        MiniRecorderMessage?.Invoke(message, MiniRecorderTone.Warning, PillMessageAction.OpenLicensePage);
    }

    internal void EmitMiniRecorderMessage(string message, MiniRecorderTone tone)
    {
        IsMiniRecorderVisible = true;
        MiniRecorderMessage?.Invoke(message, tone, PillMessageAction.None);
    }

    private void SetPreflightStatus(string status) => StatusText = status;

    /// <summary>
    /// For example, skipped false, reason null and pasted true give "AI cleanup failed — original
    /// pasted"; pasted false with uncertain true gives "original sent, paste unconfirmed".
    /// </summary>
    internal static string ComposeFallbackFailureStatus(bool skipped, bool pasted, string? reason, int maxCodeUnits, bool uncertain) =>
        TruncateForMiniRecorder(
            $"{(skipped ? "AI skipped" : string.IsNullOrWhiteSpace(reason) ? "AI cleanup failed" : reason)} — " +
            (pasted ? "original pasted" : uncertain ? "original sent, paste unconfirmed" : "original copied"),
            "AI cleanup failed", maxCodeUnits);

    public void ClearRetryState(bool disarmRedoCard = true)
    {
        _redoCoordinator.LastRetryContext = null;
        // The card is cleared only when it shows Retry, so an armed Redo is left alone.
        if (disarmRedoCard && ArmedAffordance == ArmedAffordance.Retry) ArmedAffordance = ArmedAffordance.None;
    }

    private void ClearRedoState()
    {
        // Pending redo work is invalidated before the context is dropped, and the reference paths
        // are let go along with it.
        _redoCoordinator.InvalidatePending();
        _redoCoordinator.LastContext = null;
        _referencePersistence.SetArmedLiveReferences(null);
        if (ArmedAffordance == ArmedAffordance.Redo) ArmedAffordance = ArmedAffordance.None;
    }

    private void ReleaseCapturedFocusedElement(CapturedFocusOwner owner)
    {
        if (_focusSlot.Release(owner)) PasteTargetAppName = "";
    }

    private void CapturePickerPasteTarget(IntPtr window)
    {
        // The redo claim replaces the slot's target with the chosen window.
        _focusSlot.Capture(CapturedFocusOwner.Redo, window);
        var pid = 0u;
        if (window != IntPtr.Zero) NativeInterop.GetWindowThreadProcessId(window, out pid);
        // A zero window, or one whose process id lookup returns 0, shows no app name.
        PasteTargetAppName = pid == 0 ? "" : Get<IActiveWindowService>().GetProcessNameById((int)pid);
    }

    private void ResetPasteTargetAppName() => PasteTargetAppName = "";
}
