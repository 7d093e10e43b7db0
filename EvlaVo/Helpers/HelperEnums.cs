/*
 * Declares small result, state and choice enums used across the app, plus one build-time feature
 * switch; the file holds only declarations, so it runs no code and shares no state. Members get
 * implicit values counting up from zero in declaration order, and the first member of each enum is
 * its zero value. That first member is therefore what an unassigned field, an uninitialised array
 * slot or default(T) reads as, which decides how an unset result is seen by code that switches on
 * it.
 */
namespace EvlaVo.Helpers;

internal enum PasteTargetValidity
{
    NotApplicable,
    Valid,
    Gone,
    Recycled,
}

internal static class PcppFeature
{
    /// <summary>
    /// A const, so every reference is fixed to true when the code is built; a branch guarded by it
    /// cannot be turned off at run time.
    /// </summary>
    internal const bool IsEnabled = true;
}

internal enum PostPasteEnterOutcome
{
    NotRequested,
    SkippedForeground,
    Pressed,
}

/// <summary>
/// Five states rather than a bool: only True and False carry a value, and the other three stand
/// beside them, so code cannot read this as a plain flag.
/// </summary>
public enum PreBootSetting
{
    FileAbsent,
    KeyAbsent,
    True,
    False,
    Unreadable,
}

public enum PreRestoreBlock
{
    None,
    NoEditableFocused,
    FocusMovedInTarget,
}

internal enum PreRestorePassKind
{
    None,
    Rescue,
    DeadCaptureLiveShape,
    SameElementShapeTransition,
    LiveEditableSkip,
}

internal enum PreSendIdentityOutcome
{
    Proven,
    Blocked,
    UnreadableGap,
    NoPriorGap,
}

/// <summary>
/// Values run from Blocked = 0 to Dispatched = 5, so Blocked is what an unset value of this type
/// reads as.
/// </summary>
internal enum PreSendSequenceStage
{
    Blocked,
    FallbackBaselineUnusable,
    TargetLost,
    ForegroundLost,
    SendFailed,
    Dispatched,
}

internal enum PriorityRepinAction
{
    Skip,
    Repin,
    ShedBoost,
    Unknown,
}

public enum PromptSource
{
    None,
    Hotkey,
    Trigger,
    AppMode,
    Active,
}

public enum PromptTraceOp
{
    GroqTranscription,
    OpenAITranscription,
    DeepgramTranscription,
    ElevenLabsTranscription,
    LocalWhisperTranscription,
    DetectedLanguage,
    TextEnhancement,
    ImageGeneration,
    ImageGenerationRedo,
    TranscriptionOutput,
    ImagePromptTranscriptionOutput,
    EnhancementOutput,
    FileTranscriptionOutput,
    LanguageResolution,
}

public enum ReasoningChoice
{
    Minimal,
    Thorough,
}

public enum ReasoningWireKind
{
    None,
    OpenAIEffort,
    AnthropicOutputEffort,
    GeminiEffort,
    OpenRouterEffort,
    CompatEffort,
}

public enum RecordingEndDisposition
{
    Delete,
    RetainForRetry,
    RetainForDebug,
    RetainAsLast,
}

public enum RedoChoice
{
    Transcribe,
    Enhance,
}

public enum RedoLastAction
{
    None,
    Retry,
    Redo,
    RetranscribeLast,
    Chooser,
}

public enum RestartHandoffKind
{
    NotARestart,
    PredecessorExited,
    PredecessorAlreadyGone,
    TimedOut,
    Invalid,
}

/// <summary>
/// Success is the zero member, so a field or out value of this type left unassigned reads as
/// Success, not as a failure.
/// </summary>
public enum RestoreFocusResult
{
    Success,
    ElementUnavailable,
    Failed,
    Unavailable,
    BusyPending,
    TimedOutPending,
}

internal enum RowProbeOutcome
{
    Found,
    NotFound,
    QueryFailed,
}

internal enum SelectModelResult
{
    Ignored,
    SelfHealedMissing,
    LoadFailed,
    Selected,
}

internal enum SetupModelAction
{
    None,
    UseNow,
    Track,
}

public enum SetupPath
{
    Express,
    Advanced,
}

/// <summary>
/// Claimable is zero, so default(StandingClaimVerdict) reads as Claimable, not as one of the
/// refusals.
/// </summary>
public enum StandingClaimVerdict
{
    Claimable,
    NotRunning,
    AlreadyClaimed,
    StaleData,
    SilentStream,
}

public enum StandingLifecycleDecision
{
    ExecuteNow,
    LatchUntilDetach,
}

public enum StoreRatingObservation
{
    Counted,
    OnScreen,
    NotOnScreen,
}

/// <summary>
/// Ready is zero and the default, so an unset TextReadiness reads as Ready.
/// </summary>
internal enum TextReadiness
{
    Ready,
    NoKey,
    BadKey,
    NoModel,
    NotChat,
    NotInstalled,
    EngineUnavailable,
}

public enum ThemeMode
{
    Dark,
    Light,
    System,
}

internal enum TogglePalette
{
    Primary,
    Cancel,
}

internal enum VadSegmentationOutcome
{
    Ok,
    Disabled,
    InputTooShort,
    UnsupportedSampleRate,
    ModelMissing,
    ModelCorrupt,
    NativeFailure,
}

public enum VulkanSupport
{
    Available,
    PayloadIncomplete,
    LoaderMissing,
    BackendLoadFailed,
}

public enum WhisperBackendPin
{
    Pinned,
    AlreadyLoaded,
}
