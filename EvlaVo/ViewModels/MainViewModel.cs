using CommunityToolkit.Mvvm.ComponentModel;
using EvlaVo.Helpers;
using EvlaVo.Models;
using EvlaVo.Models.Enums;
using EvlaVo.Models.Entities;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.Audio;
using EvlaVo.Services.Interaction;
using EvlaVo.Services.Data;
using EvlaVo.Services.System;
using EvlaVo.Services.Transcription;
using Serilog;

namespace EvlaVo.ViewModels;

/// <summary>Main ViewModel for the push-to-talk voice transcription app.</summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Logs the failure, sanitizes the attempt's references and persists the
    /// failed-job row unless the shutdown gate refuses the admission.
    /// </summary>
    private async Task<MarkerPersist> PersistFailedImageMarkerAsync(ImageGenJobRequest req, Exception ex)
    {
        ImageJobFailureLog.Write(Logger, ex);
        var sanitizedReferences = SanitizeReferencesAfterFailure(req.References, ex);
        // The shutdown gate is checked after sanitizing, so a refused admission still hands back
        // the sanitized references. No row is written and there is no row id or claim.
        if (!CommitImageAdmission()) return new MarkerPersist(MarkerPersistOutcome.ShutdownRefused, null, sanitizedReferences, null);
        var row = await WriteFailedImageRowAsync(req, sanitizedReferences);
        return new MarkerPersist(MarkerPersistOutcome.Committed, row.RowId, row.RearmSelections, row.Claim);
    }

    /// <summary>
    /// Persists the failed-output row together with its references.
    /// </summary>
    private async Task<ItemFailureRowPersist> WriteFailedImageRowAsync(ImageGenJobRequest req,
        IReadOnlyList<ReferenceImageSelection> sanitizedReferences)
    {
        // The write callback may never run (for example when history is off or references fail
        // first), so the disposition starts as ambiguous rather than committed; only a callback
        // that actually ran overwrites it.
        var disposition = RowWriteDisposition.AttemptedAmbiguous;
        var failedPersist = await _referencePersistence.PersistFailedAttemptWithRowAsync(
            sanitizedReferences, _settings.GetBool("isHistoryEnabled", true), async referencePath =>
            {
                var write = await _historyWriter.TryWriteWithDispositionAsync(BuildImageRow(req,
                    "[Image generation failed]", null, DateTime.UtcNow,
                    req.Prompt?.ImageAspect, req.Prompt?.ImageSizeTier, req.Prompt?.ImageQuality,
                    req.Prompt?.ImageThinking, referencePath), CancellationToken.None);
                // Captured inside the callback because the reference persistence call returns only
                // the history id, not how the row write ended.
                disposition = write.Disposition;
                return write.Id;
            }, CancellationToken.None);
        var rowOutcome = disposition switch
        {
            RowWriteDisposition.Committed => ItemFailureRowOutcome.Committed,
            RowWriteDisposition.Disabled => ItemFailureRowOutcome.HistoryDisabled,
            RowWriteDisposition.AttemptedAmbiguous => ItemFailureRowOutcome.RowAmbiguous,
            _ => ItemFailureRowOutcome.RowFailed,
        };
        return new ItemFailureRowPersist(rowOutcome, failedPersist.HistoryId,
            failedPersist.RearmSelections, failedPersist.FreshCopyClaim);
    }

    /// <summary>Clears the armed redo state and resets the redo affordance,
    /// hiding the pill when it would be left orphaned.</summary>
    public void ClearRedoStatePublic()
    {
        ClearRedoState();
        ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
        _redoFocusRetention.Release();
        // The pill is hidden only when the pipeline is idle and nothing is armed, so this never
        // hides it during a recording.
        if (ShouldHideOrphanedPill(RecordingState, ArmedAffordance, IsMiniRecorderVisible))
            IsMiniRecorderVisible = false;
    }

    /// <summary>
    /// Re-enhances the last transcription with the chosen model via the picker.
    /// </summary>
    public Task ConfirmModelPickerAsync(string modelId, AIProvider? providerOverride,
        MainViewModel.RedoContext ctx)
    {
        _pickerWait.EndRedoPicker();
        // A newer redo may have taken the generation while the dialog was open.
        if (!_redoCoordinator.IsCurrent(_pickerGeneration))
        {
            // The request went stale while the dialog was open — never restart it.
            Logger.Information("AI picker confirmed after its request went stale — abandoning");
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
            return Task.CompletedTask;
        }
        // The kept WAV is passed on only when the picker came from the chooser, so it can be
        // paired with the redo again.
        var heldWav = _pickerFromChooser ? _lastRecording.Current?.WavPath : null;
        return RedoEnhancementAsync(modelId, providerOverride, ctx, heldWav);
    }

    /// <summary>
    /// Pairs the kept original recording with the current redo context when
    /// this redo came from the held recording.
    /// </summary>
    private void PairChooserRedo(string? heldWav)
    {
        // Pairing happens only when a redo context exists; otherwise the kept recording stays
        // unpaired.
        if (heldWav is not null && _redoCoordinator.LastContext is { } ctx)
            _lastRecording.PairIfHeld(heldWav, ctx);
    }

    /// <summary>User closed the model picker without picking.</summary>
    public void CancelModelPicker()
    {
        _pickerWait.EndRedoPicker();
        // A picker from the chooser or a stale one never armed the redo card,
        // so there is nothing to disarm.
        if (_pickerFromChooser || !_redoCoordinator.IsCurrent(_pickerGeneration))
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
        else ClearRedoStatePublic();
    }

    /// <summary>
    /// The pill is hidden when the pipeline is idle, nothing is armed and the
    /// pill is still visible.
    /// </summary>
    internal static bool ShouldHideOrphanedPill(
        RecordingState recordingState,
        ArmedAffordance armedAffordance,
        bool isMiniRecorderVisible) =>
        recordingState == RecordingState.Idle
        && armedAffordance == ArmedAffordance.None
        && isMiniRecorderVisible;

    /// <summary>
    /// Re-runs the last failed transcription from the retained recording,
    /// letting the picker resolve the model first.
    /// </summary>
    public Task RetryTranscriptionAsync() =>
        RetryTranscriptionAsync(RetrySource.Failure, targetAlreadyCaptured: false);

    /// <summary>
    /// The models a take can run on, as the retry picker and the main window's Transcription section
    /// list them: downloaded healthy local ones and keyed cloud ones, plus the attempt's model when healthy.
    /// </summary>
    internal IReadOnlyList<TranscriptionModelInfo> RunnableModelsWith(string attemptModel)
    {
        Func<TranscriptionModelInfo, bool> isHealthy = m =>
            HealthGate.Evaluate(m.DownloadedPath, _modelDownloader.ModelsDir, m.Provider) == HealthState.Healthy;
        // WithRetryTarget gets the same health predicate, so the failed attempt's model is
        // judged exactly as the resolved list was.
        return RunnableTranscriptionModels.WithRetryTarget(
            RunnableTranscriptionModels.Resolve(
                _modelDownloader.GetDownloadedModels(), _transcriptionRegistry.HasKeyFor, isHealthy),
            attemptModel,
            isHealthy);
    }

    /// <summary>
    /// The flow runs in this order: resolve the context, check the gates, list the runnable models,
    /// claim the dialog flag, show the picker, then check everything again before transcribing.
    /// Every early exit releases the captured focus so the focus owner is never left holding it.
    /// </summary>
    internal async Task RetryTranscriptionAsync(RetrySource source, bool targetAlreadyCaptured)
    {
        var fromFailure = source == RetrySource.Failure;
        // A failure retry reads the armed retry context. Transcribe-again reads the kept
        // recording. Either one can be null, and null exits without opening anything.
        var ctx = fromFailure ? _redoCoordinator.LastRetryContext : _lastRecording.Current;
        if (ctx == null)
        {
            Logger.Information(fromFailure
                ? "Retry requested but no retry context is armed"
                : "Transcribe-again requested but no recording is kept");
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Retry);
            return;
        }
        // Bind the action to the dialog's subject: a newer recording or
        // failure that lands while the dialog is open invalidates this action.
        var held = ctx;

        if (App.IsExclusiveMaintenanceActive())
        {
            Logger.Information("Retry blocked: an update is being applied.");
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Retry);
            EmitMiniRecorderMessage("Update in progress — please wait", MiniRecorderTone.Warning);
            return;
        }
        if (RecordingState != RecordingState.Idle)
        {
            Logger.Information("Retry blocked — pipeline is busy (state={State})", RecordingState);
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Retry);
            return;
        }
        // A retry transcribes, cleans up and pastes again: it stands behind the same licence gate as a take.
        if (!IsLicenseAllowingRecording(out var refusal, out _))
        {
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Retry);
            EmitLicenseRefusalPill(refusal);
            return;
        }
        // This runs only after the busy and update gates pass, so a blocked retry never cancels
        // the speech speed check.
        SpeechSpeedCheck.Current?.CancelForUserWork();

        // Without the retained recording there is nothing to retry.
        if (!File.Exists(ctx.WavPath))
        {
            Logger.Warning("Retry requested but the retained recording is gone");
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Retry);
            ClearRetryState();
            EmitMiniRecorderMessage("Recording no longer available", MiniRecorderTone.Error);
            return;
        }

        // The attempt's own model is pre-selected, even if it is not runnable
        // any more, so the picker shows what the failed attempt used.
        var attemptModel = RetryAttemptResolution.Model(
            ctx.UserModelPick, ctx.ModelOverride,
            _settings.GetString("selectedModelName", "ggml-small-q8_0"));
        IReadOnlyList<TranscriptionModelInfo> runnable;
        try
        {
            runnable = RunnableModelsWith(attemptModel);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Could not determine which transcription models can run — retry stays armed");
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Retry);
            EmitMiniRecorderMessage("Couldn't list transcription models", MiniRecorderTone.Warning);
            return;
        }
        // An empty list means nothing is downloaded and healthy and no cloud provider has a key.
        // Retry state is left armed so the user can fix that and try again.
        if (runnable.Count == 0)
        {
            Logger.Warning("Retry blocked — no transcription model can run (nothing runnable, no API key)");
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Retry);
            EmitMiniRecorderMessage("No transcription model available", MiniRecorderTone.Warning);
            return;
        }

        // Claim the flag before the first await so a second concurrent caller is skipped.
        if (Interlocked.CompareExchange(ref _enhancementPickerActive, 1, 0) != 0)
        {
            Logger.Information("Retry picker request ignored — another dialog is open");
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Retry);
            return;
        }

        // A retry of the kept recording blocks new recordings while the dialog waits.
        var waitToken = _pickerWait.Begin(blockRecording: source != RetrySource.Failure);
        TranscriptionRetrySelection? selection;
        try
        {
            // Set inside the try so a throw from the handler still reaches the finally and
            // releases the wait token and the flag.
            if (fromFailure)
                ArmedAffordance = ArmedAffordance.Retry;
            if (!targetAlreadyCaptured)
                CapturePickerPasteTarget(ctx.TargetWindow);
            var attemptLanguage = RetryAttemptResolution.Language(
                ctx.UserLanguagePick, ctx.LanguageOverride,
                _settings.GetString("SelectedLanguage", "auto"));
            var handler = ShowTranscriptionRetryPickerRequested;
            if (handler == null)
            {
                Logger.Warning("No retry picker handler — retrying with the current settings");
                // A null selection means the context's existing picks are used unchanged further
                // down.
                selection = null;
            }
            else
            {
                selection = await handler(new TranscriptionRetryPickerRequest(
                    runnable,
                    RunnableTranscriptionModels.Preselect(runnable, attemptModel),
                    ModelDisplayName.Resolve(attemptModel),
                    attemptLanguage), waitToken);
                if (selection == null)
                {
                    Logger.Information("Retry picker cancelled — retry stays armed");
                    ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
                    // Retry state is not cleared, so the same failure can be retried again.
                    return; // finally clears the flag
                }
            }
        }
        catch (Exception ex)
        {
            // The dialog failed to open: keep the retry state armed so
            // Retry can try again.
            Logger.Error(ex, "Retry picker failed — retry stays armed");
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
            return;
        }
        finally
        {
            // Every exit from the try passes through here, including the early return on cancel,
            // so the wait token and the picker flag are always released.
            _pickerWait.End(waitToken);
            Interlocked.Exchange(ref _enhancementPickerActive, 0);
        }

        // The dialog awaited a human: the attempt may have been superseded meanwhile.
        if (!(fromFailure
                ? _redoCoordinator.LastRetryContext == held
                : _lastRecording.Current == held))
        {
            Logger.Information("Retry picker completed for a superseded retry — abandoning");
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
            return;
        }

        // Re-check the gates against a world that may have moved.
        if (App.IsExclusiveMaintenanceActive())
        {
            Logger.Information("Retry blocked after the picker: an update is being applied.");
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
            EmitMiniRecorderMessage("Update in progress — please wait", MiniRecorderTone.Warning);
            return;
        }
        // While the dialog was open, a recording could have started, an update could have begun,
        // or the file could have been removed. Each of these is checked again.
        if (RecordingState != RecordingState.Idle)
        {
            Logger.Information("Retry blocked after the picker — pipeline is busy (state={State})", RecordingState);
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
            return;
        }
        if (!File.Exists(ctx.WavPath))
        {
            Logger.Warning("The retained recording went away while the retry picker was open");
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
            ClearRetryState();
            EmitMiniRecorderMessage("Recording no longer available", MiniRecorderTone.Error);
            return;
        }

        // Atomic take: a recording that replaced the held one meanwhile wins.
        if (!fromFailure && !_lastRecording.TryTake(held))
        {
            Logger.Information("Transcribe-again completed for a superseded recording — abandoning");
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
            return;
        }

        if (selection is not null)
            ctx = ctx with { UserModelPick = selection.ModelName, UserLanguagePick = selection.Language };
        // A transcribe-again is started from a dialog, not by holding a key, so the push-to-talk
        // flag is cleared.
        if (!fromFailure)
            ctx = ctx with { WasPushToTalk = false };
        _focusSlot.AdoptForRecording();

        // The redo card stays armed because the new session takes it over; only the retry context
        // is cleared.
        if (fromFailure) ClearRetryState(disarmRedoCard: false); // hand state off to the new session
        // Cleared just before the transcription starts so the result pastes normally, even though
        // a picker was shown.
        _pasteSuppressedByPicker = false;
        Logger.Information(fromFailure
            ? "Retrying transcription from retained recording"
            : "Transcribing the last recording again");
        await StopAndTranscribeAsync(ctx);
    }

    /// <summary>
    /// The redo-or-retry hotkey: routes to the failed attempt's retry, the kept
    /// recording, the redo chooser or the model picker.
    /// </summary>
    public async Task RedoOrRetryLastAsync()
    {
        var redo = _redoCoordinator.LastContext;
        var paired = _lastRecording.PairedRedo;
        var action = RedoLastRouting.Decide(
            armedAffordance: ArmedAffordance,
            retryArmed: _redoCoordinator.LastRetryContext != null,
            hasRedoContext: redo != null,
            heldRecording: _lastRecording.Current != null,
            heldRecordingPaired: redo != null && ReferenceEquals(redo, paired));
        switch (action)
        {
            case RedoLastAction.Retry:
                await RetryTranscriptionAsync();
                break;
            case RedoLastAction.RetranscribeLast:
                await RetryTranscriptionAsync(RetrySource.LastRecording, targetAlreadyCaptured: false);
                break;
            case RedoLastAction.Chooser:
                await OpenRedoChoiceAsync();
                break;
            default:
                RequestModelPicker();
                break;
        }
    }

    /// <summary>
    /// Lets the user choose between transcribing the kept recording again and
    /// re-enhancing the paired redo. A newer recording replacing the take under
    /// an open chooser abandons it.
    /// </summary>
    private async Task OpenRedoChoiceAsync()
    {
        var held = _lastRecording.Current;
        var pairedRedo = _lastRecording.PairedRedo;
        // When nothing is kept, this returns quietly with no pill message and no focus release.
        if (held == null) return;
        if (App.IsExclusiveMaintenanceActive())
        {
            EmitMiniRecorderMessage("Update in progress — please wait", MiniRecorderTone.Warning);
            return;
        }
        if (RecordingState != RecordingState.Idle)
        {
            Logger.Information("Redo choice blocked — pipeline is busy (state={State})", RecordingState);
            return;
        }
        // A missing WAV leaves nothing to transcribe; drop the dead take and
        // open the normal model picker instead.
        if (!File.Exists(held.WavPath))
        {
            _lastRecording.Discard("missing");
            RequestModelPicker();
            return;
        }
        var handler = ShowRedoChoiceRequested;
        if (handler == null)
        {
            RequestModelPicker();
            return;
        }
        if (Interlocked.CompareExchange(ref _enhancementPickerActive, 1, 0) != 0)
        {
            Logger.Information("Redo choice ignored — another dialog is open");
            return;
        }
        // The chooser blocks recording — it waits exactly like a picker.
        var waitToken = pairedRedo != null ? _pickerWait.BeginRedoChoice(pairedRedo.WasImageGeneration) : _pickerWait.Begin(blockRecording: true);
        RedoChoice? choice;
        try
        {
            CapturePickerPasteTarget(held.TargetWindow);
            choice = await handler(waitToken);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Redo choice dialog failed");
            // A chooser that throws is handled like a cancel, so both options stay available.
            choice = null;
        }
        finally
        {
            _pickerWait.End(waitToken);
            Interlocked.Exchange(ref _enhancementPickerActive, 0);
        }
        // Captured after the dialog closes, because a newer recording may have replaced the take
        // while the chooser was open.
        var stillHeld = _lastRecording.Current == held;
        switch (choice)
        {
            case RedoChoice.Transcribe when stillHeld:
                await RetryTranscriptionAsync(RetrySource.LastRecording, targetAlreadyCaptured: true);
                break;
            // The pair survives only if the redo this chooser was opened for
            // is still the one in the slot.
            case RedoChoice.Enhance when stillHeld && _redoCoordinator.LastContext is { } redo
                                          && ReferenceEquals(redo, pairedRedo):
                RequestModelPickerWithContext(redo, fromChooser: true,
                    // The chooser already captured the destination for this take.
                    targetAlreadyCaptured: true,
                    onHistory: true);
                break;
            // This covers both a cancel (null) and a choice made for a take or redo that has been
            // replaced in the meantime.
            default:
                Logger.Information(choice is null
                    ? "Redo choice cancelled — both stay available"
                    : "Redo choice abandoned — a newer recording replaced it");
                ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
                break;
        }
    }

    /// <summary>Hard-discards the kept recording (X / Esc) and leaves the card.</summary>
    public void DiscardLastRecording()
    {
        // A picker opened from the chooser is tied to the kept recording, so dropping the
        // recording makes the pending redo stale.
        if (_pickerFromChooser)
            _redoCoordinator.InvalidatePending();
        _lastRecording.Discard("dismissed");
        // A picker opened on the dismissed take is cancelled rather than resurrecting it.
        if (_pickerWait.TripLastRecording())
            Logger.Information("Cancelled a picker on the dismissed recording");
    }

    /// <summary>Opens the model picker (from the mini-recorder), so the user can
    /// choose which model re-enhances the last transcription. No-op if there is
    /// nothing recent enough to re-run.</summary>
    public void RequestModelPicker()
    {
        var ctx = _redoCoordinator.LastContext;
        if (ctx == null)
        {
            Logger.Information("Redo requested but no recent enhancement available");
            return;
        }
        RequestModelPickerWithContext(ctx);
    }

    /// <summary>
    /// Opens the model picker for a new image generation, unless the license
    /// blocks it.
    /// </summary>
    public void RequestNewImageGeneration()
    {
        if (!IsLicenseAllowingRecording(out var message, out _))
        {
            Logger.Information("New image generation blocked by license gate: {Message}", message);
            EmitLicenseRefusalPill(message);
            return;
        }
        // A blank context with the image flag set and a zero handle, so the picker opens with no
        // paste destination. Passing onHistory false tells the picker wait this did not come from
        // a history row.
        RequestModelPickerWithContext(new RedoContext("", null, null, true, IntPtr.Zero, false, "", IsNewGeneration: true, OnHistory: true),
            fromChooser: false, targetAlreadyCaptured: false, onHistory: false);
    }

    /// <summary>
    /// New image generation seeded with an existing app-managed image as the
    /// first reference. The previous generation's settings seed the picker;
    /// an unusable source opens without a reference.
    /// </summary>
    public void RequestNewImageGenerationWithReference(string imagePath,
        AIProvider? previousProvider = null, string? previousModel = null,
        string? previousImageAspect = null, string? previousImageSizeTier = null,
        string? previousImageQuality = null, string? previousImageThinking = null)
    {
        if (!IsLicenseAllowingRecording(out var message, out _))
        {
            Logger.Information("New image generation blocked by license gate: {Message}", message);
            EmitLicenseRefusalPill(message);
            return;
        }
        IReadOnlyList<ReferenceImageSelection>? references = null;
        // The check gives back a canonical path, and only that canonical path is used as the
        // reference.
        if (ReferenceImagePolicy.IsUsableAppImagePath(imagePath, AppPaths.ImagesDir,
                out var canonicalPath))
        {
            references = new[]
            {
                new ReferenceImageSelection(canonicalPath, ReferenceImageOrigin.AppImages),
            };
        }
        else
        {
            Logger.Information("Iterate requested but the source image is unusable — opening without a reference");
        }
        RequestModelPickerWithContext(
            BuildNewGenerationContext(previousProvider, previousModel, previousImageAspect,
                previousImageSizeTier, previousImageQuality, previousImageThinking, references));
    }

    /// <summary>
    /// The kit belonging to a history row, overlaid with the row's own
    /// persisted image settings for image rows.
    /// </summary>
    internal static CustomPrompt? PromptForHistoryRedo(
        CustomPrompt? prompt, bool isImageRow, TranscriptionRecord row)
    {
        // Text rows and a missing kit are returned as they are. Image rows get a clone, so the
        // shared kit is never changed.
        if (!isImageRow || prompt is null) return prompt;
        var overlaid = prompt.Clone();
        overlaid.ImageAspect = row.ImageAspect;
        overlaid.ImageSizeTier = row.ImageSizeTier;
        overlaid.ImageQuality = row.ImageQuality;
        overlaid.ImageThinking = row.ImageThinking;
        return overlaid;
    }

    /// <summary>
    /// The context for a new image generation: provider, model and advanced
    /// settings seed from the previous generation; references seed only when
    /// supplied.
    /// </summary>
    internal static RedoContext BuildNewGenerationContext(
        AIProvider? previousProvider, string? previousModel,
        string? previousImageAspect, string? previousImageSizeTier,
        string? previousImageQuality, string? previousImageThinking,
        IReadOnlyList<ReferenceImageSelection>? references) =>
        new("", null, null, WasImageGeneration: true, IsNewGeneration: true,
            ScreenshotSourceWindow: IntPtr.Zero, ScreenshotMatchedPid: false, SelectedText: "",
            PreviousProvider: previousProvider, PreviousModel: previousModel,
            PreviousImageAspect: previousImageAspect, PreviousImageSizeTier: previousImageSizeTier,
            PreviousImageQuality: previousImageQuality, MaxCompletionTokens: null,
            OnHistory: true, PreviousReferences: references?.ToArray(),
            PreviousImageThinking: previousImageThinking);

    /// <summary>
    /// Opens the model picker resolved against a caller-owned context.
    /// </summary>
    public void RequestModelPickerWithContext(RedoContext ctx) =>
        RequestModelPickerWithContext(ctx, fromChooser: false, targetAlreadyCaptured: false);

    private void RequestModelPickerWithContext(RedoContext ctx, bool fromChooser,
        bool targetAlreadyCaptured, bool onHistory = true)
    {
        if (App.IsExclusiveMaintenanceActive())
        {
            // An update session owns the AI work path — refuse to open new enhancement UI.
            Logger.Information("Redo/new-image blocked — exclusive maintenance in progress");
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
            return;
        }
        if (RecordingState != RecordingState.Idle)
        {
            Logger.Information("Redo blocked — pipeline is busy (state={State})", RecordingState);
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
            return;
        }
        // Only one image job runs at a time; text redos are not blocked by it.
        if (ctx.WasImageGeneration && _imageJob.IsRunning)
        {
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
            RequestImageJobRefusalNotice();
            return;
        }
        // Atomic claim: a second picker request while one is open is ignored.
        if (Interlocked.CompareExchange(ref _enhancementPickerActive, 1, 0) != 0)
        {
            Logger.Information("Model picker request ignored — another enhancement dialog is open");
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
            return;
        }
        // The generation is stored so that a later confirm can tell whether this picker went
        // stale.
        _pickerGeneration = _redoCoordinator.Generation;
        _pickerFromChooser = fromChooser;
        // The redo's references are held so a delete while the picker is open
        // cannot remove them.
        _referencePersistence.SetArmedLiveReferences(PathsOf(ctx.References));
        // The caller's context is installed as the current redo before the handler runs, so
        // confirm and cancel act on this context.
        _redoCoordinator.LastContext = ctx;
        ArmedAffordance = ArmedAffordance.Redo;
        if (!targetAlreadyCaptured)
        {
            ResetPasteTargetAppName();

            // Capture the window the redo should paste into; a zero handle means
            // there is no destination.
            if (ctx.TargetWindow != IntPtr.Zero)
                CapturePickerPasteTarget(ctx.TargetWindow);
        }

        var handler = ShowModelPickerRequested;
        if (handler == null)
        {
            // With no handler nothing is shown. The flag is released, but the armed state set
            // above remains.
            Interlocked.Exchange(ref _enhancementPickerActive, 0);
            ReleaseCapturedFocusedElement(CapturedFocusOwner.Redo);
            return;
        }
        // The picker blocks new recordings for its whole lifetime.
        var waitToken = _pickerWait.BeginRedoPicker(ctx.WasImageGeneration, onHistory, fromChooser);
        try
        {
            // A null invocation means the handler did not open anything, so everything is released
            // straight away. When a task comes back, the flag stays held until confirm or cancel
            // runs, while the wait token is ended as soon as the task completes.
            var invocation = handler(ctx.WasImageGeneration, ctx, waitToken);
            if (invocation is null)
            {
                _pickerWait.End(waitToken);
                Interlocked.Exchange(ref _enhancementPickerActive, 0);
            }
            else
                invocation.ContinueWith(_ => _pickerWait.End(waitToken), TaskContinuationOptions.ExecuteSynchronously);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "ShowModelPickerRequested handler threw synchronously");
            _pickerWait.End(waitToken);
            Interlocked.Exchange(ref _enhancementPickerActive, 0);
            // A synchronous throw also disarms the redo that was installed above, so the UI is not
            // left showing an armed redo with no dialog.
            ClearRedoStatePublic();
        }
    }
}
