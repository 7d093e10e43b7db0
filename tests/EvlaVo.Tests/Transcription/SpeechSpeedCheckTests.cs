using EvlaVo.Helpers;
using EvlaVo.Services.Maintenance;
using EvlaVo.Services.Transcription;
using Xunit;

namespace EvlaVo.Tests.Transcription;

public class SpeechSpeedCheckTests
{
    private sealed class Engine(List<string> heard) : ITranscriptionService
    {
        public Task<string> TranscribeAsync(string audioFilePath, string language, TranscriptionHints hints, CancellationToken ct)
        {
            heard.Add(audioFilePath);
            return Task.FromResult(File.ReadAllText(GpuSelfTestClip.DefaultWordsPath));
        }
    }

    [Fact]
    public async Task ShippedClipIsTimedAndStoredAndJudged()
    {
        var clip = GpuSelfTestClip.TryLoadBundled(out var reason);
        Assert.True(clip is not null, reason);
        Assert.Equal(GpuSelfTestOutcome.Pass, clip!.Judge(File.ReadAllText(GpuSelfTestClip.DefaultWordsPath)));
        Assert.Equal(GpuSelfTestOutcome.Fail, clip.Judge("ah ah ah"));

        var storePath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "speed.json");
        var gate = new MaintenanceGate([]);
        var heard = new List<string>();
        var check = new SpeechSpeedCheck(new TranscriptionSpeedStore(storePath, "driver-1"), _ => new Engine(heard), _ => true,
            () => null, gate, _ => false, () => clip.Samples);

        Assert.True(await check.RunAsync("ggml-small-q8_0", default) > 0);
        Assert.Contains("ggml-small-q8_0|Unverified|driver-1", File.ReadAllText(storePath));
        Assert.False(File.Exists(Assert.Single(heard)));

        // An update apply owns the engines: the check is refused and nothing is decoded.
        Assert.True(gate.TryBeginUpdateApply(out _));
        await Assert.ThrowsAsync<InvalidOperationException>(() => check.RunAsync("ggml-small-q8_0", default));
        Assert.Single(heard);
    }
}
