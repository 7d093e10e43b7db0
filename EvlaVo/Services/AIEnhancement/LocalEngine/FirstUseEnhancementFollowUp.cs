using Serilog;

namespace EvlaVo.Services.AIEnhancement.LocalEngine;

/// <summary>
/// The AI version of a dictation that was pasted raw while the built-in model warmed up: made once
/// the first-use check settles, then offered for copying. A newer follow-up supersedes an older one.
/// </summary>
internal sealed class FirstUseEnhancementFollowUp(AIEnhancementService enhancement)
{
    private long _generation;
    private string? _aiText;

    internal event Action<FirstUseFollowUpResult>? Settled;

    internal long Generation => Interlocked.Read(ref _generation);

    internal long Track(FirstUseFollowUpRequest request)
    {
        var generation = Interlocked.Increment(ref _generation);
        _aiText = null;
        _ = RunAsync(request, generation);
        return generation;
    }

    private async Task RunAsync(FirstUseFollowUpRequest request, long generation)
    {
        string? text = null;
        try
        {
            if (await request.Settled.ConfigureAwait(false) == FirstUseCheckOutcome.Ready)
                text = await enhancement.EnhanceAsync(request.Text, request.Prompt, AIProvider.OnThisPc, request.ModelId,
                    request.VocabularyTerms).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning("First-use AI version not made ({ErrorType})", ex.GetType().Name);
        }
        if (generation != Generation) return;
        _aiText = text;
        Settled?.Invoke(new(generation, text is null ? FirstUseFollowUpKind.NotMade : FirstUseFollowUpKind.Ready));
    }

    internal FirstUseCopyResult TryCopy(long generation, Func<string, bool> setClipboard) =>
        generation != Generation || _aiText is not { } text ? FirstUseCopyResult.NotReady
        : setClipboard(text) ? FirstUseCopyResult.Copied : FirstUseCopyResult.ClipboardFailed;
}
