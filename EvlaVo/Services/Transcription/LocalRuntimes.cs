/*
 * Routes a local model name to the first registered runtime that serves it, has that runtime load
 * the engine, and turns the engine's own result into one PrepareOutcome. The Whisper runtime loads
 * the installed model file, and the Parakeet runtime defers to its backend. A name that no runtime
 * serves yields UnknownModel without touching any engine.
 */
using EvlaVo.Models;
using EvlaVo.Services.Transcription.Local;

namespace EvlaVo.Services.Transcription;

internal sealed class LocalModelPreparer(IEnumerable<ILocalTranscriptionRuntime> runtimes)
{
    /// <summary>
    /// Registration order decides which runtime wins when more than one serves a name; the two
    /// runtimes shown split local models by their Runtime kind.
    /// </summary>
    public ILocalTranscriptionRuntime? TryResolve(string modelName) => runtimes.FirstOrDefault(r => r.Serves(modelName));

    public Task<RuntimePrepareResult> PrepareWithReportAsync(string modelName, string language, CancellationToken ct) =>
        TryResolve(modelName) is { } runtime
            ? runtime.PrepareAsync(modelName, language, ct)
            : Task.FromResult(new RuntimePrepareResult(PrepareOutcome.UnknownModel));
}

internal sealed class WhisperLocalRuntime(WhisperTranscriptionService whisper, ModelDownloadManager downloads) : ILocalTranscriptionRuntime
{
    public ITranscriptionService Service => whisper;

    public bool Serves(string modelName) => PredefinedModels.Find(modelName) is { IsLocal: true, Runtime: LocalRuntimeKind.Whisper };

    public async Task<RuntimePrepareResult> PrepareAsync(string modelName, string language, CancellationToken ct)
    {
        // Serves has already found this model when the runtime was chosen through TryResolve.
        var model = PredefinedModels.Find(modelName)!;
        // A model that isn't on disk is reported as NotDownloaded and is not fetched here.
        if (downloads.TryGetInstalledLocation(model) is not { } loc) return new(PrepareOutcome.NotDownloaded);
        await whisper.LoadAsync(loc.Path, model.Name, ct).ConfigureAwait(false);
        return new(PrepareOutcome.Loaded);
    }
}

internal sealed class ParakeetLocalRuntime(ParakeetTranscriptionService parakeet, IParakeetPcppBackend? backend)
    : ILocalTranscriptionRuntime
{
    public ITranscriptionService Service => parakeet;

    public bool Serves(string modelName) => PredefinedModels.Find(modelName) is { IsLocal: true, Runtime: LocalRuntimeKind.Parakeet };

    /// <summary>
    /// Both backend serve modes count as Loaded; any other outcome becomes Unavailable with the
    /// backend's cause, or EngineFailedToStart when the backend gives none.
    /// </summary>
    public async Task<RuntimePrepareResult> PrepareAsync(string modelName, string language, CancellationToken ct)
    {
        // Without a backend, the engine counts as unavailable with the BuildLever cause.
        if (backend is null) return new(PrepareOutcome.Unavailable, LocalEngineReport.For(ParakeetUnavailableCause.BuildLever));
        // The backend judges the engine before the model file, so a PC that cannot run it is told so
        // instead of downloading the model first.
        return await backend.PrepareAsync(ct).ConfigureAwait(false) switch
        {
            PcppPrepareOutcome.ServePcpp or PcppPrepareOutcome.ServeSherpa => new(PrepareOutcome.Loaded),
            PcppPrepareOutcome.NotDownloaded => new(PrepareOutcome.NotDownloaded),
            _ => new(PrepareOutcome.Unavailable, LocalEngineReport.For(backend.UnavailableCause ?? ParakeetUnavailableCause.EngineFailedToStart)),
        };
    }
}
