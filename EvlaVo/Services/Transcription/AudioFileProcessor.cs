using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Serilog;
using EvlaVo.Helpers;
using EvlaVo.Services.Audio;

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

/// <summary>
/// The no-speech gate: a take in which hardly a 20 ms frame reaches speech level (a muted or dead
/// microphone) is not sent to an engine, which would only make text up for it.
/// </summary>
internal sealed class VoiceActivityDetectionService
{
    // Shorter than any word: a click or a bump alone is not speech.
    private const double MinVoicedSeconds = 0.1;

    public NoSpeechVerdict Check(string wavPath)
    {
        try
        {
            return SpeechLevelMeter.Measure(wavPath).SpeechSeconds < MinVoicedSeconds ? NoSpeechVerdict.NoSpeech : NoSpeechVerdict.SpeechDetected;
        }
        catch (Exception ex)
        {
            // An unreadable take is left to the engine, which reports its own failure.
            Log.Warning(ex, "Recording could not be checked for speech: {Path}", wavPath);
            return NoSpeechVerdict.Unavailable;
        }
    }
}
