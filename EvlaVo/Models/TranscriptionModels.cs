using EvlaVo.Models.Enums;
using EvlaVo.Services.Transcription;

namespace EvlaVo.Models;

public sealed record TranscriptionModelInfo(
    string Name,
    string DisplayName,
    ModelProvider Provider,
    LocalRuntimeKind Runtime = LocalRuntimeKind.Whisper,
    string? DownloadUrl = null,
    long? FileSizeBytes = null,
    ModelLocationKind Location = ModelLocationKind.SingleFile,
    string? Sha256 = null,
    bool EnglishOnly = false)
{
    public string? DownloadedPath { get; init; }
    public bool IsLocal => Provider == ModelProvider.Local;
    // A bundle is a folder named after the model holding the downloaded file under this name.
    public string FileName => Location == ModelLocationKind.Bundle ? "model.gguf" : Name + ".bin";
}

internal static class ParakeetCatalog
{
    public const string Name = "parakeet-tdt-0.6b-v3";

    public static readonly TranscriptionModelInfo GgufDescriptor = new(
        Name, "Parakeet TDT 0.6B v3", ModelProvider.Local, LocalRuntimeKind.Parakeet,
        "https://huggingface.co/evlavo/parakeet-tdt-0.6b-v3-gguf/resolve/main/model.gguf", 660_000_000,
        ModelLocationKind.Bundle, "0c834c36dfc2ceab0d25ade2633b7605b314ef0869dee45aa9716c7919e7b715");

    // Settings written by earlier builds name older Parakeet revisions; they all resolve to the one served now.
    public static string CanonicalName(string name) =>
        name.StartsWith("parakeet", StringComparison.OrdinalIgnoreCase) ? Name : name;
}

internal static class PredefinedModels
{
    private const string Ggml = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/";

    private static TranscriptionModelInfo Whisper(string name, string display, long size, bool english = false) =>
        new(name, display, ModelProvider.Local, LocalRuntimeKind.Whisper, Ggml + name + ".bin", size, EnglishOnly: english);

    public static readonly IReadOnlyList<TranscriptionModelInfo> Models =
    [
        Whisper("ggml-base", "Whisper Base", 147_951_465),
        Whisper("ggml-base.en", "Whisper Base (English)", 147_964_211, true),
        Whisper("ggml-small-q8_0", "Whisper Small", 264_464_607),
        Whisper("ggml-medium-q5_0", "Whisper Medium", 539_212_467),
        Whisper("ggml-large-v3-turbo-q8_0", "Whisper Large v3 Turbo", 874_188_075),
        ParakeetCatalog.GgufDescriptor,
        new("whisper-large-v3-turbo", "Groq Whisper Large v3 Turbo", ModelProvider.Groq),
        new("gpt-4o-transcribe", "OpenAI GPT-4o Transcribe", ModelProvider.OpenAI),
    ];

    public static TranscriptionModelInfo? Find(string name) =>
        Models.FirstOrDefault(m => string.Equals(m.Name, ParakeetCatalog.CanonicalName(name), StringComparison.OrdinalIgnoreCase));
}
