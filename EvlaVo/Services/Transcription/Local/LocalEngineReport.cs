/*
 * Pairs each reason the Parakeet engine is unavailable with the message shown to the user; several
 * reasons share one message.
 */
namespace EvlaVo.Services.Transcription.Local;

public sealed record LocalEngineReport(ParakeetUnavailableCause Cause, string Message)
{
    /// <summary>
    /// Any cause not listed here, BuildLever and EngineFailedToStart among them, falls back to the
    /// generic "couldn't start" message.
    /// </summary>
    internal static LocalEngineReport For(ParakeetUnavailableCause cause) => new(cause, cause switch
    {
        ParakeetUnavailableCause.CpuUnsupported => "This processor can't run the Parakeet engine — pick a Whisper model",
        ParakeetUnavailableCause.EngineFileMissing or ParakeetUnavailableCause.EngineFileDamaged or ParakeetUnavailableCause.EngineFileBlocked
            => "The Parakeet engine file is missing or damaged — reinstall EvlaVo",
        ParakeetUnavailableCause.ModelMissing => "The Parakeet model isn't downloaded — pick another on the Models page",
        ParakeetUnavailableCause.StartingUp or ParakeetUnavailableCause.VerificationPending => "The Parakeet engine is still starting — try again shortly",
        _ => "The Parakeet engine couldn't start — pick another model or restart EvlaVo",
    });
}
