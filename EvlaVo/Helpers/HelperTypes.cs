/*
 * Declares shared enums, two compile-time feature switches, a fixed app identity string and small
 * interfaces over files, processes, zip archives, GPU memory, memory state, thread priority and
 * language detection. The enums carry no behavior; they are result and state codes passed between
 * parts of the program, and the microphone panel shows how MicrophoneCheckKind and
 * MicrophoneCheckStep pick headings, links and advice. The interfaces put platform calls behind
 * members that an implementation fills in, so code written against them does not touch those
 * services directly. Several enums put a success or neutral member at zero, which matters because
 * an enum's default value is zero.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EvlaVo.Helpers;

/// <summary>
/// Values are explicit throughout this file, so reordering members never changes a stored or
/// compared number.
/// </summary>
public enum ActiveTextCardKind
{
    None = 0,
    BuiltIn = 1,
    Provider = 2,
}

public enum ApiKeyCheckOutcome
{
    /// <summary>
    /// Valid is zero, so an unassigned ApiKeyCheckOutcome field or default(ApiKeyCheckOutcome)
    /// reads as Valid, not Unverified.
    /// </summary>
    Valid = 0,
    Invalid = 1,
    Unverified = 2,
}

public enum ApiKeyFormatVerdict
{
    /// <summary>
    /// Ok is zero, so a default-initialized verdict reports Ok before any format check has run.
    /// </summary>
    Ok = 0,
    Empty = 1,
    NonAscii = 2,
    ControlCharacter = 3,
}

internal static class AppIdentity
{
    /// <summary>
    /// A fixed identifier; changing it changes the identity Windows associates with this app.
    /// </summary>
    internal const string AppUserModelId = "velopack.EvlaVoApp";
}

internal enum AudioStallVerdict
{
    /// <summary>
    /// The first three values match AudioStallWarning by number (None 0, stall 1, recorder dead 2);
    /// Recovered, 3, has no counterpart there.
    /// </summary>
    None = 0,
    WarnStall = 1,
    WarnRecorderDead = 2,
    Recovered = 3,
}

internal enum AudioStallWarning
{
    None = 0,
    Stall = 1,
    RecorderDead = 2,
}

internal enum BoundedCallPhase
{
    Queued = 0,
    Started = 1,
    Abandoned = 2,
    MutationCommitted = 3,
    MutationBarred = 4,
}

internal enum BoundedTimeoutClass
{
    AbandonedBeforeStart = 0,
    MutationSuppressed = 1,
    CompletedLate = 2,
    StillPending = 3,
}

public enum CaptureEndpointKind
{
    Unknown = 0,
    Microphone = 1,
    WiredHeadset = 2,
    BluetoothHandsFree = 3,
}

internal static class CaptureFilterFeature
{
    /// <summary>
    /// Constant, so the compiler treats branches on it as fixed.
    /// </summary>
    public const bool IsEnabled = true;
}

internal enum CapturedFocusOwner
{
    None = 0,
    Recording = 1,
    Redo = 2,
    Retry = 3,
}

internal enum CapturedProbeKind
{
    AliveWithIdentity = 0,
    AliveIdentityUnknown = 1,
    ElementUnavailable = 2,
    ProbeUnavailable = 3,
}

internal enum ClipboardProbePhase
{
    AfterSet = 0,
    PreSend = 1,
    PostSend = 2,
    PreEnter = 3,
}

internal enum ColdCaptureUpgradeOutcome
{
    Upgraded = 0,
    CandidateStillCold = 1,
    CaptureFailed = 2,
    SlotInFlight = 3,
    SlotRefused = 4,
    GateClosed = 5,
    DeadlineExpired = 6,
}

public enum ComboSelectionBoxState
{
    NoSelection = 0,
    Rendered = 1,
    LogicallyBlank = 2,
    VisuallyBlank = 3,
    Unmeasured = 4,
}

internal enum DeleteModelResult
{
    Ignored = 0,
    SelfHealedMissing = 1,
    Deleted = 2,
    DeleteFailed = 3,
    InvalidatedButCleanupFailed = 4,
}

internal enum DigitalSilenceOutcome
{
    NotSilent = 0,
    TooShortToJudge = 1,
    Established = 2,
}

internal enum EngineCpuRequirement
{
    GgmlAvx2 = 0,
    ParakeetServer = 1,
    WhisperNoAvx = 2,
    X64Baseline = 3,
}

internal enum EscapeDownVerdict
{
    PassThrough = 0,
    SuppressOnly = 1,
    CancelAndSuppress = 2,
}

public enum ExpressAiAction
{
    LeaveAlone = 0,
    UseInstalledNow = 1,
    DownloadThenAdopt = 2,
}

/// <summary>
/// Applied is zero, so a GainReason left at its default claims gain was applied.
/// </summary>
internal enum GainReason
{
    Applied = 0,
    HeadroomLimited = 1,
    SkippedAlreadyLoud = 2,
    SkippedDigitalSilence = 3,
    SkippedHeadroom = 4,
    Unmeasurable = 5,
}

public enum GgmlVulkanDeviceLineKind
{
    DeviceCount = 0,
    Device = 1,
    BackendSelection = 2,
}

public enum GgufTier
{
    Absent = 0,
    Staging = 1,
    Installed = 2,
    PcppEligible = 3,
    VerifyFailed = 4,
}

public enum GpuAdapterDecisionKind
{
    Undecided = 0,
    Keep = 1,
    Pin = 2,
}

internal enum GpuSelfTestEngine
{
    Whisper = 0,
    Parakeet = 1,
}

public enum GpuSelfTestOutcome
{
    Unknown = 0,
    Pass = 1,
    Fail = 2,
    Inconclusive = 3,
    Slower = 4,
}

public enum GpuSelfTestPhase
{
    None = 0,
    Awaiting = 1,
    Running = 2,
}

public enum GpuSpeedFloorVerdict
{
    NotMeasured = 0,
    Cleared = 1,
    Slower = 2,
}

public enum HistoryImagePreview
{
    None = 0,
    Preview = 1,
    MissingNote = 2,
    UndisplayableNote = 3,
}

public enum HomeTrialLineKind
{
    Hidden = 0,
    Countdown = 1,
    CountdownEmphasized = 2,
    Ended = 3,
}

internal enum HotkeyBindingError
{
    /// <summary>
    /// None is zero, so a default HotkeyBindingError means no error was found.
    /// </summary>
    None = 0,
    Empty = 1,
    UnknownToken = 2,
    DuplicateModifier = 3,
    NoTrigger = 4,
    MultipleTriggers = 5,
    ModifierTriggerWithModifiers = 6,
    TypingKeyNeedsCtrl = 7,
    UnsupportedModifier = 8,
}

/// <summary>
/// Bit flags: values combine, so Ctrl | Shift is 3 and each member must stay a distinct power of
/// two.
/// </summary>
[Flags]
internal enum HotkeyModifiers
{
    None = 0,
    Ctrl = 1,
    Shift = 2,
    Alt = 4,
    /// <summary>
    /// Win is the highest bit, so every combination of the four modifiers fits in 0 to 15, and the
    /// next member would need 16.
    /// </summary>
    Win = 8,
}

internal enum HotkeyRole
{
    Recording = 0,
    PasteLast = 1,
    RedoLast = 2,
    GenerateImage = 3,
}

/// <summary>
/// Any implementation can stand behind these ten members; code that takes this interface reaches
/// files only through it.
/// </summary>
internal interface IFileSystem
{
    bool FileExists(string path);
    bool DirectoryExists(string path);
    long GetFileLength(string path);
    IEnumerable<string> EnumerateFiles(string directory, string searchPattern);
    /// <summary>
    /// The returned Stream is the caller's to dispose.
    /// </summary>
    Stream CreateFile(string path);
    void MoveFile(string sourcePath, string destPath, bool overwrite);
    void DeleteFile(string path);
    string ReadAllText(string path);
    void WriteAllText(string path, string contents);
    void CreateDirectory(string path);
}

internal interface IFileSystemProbe
{
    bool FileExists(string path);
    string GetCurrentProcessFileName();
    string GetEntryAssemblyLocation();
    string GetLocalAppDataDir();
}

/// <summary>
/// Each member returns a nullable value, so a lookup can report nothing, and a caller must handle
/// null rather than assume zero usage.
/// </summary>
internal interface IGpuMemoryProbe
{
    GpuAdapterMemory? FindAdapter(string deviceName);
    long? AdapterDedicatedUsage(long luid);
    long? ProcessDedicatedUsage(uint pid, long luid);
}

/// <summary>
/// Handles from IProcessRunner.Start and GetProcessById are disposable, so the caller releases each
/// one when done with it.
/// </summary>
internal interface IInstallerProcess : IDisposable
{
    int Id { get; }
    string ProcessName { get; }
    DateTime StartTime { get; }
    string MainModuleFileName { get; }
    bool WaitForExit(int milliseconds);
    int ExitCode { get; }
}

/// <summary>
/// childPid is nullable, so a snapshot can be requested with no child process to include.
/// </summary>
internal interface IMemoryStateReader
{
    MemoryStateSnapshot Read(uint? childPid);
}

/// <summary>
/// All six members share one shape: a bool for success plus an out error code, with any result in a
/// further out parameter.
/// </summary>
internal interface IPriorityPlatform
{
    bool TryGetProcessPriorityClass(out uint priorityClass, out int error);
    bool TrySetProcessPriorityClassNormal(out int error);
    bool TrySetCurrentThreadPriority(int priority, out int error);
    bool TryGetCurrentThreadPriority(out int priority, out int error);
    bool TryReassertEcoQoSOptOut(out int error);
    bool TryGetUnbiasedMs(out long milliseconds, out int error);
}

internal interface IProcessRunner
{
    IInstallerProcess Start(string fileName, string arguments);
    IInstallerProcess GetProcessById(int pid);
}

public interface ITextLanguageDetector
{
    string TopLanguage(string text);
}

/// <summary>
/// Entries are opened by their full name within the archive; disposing the handle is separate from
/// disposing each entry stream.
/// </summary>
internal interface IZipArchiveHandle : IDisposable
{
    Stream OpenEntry(string entryFullName);
}

/// <summary>
/// The handle returned here is disposable, so the caller keeps it open while reading entries and
/// disposes it afterwards.
/// </summary>
internal interface IZipReader
{
    IZipArchiveHandle OpenRead(string archivePath);
}

internal enum IdentitySource
{
    None = 0,
    Baseline = 1,
    Probe = 2,
}

internal enum ImageBytesKind
{
    Unknown = 0,
    Png = 1,
    Jpeg = 2,
    WebP = 3,
    Svg = 4,
    Gif = 5,
    Bmp = 6,
    Avif = 7,
    Heif = 8,
}

internal enum ImageItemPersistOutcome
{
    Committed = 0,
    HistoryDisabled = 1,
    SaveFailed = 2,
    RowFailed = 3,
    RowAmbiguous = 4,
}

internal enum ImageModelGateAction
{
    Proceed = 0,
    RefuseAndHeal = 1,
    Refuse = 2,
}

internal enum ImageModelSource
{
    PromptOverride = 0,
    PersistedProviderSetting = 1,
    PickerSelection = 2,
    ProviderDefault = 3,
}

internal enum ItemFailureRowOutcome
{
    Committed = 0,
    HistoryDisabled = 1,
    RowAmbiguous = 2,
    RowFailed = 3,
}

public enum JpegContainerKind
{
    Plain = 0,
    MultiPicture = 1,
}

internal enum LanguageConstraint
{
    None = 0,
    EnglishOnlyModel = 1,
    EngineAutoDetectsOnly = 2,
    LanguageNotSupported = 3,
}

internal enum LanguageSource
{
    Global = 0,
    Retry = 1,
    Prompt = 2,
    AppMode = 3,
}

public enum LauncherKind
{
    InstalledExe = 0,
    PortableVbs = 1,
    DotnetHost = 2,
    Apphost = 3,
    Velopack = 4,
    Unavailable = 5,
}

public enum LicenseKeyBoxAction
{
    Activate = 0,
    StartTrial = 1,
    ReturnToTryout = 2,
    Buy = 3,
}

public enum LicensePanelKind
{
    KeyEntry = 0,
    Tryout = 1,
    Activated = 2,
    OfflineGrace = 3,
    NeedsRevalidation = 4,
    Invalid = 5,
    Disabled = 6,
}

public enum LocalCompute
{
    Cpu = 0,
    Gpu = 1,
    Unverified = 2,
}

/// <summary>
/// Pass is zero, so a LocalOutputVerdict left at its default reads as passing.
/// </summary>
public enum LocalOutputVerdict
{
    Pass = 0,
    Grew = 1,
    Shrank = 2,
    Replaced = 3,
    SwitchedToEnglish = 4,
    NotInTargetLanguage = 5,
}

public enum LocalPromptClass
{
    Cleanup = 0,
    EmailChat = 1,
    Translate = 2,
    Custom = 3,
    Assistant = 4,
}

internal enum LocalReplyPhase
{
    FirstText = 0,
    BetweenChunks = 1,
}

/// <summary>
/// Flags as well: CodeSpans | Escapes is 5, and a new member needs the next free bit, 8.
/// </summary>
[Flags]
internal enum MarkdownInlineFeatures
{
    None = 0,
    CodeSpans = 1,
    AutoLink = 2,
    Escapes = 4,
}

internal enum MarkerPersistOutcome
{
    Committed = 0,
    ShutdownRefused = 1,
}

/// <summary>
/// The panel draws the warning look and the Sound or privacy link from these kinds; NotEnoughSpeech
/// gets no settings link there.
/// </summary>
internal enum MicrophoneCheckKind
{
    /// <summary>
    /// When AccessDenied is also set, the panel links to microphone privacy settings instead of
    /// Sound settings; it is also the default value of this enum.
    /// </summary>
    CaptureFailed = 0,
    NoSound = 1,
    /// <summary>
    /// The only kind for which the panel lists advice steps and adds the guide link.
    /// </summary>
    SpeechCut = 2,
    NotEnoughSpeech = 3,
    /// <summary>
    /// Gets the Sound settings link, yet like NoCutsFound shows "Test again" as a secondary button.
    /// </summary>
    Quiet = 4,
    /// <summary>
    /// Its heading gets a check-mark prefix and, unless treated as a warning, green text.
    /// </summary>
    NoCutsFound = 5,
}

/// <summary>
/// Shown only for SpeechCut results; the LenovoVantage entry also changes how the other steps are
/// worded.
/// </summary>
internal enum MicrophoneCheckStep
{
    /// <summary>
    /// The panel checks whether the returned step list contains this member and passes that flag
    /// into the wording of every step.
    /// </summary>
    LenovoVantage = 0,
    NoiseCancellationApp = 1,
    WindowsEnhancements = 2,
}

public enum MiniRecorderStopAction
{
    None = 0,
    CancelImageJob = 1,
    CancelPipeline = 2,
    ToggleRecording = 3,
}

internal enum ModelCommandGate
{
    Proceed = 0,
    SelfHealMissing = 1,
    Ignore = 2,
}

internal enum ModelDiskAction
{
    None = 0,
    MarkDownloaded = 1,
    MarkMissing = 2,
}

public enum NemoServerDevice
{
    Auto = 0,
    Cpu = 1,
    Vulkan = 2,
}

public enum NoSpeechVerdict
{
    SpeechDetected = 0,
    NoSpeech = 1,
    Unavailable = 2,
}

public enum OnboardingLicenseCardVariant
{
    Start = 0,
    TryoutActive = 1,
    TryoutEnded = 2,
    StoredKey = 3,
    Activated = 4,
}

public enum ParakeetBackend
{
    None = 0,
    Sherpa = 1,
    Pcpp = 2,
}

internal static class ParakeetFeature
{
    /// <summary>
    /// As a const, its value is compiled into every place that reads it, so code branching on it is
    /// fixed at build time.
    /// </summary>
    internal const bool IsEnabled = true;
}

internal enum PasteAttemptOutcome
{
    /// <summary>
    /// Pasted is zero; all other values are ways a paste did not complete or could not be
    /// confirmed.
    /// </summary>
    Pasted = 0,
    ClipboardSetFailed = 1,
    TargetGone = 2,
    TargetElevated = 3,
    ForegroundAcquireFailed = 4,
    LostForegroundPostUia = 5,
    NoEditableFocused = 6,
    FocusMovedInTarget = 7,
    SendInputFailed = 8,
    /// <summary>
    /// Not numerically equal to PasteDeliveryOutcome.DeliveryUncertain, which is 1, so the two
    /// enums cannot be converted by casting their values.
    /// </summary>
    PasteDeliveryUncertain = 9,
    NoTargetPickerOpen = 10,
    NoTarget = 11,
}

internal enum PasteDeliveryOutcome
{
    /// <summary>
    /// Delivered is zero, so a default PasteDeliveryOutcome reads as delivered.
    /// </summary>
    Delivered = 0,
    DeliveryUncertain = 1,
}

internal enum PasteInsertionVerdict
{
    Inserted = 0,
    NotInserted = 1,
    /// <summary>
    /// Unknown sits apart from the two definite answers, for when insertion could be neither
    /// confirmed nor ruled out.
    /// </summary>
    Unknown = 2,
}

internal enum PasteReadbackSource
{
    WritableValue = 0,
    TextPattern = 1,
}
