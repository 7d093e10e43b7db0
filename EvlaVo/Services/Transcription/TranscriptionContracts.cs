using EvlaVo.Services.Transcription.Local;

namespace EvlaVo.Services.Transcription;

public interface ITranscriptionService
{
    Task<string> TranscribeAsync(string audioFilePath, string language, TranscriptionHints hints, CancellationToken ct);
}

public sealed record TranscriptionHints(string? Prompt, IReadOnlyList<string> Terms)
{
    public static readonly TranscriptionHints None = new(null, []);

    // Without a prompt of its own, an engine is primed with the vocabulary terms.
    public string? EffectivePrompt => Prompt ?? (Terms.Count > 0 ? string.Join(", ", Terms) : null);
}

public sealed record TranscriptionDecode(string Text, TimeSpan Lost);

internal interface ILocalTranscriptionRuntime
{
    ITranscriptionService Service { get; }
    bool Serves(string modelName);
    Task<RuntimePrepareResult> PrepareAsync(string modelName, string language, CancellationToken ct);
}

internal sealed record RuntimePrepareResult(PrepareOutcome Outcome, LocalEngineReport? Report = null);

public interface IParakeetServerChild : IDisposable
{
    Uri BaseUri { get; }
    bool HasExited { get; }
}

public interface IParakeetPcppBackend
{
    ParakeetUnavailableCause? UnavailableCause { get; }
    Task<PcppPrepareOutcome> PrepareAsync(CancellationToken ct);
    Task<string> TranscribeAsync(string audioFilePath, string language, CancellationToken ct);
    Task ShutdownAsync();
    Task<bool> TryQuiesceForErasureAsync();
}

public sealed class UnknownTranscriptionModelException(string modelName)
    : Exception($"No transcription engine serves the model '{modelName}'.");

// Local disk failures (full disk, locked file) are kept apart from network ones so the pill can say so.
public sealed class ModelLocalIOException(string message, Exception inner) : Exception(message, inner);

public sealed class LocalEngineUnavailableException(LocalEngineReport? report)
    : Exception(report?.Message ?? "The local speech engine is unavailable.");
