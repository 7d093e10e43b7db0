using System.Text.Json;
using EvlaVo.Models;
using EvlaVo.Services.System;

namespace EvlaVo.Services.Prompts;

/// <summary>
/// The user's prompts, kept as JSON in the settings, with none saved the default clean-up prompt; the image
/// prompt always follows them.
/// </summary>
internal static class PromptStore
{
    internal static readonly CustomPrompt DefaultPrompt = new()
    {
        Id = "default",
        Title = "Default",
        PromptText = "You clean up dictated text. Fix punctuation, capitalisation, grammar and obvious recognition errors, "
            + "remove filler words and false starts, and keep the speaker's wording, language and meaning. "
            + "Reply with the cleaned text only, without comments or quotes.",
    };

    // The same prompt the redo picker builds when it has none: the spoken text is the image prompt.
    internal static readonly CustomPrompt ImagePrompt = new() { Id = "image", Title = "Generate Image", IsImageGeneration = true };

    internal static IReadOnlyList<CustomPrompt> Load(SettingsService settings)
    {
        var json = settings.GetString("customPrompts", "");
        var prompts = json.Length > 0 ? JsonSerializer.Deserialize<List<CustomPrompt>>(json) ?? [] : [];
        return [.. prompts.Count > 0 ? prompts : [DefaultPrompt], ImagePrompt];
    }
}
