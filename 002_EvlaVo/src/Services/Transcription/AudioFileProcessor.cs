using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EvlaVo.Services.Transcription;

// Local engines decode 16 kHz mono WAV only; any file Media Foundation reads is converted to that.
internal sealed class AudioFileProcessor
{
    public Task<string> ConvertToWavAsync(string inputPath, CancellationToken ct) => Task.Run(() =>
    {
        var output = Path.Combine(Path.GetTempPath(), $"evlavo-file-{Guid.NewGuid():N}.wav");
        using var reader = new MediaFoundationReader(inputPath);
        ISampleProvider samples = reader.ToSampleProvider();
        if (samples.WaveFormat.Channels > 1) samples = new StereoToMonoSampleProvider(samples.WaveFormat.Channels == 2 ? samples : new MultiplexingSampleProvider([samples], 2));
        if (samples.WaveFormat.SampleRate != 16000) samples = new WdlResamplingSampleProvider(samples, 16000);
        WaveFileWriter.CreateWaveFile16(output, samples);
        return output;
    }, ct);
}

internal sealed class VoiceActivityDetectionService;
