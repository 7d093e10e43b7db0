/*
 * Describes the AI version that follows a pasted transcript while the built-in model warms up,
 * with pure rules for tracking it, accepting a copy click and presenting its outcome.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EvlaVo.Models;

namespace EvlaVo.Services.AIEnhancement.LocalEngine;

internal sealed record FirstUseFollowUpRequest(
    string Text,
    CustomPrompt Prompt,
    IReadOnlyList<string> VocabularyTerms,
    string ModelId,
    int? HistoryId,
    Task<FirstUseCheckOutcome> Settled);

internal sealed record FirstUseFollowUpResult(long Generation, FirstUseFollowUpKind Kind);

internal readonly record struct FirstUseFollowUpPresentation(
    bool ClearSourceRedo,
    bool RearmSourceRedo,
    string Message,
    bool OffersCopy);

internal static class FirstUseFollowUpPolicy
{
    internal const string WaitingMessage = "Transcript pasted — AI version follows";
    internal const string ReadyMessage = "AI version ready — click to copy";
    internal const string NotMadeMessage = "No AI version — transcript stays as pasted";
    internal const string CopyCue = "Click to copy the AI version";

    /// <summary>
    /// A follow-up is tracked only while warming up and once the paste has landed; a partial-decode
    /// retry is never tracked.
    /// </summary>
    internal static bool ShouldTrack(bool warmingUp, bool pasteLanded, bool partialDecodeRetry)
        => warmingUp && pasteLanded && !partialDecodeRetry;

    /// <summary>
    /// A copy click shows its result only if the recorder is idle and the epoch has not moved since
    /// the click, so epoch 5 at the click and 6 now shows nothing.
    /// </summary>
    internal static bool ShowsCopyResult(bool recorderIdle, long epochAtClick, long epochNow)
        => recorderIdle && epochAtClick == epochNow;

    /// <summary>
    /// Ready clears a still-armed source redo and offers copy, and any other kind rearms the redo
    /// instead; a redo that is not armed is left as it is either way.
    /// </summary>
    internal static FirstUseFollowUpPresentation Present(
        FirstUseFollowUpKind kind,
        bool sourceRedoStillArmed)
        => kind == FirstUseFollowUpKind.Ready
            ? new(ClearSourceRedo: sourceRedoStillArmed, RearmSourceRedo: false, ReadyMessage, OffersCopy: true)
            : new(ClearSourceRedo: false, RearmSourceRedo: sourceRedoStillArmed, NotMadeMessage, OffersCopy: false);
}
