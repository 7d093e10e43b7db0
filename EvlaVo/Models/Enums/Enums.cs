/*
 * Declares recording, provider and pill-message enums; some members carry Obsolete marks but keep
 * their places.
 */
using System;

namespace EvlaVo.Models.Enums;

public enum ArmedAffordance
{
    None,
    Redo,
    Retry,
}

public enum MiniRecorderTone
{
    Success,
    Warning,
    Error,
}

/// <summary>
/// Implicit values run from Local = 0 to Soniox = 7, so inserting a member anywhere before the end
/// renumbers every later one.
/// </summary>
public enum ModelProvider
{
    Local,
    Groq,
    Deepgram,
    OpenAI,
    ElevenLabs,
    [Obsolete("Not a transcription provider")]
    Mistral,
    [Obsolete("Not a transcription provider")]
    Gemini,
    [Obsolete("API deprecated")]
    Soniox,
}

public enum PillMessageAction
{
    None,
    OpenLicensePage,
    CopyEnhancedText,
}

public enum RecordingState
{
    Idle,
    Starting,
    Recording,
    Transcribing,
    Enhancing,
    [Obsolete("Unused — state machine never transitions to Busy")]
    Busy,
}
