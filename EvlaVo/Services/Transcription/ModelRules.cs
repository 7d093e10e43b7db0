using EvlaVo.Helpers;
using EvlaVo.Models;
using EvlaVo.Models.Enums;

namespace EvlaVo.Services.Transcription;

internal enum HealthState
{
    Healthy,
    Missing,
    OutsideModels,
    Damaged,
}

internal static class HealthGate
{
    public static HealthState Evaluate(string? path, string modelsDir, ModelProvider provider)
    {
        // Cloud models have no file and always count as healthy.
        if (provider != ModelProvider.Local) return HealthState.Healthy;
        if (path is null || !(File.Exists(path) || Directory.Exists(path))) return HealthState.Missing;
        // A readable file outside the models folder is still refused.
        if (!VerifiedFileAccess.IsVerifiedUnder(path, modelsDir)) return HealthState.OutsideModels;
        // For a folder, only the first .gguf found is checked. A folder with none counts as
        // damaged.
        var file = Directory.Exists(path) ? Directory.EnumerateFiles(path, "*.gguf").FirstOrDefault() : path;
        if (file is null) return HealthState.Damaged;
        try
        {
            // ggml files start with the magic 0x67676d6c written little-endian, gguf files with "GGUF".
            Span<byte> magic = stackalloc byte[4];
            using var fs = File.OpenRead(file);
            // Files shorter than four bytes count as damaged.
            return fs.ReadAtLeast(magic, 4, false) == 4 && (magic.SequenceEqual("lmgg"u8) || magic.SequenceEqual("GGUF"u8))
                ? HealthState.Healthy : HealthState.Damaged;
        }
        catch (IOException) { return HealthState.Damaged; }
        catch (UnauthorizedAccessException) { return HealthState.Damaged; }
    }
}

internal static class RunnableTranscriptionModels
{
    public static IReadOnlyList<TranscriptionModelInfo> Resolve(
        IReadOnlyList<TranscriptionModelInfo> downloaded, Func<ModelProvider, bool> hasKeyFor, Func<TranscriptionModelInfo, bool> isHealthy) =>
        downloaded.Where(m => m.IsLocal && isHealthy(m))
            .Concat(PredefinedModels.Models.Where(m => !m.IsLocal && hasKeyFor(m.Provider) && isHealthy(m)))
            .ToList();

    // The failed attempt's model joins the list when it is healthy, so the picker can show it even
    // when Resolve left it out.
    public static IReadOnlyList<TranscriptionModelInfo> WithRetryTarget(
        IReadOnlyList<TranscriptionModelInfo> runnable, string targetName, Func<TranscriptionModelInfo, bool> isHealthy)
    {
        // Names are compared through the canonical Parakeet name, case-insensitively.
        if (runnable.Any(m => Same(m, targetName))) return runnable;
        var target = PredefinedModels.Find(targetName);
        return target is not null && isHealthy(target) ? [.. runnable, target] : runnable;
    }

    public static string Preselect(IReadOnlyList<TranscriptionModelInfo> runnable, string attemptModel) =>
        (runnable.FirstOrDefault(m => Same(m, attemptModel)) ?? runnable[0]).Name;

    private static bool Same(TranscriptionModelInfo m, string name) =>
        string.Equals(m.Name, ParakeetCatalog.CanonicalName(name), StringComparison.OrdinalIgnoreCase);
}

internal static class RetryAttemptResolution
{
    public static string Model(string? userPick, string? attemptOverride, string saved) =>
        ParakeetCatalog.CanonicalName(Pick(userPick, attemptOverride, saved));

    public static string Language(string? userPick, string? attemptOverride, string saved) => Pick(userPick, attemptOverride, saved);

    /// <summary>
    /// An empty string counts as absent. The user's pick beats the attempt override, which beats
    /// the saved value.
    /// </summary>
    private static string Pick(string? userPick, string? attemptOverride, string saved) =>
        !string.IsNullOrEmpty(userPick) ? userPick : !string.IsNullOrEmpty(attemptOverride) ? attemptOverride : saved;
}

internal static class ModelDisplayName
{
    /// <summary>
    /// Names not in the catalog are shown as they are.
    /// </summary>
    public static string Resolve(string modelName) => PredefinedModels.Find(modelName)?.DisplayName ?? modelName;
}

internal readonly record struct EffectiveTranscriptionLanguage(string Language, bool Diverges, LanguageConstraint Constraint)
{
    public static EffectiveTranscriptionLanguage ForModelName(string modelName, string requested)
    {
        var model = PredefinedModels.Find(modelName);
        // English-only is checked first, so an English-only Parakeet model is forced to "en", not
        // "auto".
        var (language, constraint) = model switch
        {
            { EnglishOnly: true } => ("en", LanguageConstraint.EnglishOnlyModel),
            { Runtime: LocalRuntimeKind.Parakeet, IsLocal: true } => ("auto", LanguageConstraint.EngineAutoDetectsOnly),
            _ => (requested, LanguageConstraint.None),
        };
        // Case-insensitive, so "EN" requested for "en" does not count as diverging.
        return new(language, !string.Equals(language, requested, StringComparison.OrdinalIgnoreCase), constraint);
    }
}
