namespace EvlaVo.Models;

/// <summary>
/// A user prompt: the instructions the AI step runs with, how it is triggered (hotkey or spoken
/// trigger words), and for image prompts the image settings.
/// </summary>
public sealed class CustomPrompt
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string PromptText { get; set; } = "";
    public string? Hotkey { get; set; }
    public List<string> TriggerWords { get; set; } = [];
    public bool IsImageGeneration { get; set; }
    public string? ImageAspect { get; set; }
    public string? ImageSizeTier { get; set; }
    public string? ImageQuality { get; set; }
    public string? ImageThinking { get; set; }
    public string? ProviderOverride { get; set; }
    public string? ModelOverride { get; set; }

    public CustomPrompt Clone()
    {
        var copy = (CustomPrompt)MemberwiseClone();
        copy.TriggerWords = [.. TriggerWords];
        return copy;
    }
}
