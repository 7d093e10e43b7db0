namespace EvlaVo.Services.AIEnhancement;

/// <summary>What an image model accepts; Source tells where the description came from.</summary>
public sealed record ImageModelCapabilities(string Source, IReadOnlyList<string> Aspects,
    IReadOnlyList<string> SizeTiers, IReadOnlyList<string> Qualities, IReadOnlyList<string> ThinkingLevels,
    int MaxReferences)
{
    // The built-in table of the OpenAI-style images API; an unknown model gets the plain square image.
    public static ImageModelCapabilities For(AIProvider provider, string model) =>
        provider != AIProvider.OpenAI ? new("default", ["1:1"], [], [], [], 0)
        : model.StartsWith("gpt-image", StringComparison.OrdinalIgnoreCase)
            ? new("built-in", ["1:1", "3:2", "2:3"], [], ["auto", "low", "medium", "high"], [], 16)
        : model.Equals("dall-e-3", StringComparison.OrdinalIgnoreCase)
            ? new("built-in", ["1:1", "7:4", "4:7"], [], ["standard", "hd"], [], 0)
        : model.Equals("dall-e-2", StringComparison.OrdinalIgnoreCase)
            ? new("built-in", ["1:1"], ["small", "medium", "large"], [], [], 1)
        : new("default", ["1:1"], [], [], [], 0);
}

internal static class ImageOptions
{
    public static string? DefaultModelFor(AIProvider provider) => provider == AIProvider.OpenAI ? "gpt-image-1" : null;

    public static string? ClampQuality(string? requested, IReadOnlyList<string> qualities) => Clamp(requested, qualities);

    public static string? ClampThinking(string? requested, IReadOnlyList<string> levels) => Clamp(requested, levels);

    // A request the model doesn't offer falls back to the model's first (default) choice.
    private static string? Clamp(string? requested, IReadOnlyList<string> offered) =>
        requested != null && offered.Contains(requested) ? requested : offered.FirstOrDefault();

    // Pixel size sent to the images API for an aspect or a size tier.
    internal static string? SizeFor(string? aspect, string? tier) => tier switch
    {
        "small" => "256x256",
        "medium" => "512x512",
        "large" => "1024x1024",
        _ => aspect switch
        {
            "1:1" => "1024x1024",
            "3:2" => "1536x1024",
            "2:3" => "1024x1536",
            "7:4" => "1792x1024",
            "4:7" => "1024x1792",
            _ => null,
        },
    };
}

internal static class ImageOptionGating
{
    internal sealed record Gate(bool ShowAspect, IReadOnlyList<string> Aspects, IReadOnlyList<string> Tiers,
        bool ShowQuality, IReadOnlyList<string> Qualities, bool ShowThinking, IReadOnlyList<string> ThinkingLevels);

    public static string ResolveGatingModel(string? selectedModel, string? previousModel, string effectiveModel) =>
        !string.IsNullOrWhiteSpace(selectedModel) ? selectedModel
        : !string.IsNullOrWhiteSpace(previousModel) ? previousModel : effectiveModel;

    public static Gate Decide(AIProvider provider, string model, ImageModelCapabilities? capabilities)
    {
        var c = capabilities ?? ImageModelCapabilities.For(provider, model);
        // A single choice is no choice, so its control stays hidden.
        return new(c.Aspects.Count > 1, c.Aspects, c.SizeTiers, c.Qualities.Count > 1, c.Qualities,
            c.ThinkingLevels.Count > 0, c.ThinkingLevels);
    }

    public static string DescribeSource(ImageModelCapabilities? capabilities) => capabilities?.Source ?? "none";
}
