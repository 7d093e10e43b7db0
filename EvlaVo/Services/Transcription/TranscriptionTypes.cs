/*
 * Declares transcription enums, launcher and capability interfaces, a parsing delegate and a
 * build-time VAD switch. Three interfaces extend ITranscriptionService, so a caller holding the
 * base service can test for an extra capability with a type check before calling it.
 * ParakeetLaunchMode gives several names to two values, and IParakeetServerLauncher takes that
 * mode along with an optional device token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EvlaVo.Models;

namespace EvlaVo.Services.Transcription;

internal enum GpuWarmupCancelReason
{
    RecordingAdmission,
    AudioTranscribe,
    ModelSelection,
    LanguageReload,
    Shutdown,
    ResidentSpawnGraceExpired,
    TranscriptionAcquire,
    ModelDelete,
    DataErasure,
}

public enum HintTransportKind
{
    None,
    GenerativePrompt,
    Keyterms,
    StructuredKeywords,
}

/// <summary>
/// Extends ITranscriptionService, so an instance can be found with a type test on the base service
/// and then asked for a decode result instead of plain text.
/// </summary>
public interface IDecodeLossReportingTranscriber : ITranscriptionService
{
    Task<TranscriptionDecode> TranscribeReportingLossAsync(string audioFilePath, CancellationToken ct);
}

public interface INoSpeechAwareTranscriber : ITranscriptionService
{
    Task<string> TranscribeSuspectedNoSpeechAsync(string audioFilePath, string language, TranscriptionHints hints, CancellationToken ct);
}

public interface IParakeetServerLauncher
{
    IParakeetServerChild TryLaunch(string exePath, string modelPath, ParakeetLaunchMode mode, string? deviceToken = null);
}

public interface IProgressReportingTranscriber : ITranscriptionService
{
    Task<string> TranscribeAsync(string audioFilePath, string language, TranscriptionHints hints, bool diarize, IProgress<double> progress, CancellationToken ct);
}

/// <summary>
/// Try-style parser: it returns whether the line parsed and gives the value through parsed; for T =
/// int, int.TryParse(string, out int) fits as a method group.
/// </summary>
internal delegate bool LineParser<T>(string line, out T parsed);

internal enum ModelDeleteOutcome
{
    NotPresent,
    Deleted,
    FailedBeforeInvalidation,
    InvalidatedButCleanupFailed,
}

public enum ModelLocationKind
{
    SingleFile,
    Bundle,
}

public enum ParakeetAcquireFailureKind
{
    AttemptsFailed,
    PredecessorExiting,
    StormTripped,
    SpawnRefused,
    EngineFileUnreadable,
}

public enum ParakeetAttemptOutcome
{
    LaunchFailed,
    ExitedBeforeHealth,
    NeverHealthy,
    HungProbe,
    ProbeThrew,
}

/// <summary>
/// Auto, Default and Native are all 0, and Cpu and PinnedCpu are both 1, so five names give two
/// values and a switch can label only one name for each.
/// </summary>
public enum ParakeetLaunchMode
{
    Auto,
    Cpu,
    PinnedCpu = Cpu,
    Default = Auto,
    Native = Auto,
}

internal enum ParakeetQuiesceOutcome
{
    Idle,
    Completed,
    Cancelled,
    Unconfirmed,
}

public enum ParakeetUnavailableCause
{
    BuildLever,
    CpuUnsupported,
    NativeLoadFailed,
    EngineFileMissing,
    EngineFileDamaged,
    EngineFileBlocked,
    EngineFailedToStart,
    EngineStoppedForSession,
    StartingUp,
    VerificationPending,
    ModelMissing,
}

public enum PcppPrepareOutcome
{
    ServePcpp,
    ServeSherpa,
    NotDownloaded,
    Unavailable,
}

public enum PcppServe
{
    Pcpp,
    Sherpa,
    FailCall,
}

public enum PrepareOutcome
{
    Loaded,
    NotDownloaded,
    UnknownModel,
    Unavailable,
}

internal static class VadFeature
{
    /// <summary>
    /// A const, so it is fixed to true when the code is built and cannot be changed at run time.
    /// </summary>
    public const bool IsEnabled = true;
}

public enum WhisperVocab
{
    Multilingual,
    English,
}
