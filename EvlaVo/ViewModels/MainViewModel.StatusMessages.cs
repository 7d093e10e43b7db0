using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using EvlaVo.Helpers;
using EvlaVo.Models;
using EvlaVo.Models.Enums;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.AIEnhancement.LocalEngine;
using EvlaVo.Services.Http;
using EvlaVo.Services.Transcription;

namespace EvlaVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // =================================================================
    //  Mini-recorder status pill — truncation
    // =================================================================

    /// <summary>Length cap for the mini-recorder pill status text.</summary>
    private static string TruncateForMiniRecorder(string message, string fallback, int maxLength = DefaultPillMaxCodeUnits)
    {
        // A blank / whitespace-only reason must not become the visible pill text.
        if (string.IsNullOrWhiteSpace(message)) return fallback;
        // The cut keeps maxLength - 1 code units plus the single-character ellipsis, so the result
        // is exactly maxLength long. For example, a 60-character message with the default 55
        // becomes 54 characters plus "…". Slicing by code units can split a surrogate pair at the
        // boundary.
        return message.Length <= maxLength ? message : message[..(maxLength - 1)] + "…";
    }

    // The pill reason text together with the length cap it is truncated to.
    internal readonly record struct ProviderPillText(string Text, int MaxCodeUnits);

    internal static ProviderPillText ProviderPillSafeText(
        Exception ex, string unauthorizedMessage, string? quotaMessage = null)
    {
        // Out-of-credits gets the caller's quota wording, else the default
        // out-of-credits message.
        if (ex is ProviderApiException { StatusCode: HttpStatusCode.Unauthorized, IsOutOfCredits: true })
        {
            // The out-of-credits check must stay ahead of the plain 401 branch. Both match
            // Unauthorized, and the broader pattern would swallow this case if it came first.
            return new(quotaMessage ?? OutOfCreditsMessage, DefaultPillMaxCodeUnits);
        }

        if (ex is ProviderApiException { StatusCode: HttpStatusCode.Unauthorized })
        {
            return new(unauthorizedMessage, DefaultPillMaxCodeUnits);
        }

        // A non-blank provider message gets the larger ProviderMessageMaxCodeUnits cap instead of
        // the default. This lets provider-written wording survive truncation.
        if (ex is ProviderApiException providerApiException &&
            !string.IsNullOrWhiteSpace(providerApiException.UserMessage))
        {
            return new(
                providerApiException.UserMessage!,
                ProviderMessageMaxCodeUnits
            );
        }

        // Only responses that carry a status reach this branch. Transient statuses invite a retry,
        // and anything else is reported as a rejection.
        if (ex is HttpRequestException { StatusCode: HttpStatusCode httpStatus })
        {
            return new(
                RetryingHandler.IsTransientStatus(httpStatus)
                    ? "Provider error — try again"
                    : "Provider rejected the request",
                DefaultPillMaxCodeUnits);
        }

        // A status-less HttpRequestException lands here or in the generic fallback below.
        // Reordering the status branch after this one would not change matching, because the two
        // patterns don't overlap.
        if (ex is HttpRequestException { HttpRequestError: HttpRequestError.ConfigurationLimitExceeded })
        {
            return new("Response too large", DefaultPillMaxCodeUnits);
        }

        return new(ProviderApiException.UserFacingMessage(ex), DefaultPillMaxCodeUnits);
    }

    // Capped pill wrappers, each with its own unauthorized wording and fallback.
    internal static string ProviderPillTextForTranscription(Exception ex)
        => TruncatePillText(ProviderPillSafeText(ex, "Invalid API key — check the Models page"), "Transcription failed");

    internal static string ProviderPillTextForImage(Exception ex)
        => TruncatePillText(ProviderPillSafeText(ex, "Invalid API key — check AI Enhancement"), "Image generation failed");

    /// <summary>
    /// Redo shares the image wording because the redo path regenerates through AI Enhancement.
    /// </summary>
    internal static string ProviderPillTextForRedo(Exception ex) => TruncatePillText(
            ProviderPillSafeText(ex, "Invalid API key — check AI Enhancement"),
            "Redo failed");

    /// <summary>
    /// A blank pill text turns into the caller's fallback, and anything longer than its
    /// cap is truncated.
    /// </summary>
    private static string TruncatePillText(ProviderPillText pillText, string fallback)
        => TruncateForMiniRecorder(pillText.Text, fallback, pillText.MaxCodeUnits);

    // Batch-failure status: "N of M generated — <reason>" for batches of more
    // than one image, the plain image reason otherwise.
    internal static string ComposeBatchImageFailureStatus(int completed, int total, Exception ex)
    {
        // A single-image batch has no useful "N of M" count, so it reuses the per-image wording
        // with its "check AI Enhancement" hint.
        if (total <= 1) return ProviderPillTextForImage(ex);
        // This uses the shorter unauthorized and quota wording because the "N of M generated — "
        // prefix shares the same length cap.
        var reason = ProviderPillSafeText(ex, "Invalid API key",
            OutOfCreditsMessageShort);
        // The reason's own cap applies to the whole composed string. With a short cap, a long
        // reason is cut after the count prefix, and the prefix itself stays visible.
        return TruncateForMiniRecorder(
            $"{completed} of {total} generated — {reason.Text}",
            "Image generation failed",
            reason.MaxCodeUnits);
    }

    /// <summary>
    /// The composed terminal presentation of an image batch plus the context
    /// for the history marker.
    /// </summary>
    /// <param name="Status">The status string to show.</param>
    /// <param name="Tone">Selects the mini pill's accent.</param>
    /// <param name="HistoryId">The history row to mark, or null when there is none.</param>
    /// <param name="MarkerEligible">True when the batch completed successfully.</param>
    /// <param name="MarkerImagePath">The marker text on success; null otherwise.</param>
    /// <param name="Redo">The redo snapshot for that row.</param>
    internal sealed record BatchCompletionComposition(
        string Status,
        MiniRecorderTone Tone,
        int? HistoryId,
        bool MarkerEligible,
        string? MarkerImagePath,
        RedoContext Redo);

    /// <summary>
    /// copyDerived is required only for a single-image success. Any other stop ignores it, and
    /// ShutdownRefused throws here because it must never be composed.
    /// </summary>
    internal static BatchCompletionComposition ComposeBatchCompletion(
        ImageBatchRunner.BatchStop reason,
        int completed,
        int total,
        string? text,
        CustomPrompt? prompt,
        EvlaVo.Services.AIEnhancement.AIProvider resolvedProvider,
        string? resolvedModel,
        IReadOnlyList<ReferenceImageSelection>? requestReferences,
        string? transcriptionModelName,
        string? transcriptionLanguage,
        bool wasPushToTalk,
        bool isNewGeneration,
        LastCommittedItem? lastCommitted,
        Exception? failure,
        int? failedMarkerRowId,
        IReadOnlyList<ReferenceImageSelection>? failedMarkerRearm,
        IReadOnlyList<ReferenceImageSelection>? terminalPersistRearm,
        (string Status, MiniRecorderTone Tone)? copyDerived)
    {
        // A single-image success takes its status from the clipboard copy result.
        var (status, tone) = reason switch
        {
            ImageBatchRunner.BatchStop.Completed when total == 1 =>
                copyDerived ?? throw new ArgumentNullException(nameof(copyDerived),
                    "N=1 success composes from the clipboard copy"),
            ImageBatchRunner.BatchStop.Completed =>
                (ImageBatchPolicy.SuccessStatus(total), MiniRecorderTone.Success),
            ImageBatchRunner.BatchStop.ProviderFailure =>
                (ComposeBatchImageFailureStatus(completed, total,
                    failure ?? new InvalidOperationException("provider failure without exception")),
                    MiniRecorderTone.Error),
            // The per-item save failed — composed as a save failure.
            ImageBatchRunner.BatchStop.PersistFailure =>
                (ImageBatchPolicy.SaveFailedStatus(completed, total),
                    MiniRecorderTone.Error),

            ImageBatchRunner.BatchStop.RowAmbiguous =>
                (ImageBatchPolicy.AmbiguousSaveStatus(completed, total), MiniRecorderTone.Warning),

            ImageBatchRunner.BatchStop.HistoryDisabled =>
                (ImageBatchPolicy.HistoryOffStatus(completed, total), MiniRecorderTone.Warning),
            ImageBatchRunner.BatchStop.Cancelled =>
                (ImageBatchPolicy.CancelStatus(completed, total), MiniRecorderTone.Warning),

            _ => throw new ArgumentOutOfRangeException(nameof(reason), reason,
                "ShutdownRefused never composes — the executor goes Silent"),
        };

        // Only Completed counts as success: the marker text, the "[Image generated]" redo result
        // and MarkerEligible all key off it, so a partial batch stopped by cancel, persist failure
        // or history-off never marks the row as done.
        bool success = reason == ImageBatchRunner.BatchStop.Completed;
        bool failed = reason == ImageBatchRunner.BatchStop.ProviderFailure;
        // A provider failure re-arms only the references captured for the failed marker. Every
        // other stop prefers the last committed item's selections, then the terminal-persist set,
        // then the original request references.
        IReadOnlyList<ReferenceImageSelection>? markerRearm =
            failed ? failedMarkerRearm : (lastCommitted?.RearmSelections ?? terminalPersistRearm ?? requestReferences);
        // On provider failure the failed marker row wins over the last committed row, so the
        // marker lands on the row the failing item was written to. When there is none, it falls
        // back to the last committed row.
        return new BatchCompletionComposition(
            Status: status,
            Tone: tone,
            HistoryId: failed
                ? (failedMarkerRowId ?? lastCommitted?.HistoryId)
                : lastCommitted?.HistoryId,
            MarkerEligible: success,
            MarkerImagePath: success ? text : null,
            Redo: new RedoContext(
                text,
                success ? "[Image generated]" : null,
                prompt,
                true,
                IntPtr.Zero,
                wasPushToTalk,
                transcriptionModelName,
                transcriptionLanguage,
                resolvedProvider,
                resolvedModel,
                lastCommitted != null ? lastCommitted.Aspect : prompt?.ImageAspect,
                lastCommitted != null ? lastCommitted.SizeTier : prompt?.ImageSizeTier,
                lastCommitted != null ? lastCommitted.Quality : prompt?.ImageQuality,
                total,
                isNewGeneration,
                markerRearm,
                lastCommitted != null ? lastCommitted.Thinking : prompt?.ImageThinking));
    }

    /// <summary>
    /// The enhancement fallback uses the short wordings because its reason is composed alongside
    /// paste-outcome text under one cap.
    /// </summary>
    internal static ProviderPillText ProviderPillReasonForEnhancementFallback(Exception ex) =>
        ProviderPillSafeText(ex, "Invalid API key",
            OutOfCreditsMessageShort);

    // Warning for a warming-up built-in model or an unusable / cut-off
    // enhancement; Error for everything else.
    internal static MiniRecorderTone EnhancementFallbackTone(Exception ex)
        => ex is BuiltInModelWarmingUpException
            or InvalidOperationException { Message: "AI enhancement unusable" or "AI enhancement cut off" }
            ? MiniRecorderTone.Warning : MiniRecorderTone.Error;

    // The fallback-summary composer: a clipboard failure has its own status;
    // otherwise the fallback failure status is composed from the paste outcome
    // and the optional provider failure reason.
    internal static (string status, MiniRecorderTone tone) EnhancementFallbackPresentation(
        PasteAttemptOutcome pasteOutcome, ProviderPillText? failure, MiniRecorderTone failureTone) =>
        pasteOutcome == PasteAttemptOutcome.ClipboardSetFailed
            ? ("Couldn't copy the text to the clipboard", MiniRecorderTone.Error)
            : (ComposeFallbackFailureStatus(false, pasteOutcome == PasteAttemptOutcome.Pasted,
                    failure?.Text, failure?.MaxCodeUnits ?? DefaultPillMaxCodeUnits,
                    pasteOutcome == PasteAttemptOutcome.PasteDeliveryUncertain),
               failureTone);

    // Log level for a recording start failure: Warning for the expected
    // recoverable throws, Information for a cancellation already in flight,
    // Error otherwise.
    internal static Serilog.Events.LogEventLevel StartFailureLogLevel(Exception ex, bool startCancelled) => ex switch
    {
        ModelLocalIOException => Serilog.Events.LogEventLevel.Warning,
        LocalEngineUnavailableException => Serilog.Events.LogEventLevel.Warning,
        UnknownTranscriptionModelException => Serilog.Events.LogEventLevel.Warning,
        OperationCanceledException _ when startCancelled => Serilog.Events.LogEventLevel.Information,
        _ => Serilog.Events.LogEventLevel.Error,
    };

    // User-facing description of a transcription failure.
    internal static string DescribeTranscriptionFailure(Exception ex) => ex switch
    {
        GpuSelfTestRefusedException g => g.UserMessage,
        InvalidApiKeyFormatException ifx => ifx.UserMessage,
        ModelLocalIOException => DiskFullPillMessage,
        LocalEngineUnavailableException l => l.Message,
        UnknownTranscriptionModelException => "Unknown speech model — pick one on Models",
        ProviderApiException { StatusCode: HttpStatusCode.Unauthorized } pae =>
            pae.IsOutOfCredits
                ? OutOfCreditsMessage
                : "Invalid API key — check the Models page",
        ProviderApiException pae when !string.IsNullOrWhiteSpace(pae.UserMessage) => ProviderPillTextForTranscription(pae),
        HttpRequestException { StatusCode: HttpStatusCode.Unauthorized } => "Invalid API key — check the Models page",
        // 403 is a permission problem — not "invalid API key".
        HttpRequestException { StatusCode: HttpStatusCode.Forbidden } => "Access denied — check key or permissions",
        HttpRequestException { StatusCode: HttpStatusCode sc } =>
            RetryingHandler.IsTransientStatus(sc)
                ? "Provider error — try again"
                : "Provider rejected the request",
        HttpRequestException { HttpRequestError: HttpRequestError.ConfigurationLimitExceeded } => "Response too large",
        HttpRequestException => "Network error — check your connection",
        TimeoutException => "Transcription timed out",
        _ => "Transcription failed",
    };

    // "provider/model" label for the prompt's enhancement model; null when no
    // model is configured.
    private string? GetEnhancementModelLabel(CustomPrompt? prompt)
    {
        // A blank model means enhancement has nothing to label. The provider is resolved only when
        // a model exists.
        var model = _enhancement.ResolveModelForPrompt(prompt);
        if (string.IsNullOrWhiteSpace(model))
        {
            return null;
        }

        var provider = ResolvePromptProvider(prompt);
        return $"{provider}/{model}";
    }

    private AIProvider ResolvePromptProvider(CustomPrompt? prompt)
    {
        // The override applies only when it parses as an AIProvider. An unparseable value silently
        // falls back to the selected provider instead of throwing. Note that Enum.TryParse also
        // accepts numeric strings.
        if (!string.IsNullOrWhiteSpace(prompt?.ProviderOverride)
            && Enum.TryParse<AIProvider>(prompt.ProviderOverride, out var providerOverride))
        {
            return providerOverride;
        }

        // Image-generation prompts and text prompts keep separate provider selections.
        return prompt?.IsImageGeneration == true
            ? _enhancement.SelectedImageProvider
            : _enhancement.SelectedProvider;
    }

    // Saves a generated image to the images folder; null when the save fails.
    private static async Task<string?> SaveGeneratedImageAsync(byte[] imageBytes, ImageBytesKind kind)
    {
        try
        {
            // The images folder is ensured inside the try, so a failure to create the directory is
            // also reported as a null path rather than thrown.
            var imagesDir = AppPaths.EnsureImages();
            // The id factory and clock are passed as delegates, not values, so the saver decides
            // when and how often to call them.
            return await GeneratedImageSaver.SaveAsync(
                imageBytes,
                kind,
                imagesDir,
                Guid.NewGuid,
                () => DateTime.Now);
        }
        catch (Exception ex)
        {
            // Failures are logged at Warning and swallowed. Callers must treat null as "not
            // saved".
            Logger.Warning(ex, "Failed to save generated image to disk");
            return null;
        }
    }

    public async Task SyncLastTranscriptionWithHistoryAsync()
    {
        // With no tracked history row there is nothing to reconcile.
        if (_lastTranscriptionHistoryId == null) return;

        try
        {
            var existing = await _historyService.GetByIdAsync(_lastTranscriptionHistoryId.Value);
            // The shown text is cleared only when the row is confirmed gone. A lookup that throws
            // leaves both the id and the text untouched.
            if (existing == null)
            {
                _lastTranscriptionHistoryId = null;
                LastTranscription = "";
            }
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Failed to synchronize last transcription with history");
        }
    }

    // Builds a retry context, carrying the gate skips and user picks over
    // from the retry that was consumed.
    internal static TranscriptionRetryContext BuildRetryContext(
        string wavPath,
        string? modelOverride,
        string? languageOverride,
        string? linkedEnhancementId,
        CustomPrompt? hotkeyPromptOverride,
        nint targetWindow,
        bool wasPushToTalk,
        TranscriptionRetryContext? consumedRetry,
        bool armFromNoSpeechBlock = false) => new(
            wavPath,
            modelOverride,
            languageOverride,
            linkedEnhancementId,
            hotkeyPromptOverride,
            targetWindow,
            wasPushToTalk,
            consumedRetry?.SkipEchoGate ?? false,
            armFromNoSpeechBlock || (consumedRetry?.SkipNoSpeechGate ?? false),
            consumedRetry?.UserModelPick,
            consumedRetry?.UserLanguagePick);
}
