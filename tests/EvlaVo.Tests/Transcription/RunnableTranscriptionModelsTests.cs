using EvlaVo.Models;
using EvlaVo.Models.Enums;
using EvlaVo.Services.Transcription;
using Xunit;

namespace EvlaVo.Tests.Transcription;

public sealed class RunnableTranscriptionModelsTests : IDisposable
{
    private readonly string _models = Directory.CreateTempSubdirectory("evlavo-runnable-").FullName;

    private TranscriptionModelInfo Downloaded(string name, byte[]? contents)
    {
        var path = Path.Combine(_models, name + ".bin");
        if (contents is not null) File.WriteAllBytes(path, contents);
        return PredefinedModels.Find(name)! with { DownloadedPath = path };
    }

    [Fact]
    public void Missing_and_unhealthy_models_are_left_out_and_only_keyed_cloud_models_join()
    {
        var healthy = Downloaded("ggml-base", [.. "lmgg"u8, 1, 2, 3]);
        var missing = Downloaded("ggml-small-q8_0", null);
        var damaged = Downloaded("ggml-medium-q5_0", "<html>not found</html>"u8.ToArray());
        Func<TranscriptionModelInfo, bool> isHealthy = m => HealthGate.Evaluate(m.DownloadedPath, _models, m.Provider) == HealthState.Healthy;

        Assert.Equal(HealthState.Missing, HealthGate.Evaluate(missing.DownloadedPath, _models, missing.Provider));
        Assert.Equal(HealthState.Damaged, HealthGate.Evaluate(damaged.DownloadedPath, _models, damaged.Provider));

        var runnable = RunnableTranscriptionModels.Resolve([healthy, missing, damaged], p => p == ModelProvider.Groq, isHealthy);
        Assert.Equal(["ggml-base", "whisper-large-v3-turbo"], runnable.Select(m => m.Name));

        // A failed attempt on the damaged model is not offered again, and the picker falls back to the first runnable model.
        var withTarget = RunnableTranscriptionModels.WithRetryTarget(runnable, damaged.Name, isHealthy);
        Assert.Same(runnable, withTarget);
        Assert.Equal("ggml-base", RunnableTranscriptionModels.Preselect(withTarget, damaged.Name));
        Assert.Equal("whisper-large-v3-turbo", RunnableTranscriptionModels.Preselect(withTarget, "WHISPER-large-v3-turbo"));
    }

    public void Dispose() => Directory.Delete(_models, true);
}
