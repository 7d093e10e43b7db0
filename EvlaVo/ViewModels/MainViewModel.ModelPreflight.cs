/*
 * Gets the selected local transcription model loaded before a recording is processed, downloading
 * it first when the initial prepare call reports neither loaded, unknown nor unavailable. The
 * model name and language are resolved, the language is narrowed to what the model supports, and
 * the model is prepared; a download then runs under a cancellation source linked to the caller's
 * token and registered with the shared background-download tracker, followed by a second prepare.
 * IsModelLoaded, IsDownloadingModel, DownloadModelName and the preflight status text are updated
 * along the way.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using EvlaVo.Helpers;
using EvlaVo.Models;
using EvlaVo.Services.Transcription;

namespace EvlaVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public enum ImageCopyResult
    {
        Failed = 0,
        CopiedToClipboard = 1,
    }

    public enum ImageJobCancelPresentation
    {
        None = 0,
        WarningPill = 1,
        HidePill = 2,
    }

    private enum PreflightOutcome
    {
        Completed = 0,
        Superseded = 1,
    }

    internal enum RetrySource
    {
        Failure = 0,
        LastRecording = 1,
    }

    public enum StopTapAction
    {
        None = 0,
        SkipEnhancement = 1,
        CancelPipeline = 2,
    }

    private async Task EnsureModelReadyAsync(CancellationToken ct, string modelNameOverride, string languageOverride)
    {
        // An explicit override takes precedence over the stored selection, and either one is
        // canonicalised before lookup.
        string selectedName = ParakeetCatalog.CanonicalName(modelNameOverride ?? _settings.GetString("selectedModelName", "ggml-small-q8_0"));
        string language = _settings.GetString("SelectedLanguage", "auto");
        // Language precedence runs explicit override, then the active mode's override, then the
        // stored setting; an empty override such as "" is not null, so it blocks the mode override
        // and leaves the stored setting in place.
        string modeLanguage = languageOverride ?? _activeAppModeConfig?.LanguageOverride;
        if (!string.IsNullOrEmpty(modeLanguage))
            language = modeLanguage;

        // Some models support only certain languages, so the requested language is swapped for the
        // effective one, and the swap is logged when they differ.
        var effective = EffectiveTranscriptionLanguage.ForModelName(selectedName, language);
        if (effective.Diverges)
            Logger.Information("Model constrains the recognition language: requested {Requested}, effective {Effective} ({Constraint})", language, effective.Language, effective.Constraint);
        language = effective.Language;

        SetPreflightStatus("Loading model...");
        RuntimePrepareResult prepared = await _localModels.PrepareWithReportAsync(selectedName, language, ct);
        switch (prepared.Outcome)
        {
            case PrepareOutcome.Loaded:
                IsModelLoaded = true;
                return;
            case PrepareOutcome.UnknownModel:
                Logger.Warning("Selected local model is not served by any runtime");
                throw new UnknownTranscriptionModelException(selectedName);
            case PrepareOutcome.Unavailable:
                Logger.Warning("Selected local model's runtime is unavailable ({Cause})", prepared.Report?.Cause.ToString() ?? "unknown");
                throw new LocalEngineUnavailableException(prepared.Report);
        }

        // Any prepare outcome other than the three handled above falls through to here and starts
        // a download.
        TranscriptionModelInfo model = PredefinedModels.Models.First(m => string.Equals(m.Name, selectedName, StringComparison.OrdinalIgnoreCase));
        IsDownloadingModel = true;
        DownloadModelName = model.DisplayName;
        SetPreflightStatus($"Downloading {model.DisplayName}...");
        string displayName = model.DisplayName;
        // The fraction is truncated to a whole percent, so 0.375 is shown as "Downloading X —
        // 37%".
        var progress = new SynchronousProgress<double>(fraction => SetPreflightStatus($"Downloading {displayName} \u2014 {(int)(fraction * 100.0)}%"));
        BackgroundDownloads downloads = BackgroundDownloads.Instance;
        // If the user already cancelled this model's download from the tracker, the method fails
        // at once instead of starting a new download.
        if (downloads.WasCancelledByUser(model.Name))
            throw new InvalidOperationException(DownloadCancelledMessage);

        // The linked source lets the download card cancel just this download while the caller's
        // token can still stop it as well.
        using (CancellationTokenSource cardCancel = CancellationTokenSource.CreateLinkedTokenSource(ct))
        using (BackgroundDownloads.Handle handle = downloads.Begin(model.Name, displayName, model.FileSizeBytes, () => cardCancel?.Cancel(), false))
        using (downloads.Listen(model.Name, progress.Report))
        {
            try
            {
                try
                {
                    await _modelDownloader.DownloadModelAsync(model, new SynchronousProgress<double>(handle.Report), cardCancel.Token);
                }
                catch (OperationCanceledException) when (cardCancel.IsCancellationRequested && !ct.IsCancellationRequested)
                {
                    throw new InvalidOperationException(DownloadCancelledMessage);
                }

                // Only a download with no name override is stored as the new selection, so a
                // one-off override leaves the saved choice as it was.
                if (modelNameOverride == null)
                {
                    _settings.SetString("selectedModelName", model.Name);
                    App.Services.GetRequiredService<ModelManagementViewModel>().SelectedModelName = model.Name;
                }
            }
            finally
            {
                // The download flags are cleared on success, failure and cancellation alike.
                IsDownloadingModel = false;
                DownloadModelName = "";
            }
        }

        SetPreflightStatus("Loading model...");
        // The model is prepared again now that its files exist.
        RuntimePrepareResult reloaded = await _localModels.PrepareWithReportAsync(selectedName, language, ct);
        if (reloaded.Outcome == PrepareOutcome.Unavailable)
        {
            Logger.Warning("Model downloaded but its engine is unavailable ({Cause})", reloaded.Report?.Cause.ToString() ?? "unknown");
            throw new LocalEngineUnavailableException(reloaded.Report);
        }

        // An outcome that is still neither loaded nor unavailable here, such as an unknown model,
        // becomes a generic load error that points the user to the Models page.
        if (reloaded.Outcome != PrepareOutcome.Loaded)
        {
            Logger.Error("Model still unavailable after a completed download");
            throw new InvalidOperationException("That transcription model couldn't be loaded. Try downloading it again from the Models page.");
        }

        IsModelLoaded = true;
    }
}
