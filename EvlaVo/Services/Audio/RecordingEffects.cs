/*
 * Prepares a finished 16-bit PCM WAV for transcription and plays short feedback tones around
 * recording. RecordingAudioPreparation reads every sample and classifies the take by length and
 * peak. When the take is quiet enough, it rewrites the same file in place with one uniform gain
 * and reports the outcome as a PreparedRecording. SoundFeedbackService plays sine tones unless the
 * soundFeedbackEnabled setting is off. SpeechCutTracker keeps a sliding window of recent
 * recordings and answers true once per instance when enough of them were cut.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Serilog;
using EvlaVo.Helpers;
using EvlaVo.Services.System;

namespace EvlaVo.Services.Audio;

/// <summary>
/// GainDb is the applied gain in decibels, and 0 on every path that leaves the file untouched.
/// </summary>
internal sealed record PreparedRecording(DigitalSilenceOutcome Silence, GainReason Gain, double GainDb);

/// <summary>
/// Before transcription: tells a recording of digital silence (a muted or blocked microphone)
/// from a quiet one, and raises a quiet one towards -20 dBFS RMS without clipping its peaks.
/// </summary>
internal sealed class RecordingAudioPreparation
{
    private const double TargetRmsDb = -20, PeakCeiling = 0.89, MaxGain = 10, MinJudgeSeconds = 0.3;

    internal PreparedRecording Prepare(string wavPath)
    {
        short[] samples;
        WaveFormat format;
        try
        {
            using (var reader = new WaveFileReader(wavPath))
            {
                format = reader.WaveFormat;
                if (format.Encoding != WaveFormatEncoding.Pcm || format.BitsPerSample != 16)
                    return new(DigitalSilenceOutcome.NotSilent, GainReason.Unmeasurable, 0);
                var bytes = new byte[reader.Length];
                reader.ReadExactly(bytes);
                samples = new short[bytes.Length / 2];
                Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Recording could not be measured: {Path}", wavPath);
            return new(DigitalSilenceOutcome.NotSilent, GainReason.Unmeasurable, 0);
        }

        // The count covers every channel's samples, so at 16 kHz mono a take under 4,800 samples
        // (0.3 s) is too short to call silent or to measure.
        if (samples.Length < format.SampleRate * format.Channels * MinJudgeSeconds)
            return new(DigitalSilenceOutcome.TooShortToJudge, GainReason.Unmeasurable, 0);
        // Widening to int before Math.Abs avoids the overflow Math.Abs throws for short.MinValue;
        // dividing by 32768 gives a 0..1 full-scale peak.
        double peak = samples.Max(s => Math.Abs((int)s)) / 32768.0;
        if (peak == 0)
            return new(DigitalSilenceOutcome.Established, GainReason.SkippedDigitalSilence, 0);
        double rms = Math.Sqrt(samples.Average(s => (double)s * s)) / 32768.0;
        // Worked example: an RMS at -30 dBFS wants 10^((-20 + 30) / 20), about 3.16 times.
        double wanted = Math.Pow(10, (TargetRmsDb - 20 * Math.Log10(rms)) / 20);
        if (wanted <= 1)
            return new(DigitalSilenceOutcome.NotSilent, GainReason.SkippedAlreadyLoud, 0);
        // The gain is the smallest of the wanted gain, the ceiling that lifts the peak only to
        // 0.89, and 10 times. With a peak of 0.5 the ceiling is 1.78 (about 5 dB), which is below
        // 3.16, so the result is HeadroomLimited.
        double gain = Math.Min(Math.Min(wanted, PeakCeiling / peak), MaxGain);
        // Gains under 1.05 times (about 0.4 dB) do not justify rewriting the file.
        if (gain < 1.05)
            return new(DigitalSilenceOutcome.NotSilent, GainReason.SkippedHeadroom, 0);

        using (var writer = new WaveFileWriter(wavPath, format))
            writer.WriteSamples(samples.Select(s => (short)Math.Round(s * gain)).ToArray(), 0, samples.Length);
        var reason = gain < wanted ? GainReason.HeadroomLimited : GainReason.Applied;
        Log.Information("Recording gain {Reason}: {Gain:F1} dB", reason, 20 * Math.Log10(gain));
        return new(DigitalSilenceOutcome.NotSilent, reason, 20 * Math.Log10(gain));
    }
}

internal sealed class SoundFeedbackService(SettingsService settings)
{
    public void PlayStart() => Play(880, 90);
    public void PlayStop() => Play(660, 90);
    public void PlayError() => Play(220, 250);

    private void Play(double frequency, int milliseconds)
    {
        // Feedback stays on unless the setting is stored as false.
        if (!settings.GetBool("soundFeedbackEnabled", true)) return;
        try
        {
            var tone = new SignalGenerator(44100, 1) { Frequency = frequency, Gain = 0.15, Type = SignalGeneratorType.Sin }
                .Take(TimeSpan.FromMilliseconds(milliseconds));
            var output = new WaveOutEvent();
            // Take bounds the tone, so playback stops by itself and this handler releases the
            // device; Play returns without waiting.
            output.PlaybackStopped += (_, _) => output.Dispose();
            output.Init(tone);
            output.Play();
        }
        catch (Exception ex) { Log.Debug(ex, "Feedback sound failed"); }
    }
}

// The container provides it; it mutes nothing, as no setting asks it to.
internal sealed class SystemAudioMuteService;

// Most of the recent recordings cut: the microphone check is suggested, once a session.
internal sealed class SpeechCutTracker
{
    private const int Window = 5, CutRecordingsToSuggest = 3, CutsPerRecording = 3;
    private readonly Queue<bool> _recent = new();
    private bool _suggested;

    public bool ObserveAndShouldSuggestCheck(string wavPath)
    {
        var meter = SpeechLevelMeter.Measure(wavPath);
        lock (_recent)
        {
            // Each recording adds one flag, true when it had at least three cuts, and the queue
            // keeps only the last five flags.
            _recent.Enqueue(meter.CountCuts() >= CutsPerRecording);
            if (_recent.Count > Window) _recent.Dequeue();
            if (_suggested || _recent.Count(cut => cut) < CutRecordingsToSuggest) return false;
            // This latches the flag, so the suggestion is made at most once per tracker instance.
            return _suggested = true;
        }
    }
}
