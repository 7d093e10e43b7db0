using EvlaVo.Models;

namespace EvlaVo.Services.AIEnhancement;

/// <summary>
/// Picks a prompt by its spoken trigger: a dictation that starts with one of a prompt's trigger
/// words runs with that prompt, on the text after the trigger.
/// </summary>
internal sealed class PromptDetectionService(AIEnhancementService enhancement)
{
    internal (CustomPrompt Prompt, string Text)? Detect(string transcript)
    {
        var spoken = transcript.TrimStart();
        foreach (var prompt in enhancement.GetPrompts())
        {
            foreach (var word in prompt.TriggerWords.Where(w => w.Length > 0))
            {
                if (spoken.StartsWith(word, StringComparison.OrdinalIgnoreCase)
                    && (spoken.Length == word.Length || !char.IsLetterOrDigit(spoken[word.Length])))
                    return (prompt, spoken[word.Length..].TrimStart(' ', ',', '.', ':', ';', '!', '?'));
            }
        }
        return null;
    }
}
