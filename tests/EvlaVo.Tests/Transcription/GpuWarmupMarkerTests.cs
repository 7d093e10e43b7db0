using EvlaVo.Helpers;
using Xunit;

namespace EvlaVo.Tests.Transcription;

public sealed class GpuWarmupMarkerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("evlavo-marker-").FullName;
    private string MarkerPath => Path.Combine(_dir, "gpu-selftest.json");

    [Fact]
    public void Failed_self_test_pins_cpu_until_the_driver_changes()
    {
        var marker = new GpuWarmupMarker(MarkerPath, "1.0", "GPU=31.0.1");
        Assert.False(marker.TryAdoptDriverChange());
        marker.Record(GpuSelfTestEngine.Whisper, GpuSelfTestOutcome.Fail, "Test GPU");

        var verdict = new GpuWarmupMarker(MarkerPath, "1.0", "GPU=31.0.1").ReadVerdict(GpuSelfTestEngine.Whisper);
        Assert.True(verdict.PinsCpu);
        Assert.Equal("Test GPU", verdict.GpuName);
        Assert.False(new GpuWarmupMarker(MarkerPath, "1.0", "GPU=31.0.1").ReadVerdict(GpuSelfTestEngine.Parakeet).PinsCpu);
        Assert.False(new GpuWarmupMarker(MarkerPath, "1.1", "GPU=31.0.1").ReadVerdict(GpuSelfTestEngine.Whisper).PinsCpu);

        var updated = new GpuWarmupMarker(MarkerPath, "1.0", "GPU=32.0.7");
        Assert.True(updated.TryAdoptDriverChange());
        Assert.False(updated.ReadVerdict(GpuSelfTestEngine.Whisper).PinsCpu);
        Assert.False(updated.TryAdoptDriverChange());
        Assert.False(new GpuWarmupMarker(MarkerPath, "1.0", "GPU=31.0.1").ReadVerdict(GpuSelfTestEngine.Whisper).PinsCpu);
    }

    [Fact]
    public void Carried_whisper_pin_becomes_the_marker_record()
    {
        var marker = new GpuWarmupMarker(MarkerPath, "1.0", "GPU=31.0.1");
        marker.AdoptCarriedWhisperPin(GpuWarmupMarker.PinToken(GpuSelfTestOutcome.Fail, "Test GPU"));
        Assert.Equal(new GpuWarmupMarker.Verdict(GpuSelfTestOutcome.Fail, "Test GPU"), marker.ReadVerdict(GpuSelfTestEngine.Whisper));
    }

    public void Dispose() => Directory.Delete(_dir, true);
}
