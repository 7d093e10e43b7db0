namespace EvlaVo.Models.Entities;

internal sealed class TranscriptionRecord
{
    public int Id { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string Text { get; set; } = "";
    public string? EnhancedText { get; set; }
    public double DurationSeconds { get; set; }
    public string? AudioFilePath { get; set; }
    public string? ImagePath { get; set; }
    public string? ReferenceImagePaths { get; set; }
    public string? TranscriptionModel { get; set; }
    public string? Language { get; set; }
    public string? AIProvider { get; set; }
    public string? AIModel { get; set; }
    public string? PromptName { get; set; }
    public string? AppName { get; set; }
    public bool IsImageGeneration { get; set; }
    public bool WasPushToTalk { get; set; }
    public string? ImageAspect { get; set; }
    public string? ImageSizeTier { get; set; }
    public string? ImageQuality { get; set; }
    public string? ImageThinking { get; set; }

    public int WordCount => CountWords(EnhancedText ?? Text);

    internal static int CountWords(string? s) =>
        string.IsNullOrWhiteSpace(s) ? 0 : s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
}

internal sealed class WordReplacement
{
    public int Id { get; set; }
    public string Original { get; set; } = "";
    public string Replacement { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

internal sealed class VocabularyWord
{
    public int Id { get; set; }
    public string Word { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// One row only: totals of rows removed from history, so lifetime figures survive deletes and retention.
/// </summary>
internal sealed class LifetimeMetrics
{
    public int Id { get; set; }
    public long RetiredTranscriptions { get; set; }
    public long RetiredWords { get; set; }
    public double RetiredAudioSeconds { get; set; }
    public DateTime FirstUseUtc { get; set; } = DateTime.UtcNow;
}
