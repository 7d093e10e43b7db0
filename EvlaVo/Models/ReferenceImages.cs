using EvlaVo.Services.AIEnhancement;

namespace EvlaVo.Models;

public sealed record ReferenceImageSelection(string Path, ReferenceImageOrigin Origin);

internal static class ReferenceImagePolicy
{
    // The most any supported endpoint takes; seeds restored from an earlier run are admitted up to
    // this so the advisory can ask for removals instead of silently dropping them.
    private const int AbsoluteMax = 16;
    private const long BatchBudgetBytes = 150L * 1024 * 1024;

    public static readonly IReadOnlyList<string> SupportedReferenceExtensions = [".png", ".jpg", ".jpeg", ".webp"];

    public static int? PublishedMaxForDirectProvider(AIProvider provider, string model) =>
        provider != AIProvider.OpenAI ? null
        : model.StartsWith("gpt-image", StringComparison.OrdinalIgnoreCase) ? 16
        : model.Equals("dall-e-2", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

    public static int MaxReferenceCountFor(ImageModelCapabilities capabilities, int? publishedMax) =>
        Math.Min(capabilities.MaxReferences, publishedMax ?? AbsoluteMax);

    public static int AdmissionBound(bool isSeed, int maxReferences) => isSeed ? AbsoluteMax : maxReferences;

    // Every version of a batch uploads the references again, so the batch shares one upload budget.
    public static long MaxBatchTotalBytes(int versions) => BatchBudgetBytes / Math.Max(1, versions);

    public static string? DescribeReferenceOverage(int count, ImageModelCapabilities capabilities) =>
        count <= capabilities.MaxReferences ? null
        : capabilities.MaxReferences == 0 ? "This model doesn't use reference images — remove them or pick another model."
        : $"This model takes up to {capabilities.MaxReferences} reference images — remove {count - capabilities.MaxReferences}.";

    /// <summary>
    /// True when the path is an existing, supported image file directly inside the app folder root;
    /// canonicalPath is the full path that was checked.
    /// </summary>
    public static bool IsUsableAppImagePath(string path, string root, out string canonicalPath)
    {
        canonicalPath = "";
        try
        {
            var full = System.IO.Path.GetFullPath(path);
            var dir = System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            var file = new FileInfo(full);
            // A link could point out of the app folder, so only plain files count.
            if (!string.Equals(file.DirectoryName, dir, StringComparison.OrdinalIgnoreCase) || !file.Exists
                || file.LinkTarget != null
                || !SupportedReferenceExtensions.Contains(file.Extension.ToLowerInvariant())) return false;
            canonicalPath = full;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
