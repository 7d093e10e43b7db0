using EvlaVo.Helpers;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Whisper.net;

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

internal sealed class VoiceActivityDetectionService : IDisposable
{
    private WhisperVadFactory? _factory;

    public static string ModelPath => Path.Combine(AppPaths.ModelsDir, "ggml-silero-v5.1.2.bin");

    // Speech spans of 16 kHz mono samples; any outcome but Ok means the caller keeps the whole recording.
    public (VadSegmentationOutcome Outcome, IReadOnlyList<(TimeSpan Start, TimeSpan End)> Segments) Segment(float[] samples, int sampleRate)
    {
        if (!VadFeature.IsEnabled) return (VadSegmentationOutcome.Disabled, []);
        if (sampleRate != 16000) return (VadSegmentationOutcome.UnsupportedSampleRate, []);
        if (samples.Length < sampleRate / 2) return (VadSegmentationOutcome.InputTooShort, []);
        if (!File.Exists(ModelPath)) return (VadSegmentationOutcome.ModelMissing, []);
        try
        {
            _factory ??= WhisperVadFactory.FromPath(ModelPath);
            using var vad = _factory.CreateBuilder().Build();
            return (VadSegmentationOutcome.Ok, vad.DetectSpeech(samples).Select(s => (s.Start, s.End)).ToList());
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Serilog.Log.Warning(ex, "Voice activity detection failed");
            return (VadSegmentationOutcome.NativeFailure, []);
        }
    }

    public void Dispose() => _factory?.Dispose();
}
