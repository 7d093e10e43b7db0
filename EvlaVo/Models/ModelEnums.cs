/*
 * Declares three public model enums whose values count up from zero; none holds data or behaviour.
 */
namespace EvlaVo.Models;

public enum DefaultEnhancementOutcome
{
    NoKey,
    LinkedExisting,
    Added,
    TitleConflict,
    AmbiguousSeedKey,
    UnknownKey,
}

public enum LocalRuntimeKind
{
    Whisper,
    Parakeet,
}

public enum ReferenceImageOrigin
{
    AppImages,
    UserPicked,
    AppReferences,
}
