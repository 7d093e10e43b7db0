/*
 * Runs a short microphone test and explains the result. The recorder opens capture and feeds each
 * buffer to a meter that keeps one dBFS level per 20 ms frame. It reports voiced seconds as they
 * grow, and stops itself at 12 s of speech or 45 s in all. The stop event leads to a verdict: no
 * sound, not enough speech, speech cut, quiet, or fine. Cancelling stops the capture without
 * reporting. The BIOS system manufacturer is read to choose which fix steps to show, and the
 * static text classes turn verdicts into headings, bodies and steps.
 */
using System.Buffers.Binary;
using Microsoft.Win32;
using NAudio.Wave;
using Serilog;
using EvlaVo.Helpers;

namespace EvlaVo.Services.Audio;

/// <summary>
/// SpeechLevelDb is the mean level of voiced frames, or negative infinity when none were voiced.
/// </summary>
internal sealed record MicrophoneCheckResult(MicrophoneCheckKind Kind, double SpeechSeconds, int Cuts, double SpeechLevelDb);

internal sealed record MicrophoneIdentity(string? DeviceName, string? SystemManufacturer);

internal sealed record MicrophoneCheckOutcome(MicrophoneCheckResult Result, string? DeviceName, MicrophoneIdentity Identity, bool AccessDenied);

/// <summary>
/// Levels of 20 ms frames of 16-bit PCM (first channel). A cut is speech that drops to digital
/// silence for at most 300 ms and resumes: noise suppression gates do that, a real pause keeps
/// the room noise.
/// </summary>
internal sealed class SpeechLevelMeter
{
    internal const double MinSpeechSeconds = 5;
    /// <summary>
    /// The thresholds are in dBFS per frame. A voiced frame is at least -50, digital silence is
    /// below -80, a recording whose loudest frame is under -60 has no sound, and a voiced mean
    /// under -35 is quiet.
    /// </summary>
    private const double VoicedDb = -50, DeadDb = -80, SilentDb = -60, QuietDb = -35;
    /// <summary>
    /// 15 frames × 20 ms = 300 ms, the longest gap still counted as a cut; three cuts decide the
    /// verdict.
    /// </summary>
    private const int MaxCutFrames = 15, CutsForVerdict = 3;
    private readonly int _frameSamples, _blockAlign;
    private readonly List<double> _frames = new();
    private double _sum;
    private int _n, _voiced;

    internal SpeechLevelMeter(WaveFormat format)
    {
        // 16000 Hz / 50 = 320 samples per 20 ms frame.
        _frameSamples = format.SampleRate / 50;
        // Stepping by BlockAlign reads one 16-bit sample per sample frame, the first channel's.
        _blockAlign = format.BlockAlign;
    }

    internal static SpeechLevelMeter Measure(string wavPath)
    {
        using var reader = new WaveFileReader(wavPath);
        var meter = new SpeechLevelMeter(reader.WaveFormat);
        // Reads one second of audio per pass.
        var buffer = new byte[reader.WaveFormat.AverageBytesPerSecond];
        int read;
        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0) meter.Add(buffer.AsSpan(0, read));
        return meter;
    }

    /// <summary>
    /// Each frame is 20 ms, so 250 voiced frames are 5 s.
    /// </summary>
    internal double SpeechSeconds => _voiced * 0.02;
    internal double Seconds => _frames.Count * 0.02;

    internal void Add(ReadOnlySpan<byte> pcm)
    {
        // The running sum and count carry across calls, so a frame may span two buffers.
        for (int i = 0; i + _blockAlign <= pcm.Length; i += _blockAlign)
        {
            double s = BinaryPrimitives.ReadInt16LittleEndian(pcm[i..]) / 32768.0;
            _sum += s * s;
            if (++_n < _frameSamples) continue;
            // This is the mean square in dB: samples steady at 0.01 of full scale give
            // 10·log10(1e-4) = -40, which counts as voiced. The 1e-12 floor turns an all-zero
            // frame into -120 dB instead of negative infinity.
            double db = 10 * Math.Log10(_sum / _n + 1e-12);
            _frames.Add(db);
            if (db >= VoicedDb) _voiced++;
            _sum = 0;
            _n = 0;
        }
    }

    internal int CountCuts()
    {
        // A cut needs voiced frames, then 1 to 15 frames of digital silence, then voiced frames
        // again. A frame between -80 and -50, such as room noise in a real pause, resets the run.
        // A silent gap longer than 15 frames is not counted, but speech after it can still start a
        // new cut.
        int cuts = 0, dead = 0;
        bool afterSpeech = false;
        foreach (var db in _frames)
        {
            if (db >= VoicedDb)
            {
                if (afterSpeech && dead is > 0 and <= MaxCutFrames) cuts++;
                afterSpeech = true;
                dead = 0;
            }
            else if (db < DeadDb && afterSpeech) dead++;
            else { afterSpeech = false; dead = 0; }
        }
        return cuts;
    }

    internal MicrophoneCheckResult Verdict()
    {
        int cuts = CountCuts();
        double level = _voiced == 0 ? double.NegativeInfinity : _frames.Where(f => f >= VoicedDb).Average();
        // The first matching case wins. For example, 6 s of speech with 2 cuts and a voiced mean
        // of -40 dB gives Quiet.
        var kind = _frames.Count == 0 || _frames.Max() < SilentDb ? MicrophoneCheckKind.NoSound
            : SpeechSeconds < MinSpeechSeconds ? MicrophoneCheckKind.NotEnoughSpeech
            : cuts >= CutsForVerdict ? MicrophoneCheckKind.SpeechCut
            : level < QuietDb ? MicrophoneCheckKind.Quiet
            : MicrophoneCheckKind.NoCutsFound;
        return new(kind, SpeechSeconds, cuts, level);
    }
}

internal sealed class MicrophoneCheckRecorder
{
    /// <summary>
    /// The test ends at 12 s of voiced speech or after 45 s in all, whichever comes first.
    /// </summary>
    internal const double TargetSpeechSeconds = 12;
    private const double MaxSeconds = 45;
    private readonly Func<IWaveIn> _open;
    private readonly Func<string?> _describe;
    private readonly object _gate = new();
    private IWaveIn? _capture;
    private bool _cancelled;

    internal event Action<double>? SpeechSecondsChanged;
    internal event Action<MicrophoneCheckOutcome>? Completed;

    /// <summary>
    /// Binds the test to the selected microphone; naming it blocks on device resolution.
    /// </summary>
    public MicrophoneCheckRecorder(RecordingDeviceSelectionService devices)
        : this(devices.OpenCapture, () => devices.ResolveAsync().GetAwaiter().GetResult().Name) { }

    internal MicrophoneCheckRecorder(Func<IWaveIn> open, Func<string?> describe)
    {
        _open = open;
        _describe = describe;
    }

    /// <summary>
    /// The name lookup runs on a worker thread, and any failure gives null.
    /// </summary>
    internal Task<string?> DescribeMicrophoneAsync() => Task.Run(() =>
    {
        try { return _describe(); }
        catch (Exception ex) { Log.Debug(ex, "Microphone name lookup failed"); return null; }
    });

    internal Task StartAsync() => Task.Run(() =>
    {
        string? name = null;
        lock (_gate)
        {
            // A test already running makes this a no-op; otherwise any earlier cancel is cleared.
            if (_capture != null) return;
            _cancelled = false;
            try
            {
                name = _describe();
                var capture = _open();
                // The meter uses the capture's own format, so its frame size follows the device's
                // actual sample rate.
                var meter = new SpeechLevelMeter(capture.WaveFormat);
                capture.DataAvailable += (_, e) =>
                {
                    meter.Add(e.Buffer.AsSpan(0, e.BytesRecorded));
                    SpeechSecondsChanged?.Invoke(meter.SpeechSeconds);
                    // Stop is queued on another task rather than run inside the data callback.
                    if (meter.SpeechSeconds >= TargetSpeechSeconds || meter.Seconds >= MaxSeconds)
                        Task.Run(Stop);
                };
                capture.RecordingStopped += (_, e) => Finish(capture, meter, name, e.Exception);
                _capture = capture;
                capture.StartRecording();
                return;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Microphone check could not start capture");
                _capture?.Dispose();
                _capture = null;
                // A start failure is reported at once as CaptureFailed with zero figures, flagged
                // when access was denied.
                Completed?.Invoke(new(new(MicrophoneCheckKind.CaptureFailed, 0, 0, 0), name, Identify(name), IsAccessDenied(ex)));
            }
        }
    });

    /// <summary>
    /// Stopping raises RecordingStopped, and Finish then issues the verdict.
    /// </summary>
    internal void Stop()
    {
        lock (_gate) _capture?.StopRecording();
    }

    internal void Cancel()
    {
        lock (_gate)
        {
            // Finish checks this flag, so a cancelled test ends without a Completed event.
            _cancelled = true;
            _capture?.StopRecording();
        }
    }

    private void Finish(IWaveIn capture, SpeechLevelMeter meter, string? name, Exception? error)
    {
        bool cancelled;
        lock (_gate)
        {
            // Only the current capture is finished; a stop event from an older one is ignored.
            if (_capture != capture) return;
            _capture = null;
            cancelled = _cancelled;
        }
        capture.Dispose();
        if (cancelled) return;
        // An error during capture gives CaptureFailed but keeps the speech seconds heard so far.
        var result = error == null ? meter.Verdict() : new(MicrophoneCheckKind.CaptureFailed, meter.SpeechSeconds, 0, 0);
        Log.Information("Microphone check: {Kind} ({Speech:F1}s speech, {Cuts} cuts, {Level:F1} dBFS)",
            result.Kind, result.SpeechSeconds, result.Cuts, result.SpeechLevelDb);
        Completed?.Invoke(new(result, name, Identify(name), error != null && IsAccessDenied(error)));
    }

    // E_ACCESSDENIED comes back when Windows' microphone privacy switch blocks desktop apps.
    private static bool IsAccessDenied(Exception ex)
        => ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005);

    /// <summary>
    /// The manufacturer is read from the BIOS registry key on Windows only; any failure or a
    /// missing value leaves it null.
    /// </summary>
    private static MicrophoneIdentity Identify(string? name)
    {
        string? maker = null;
        try
        {
            if (OperatingSystem.IsWindows())
                maker = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer", null) as string;
        }
        catch (Exception ex) { Log.Debug(ex, "System manufacturer lookup failed"); }
        return new(name, maker);
    }
}

internal static class MicrophoneCheckAdvice
{
    // Lenovo ships its own voice filter in Vantage that cuts speech before Windows sees it.
    internal static IReadOnlyList<MicrophoneCheckStep> StepsFor(MicrophoneIdentity identity)
        => identity.SystemManufacturer?.Contains("lenovo", StringComparison.OrdinalIgnoreCase) == true
            ? [MicrophoneCheckStep.LenovoVantage, MicrophoneCheckStep.NoiseCancellationApp, MicrophoneCheckStep.WindowsEnhancements]
            : [MicrophoneCheckStep.NoiseCancellationApp, MicrophoneCheckStep.WindowsEnhancements];
}

internal static class MicrophoneCheckText
{
    /// <summary>
    /// Progress is capped at the target, so 13.4 s shows as "12.0 of 12 s".
    /// </summary>
    internal static string Listening(double seconds)
        => $"Speech heard: {Math.Min(seconds, MicrophoneCheckRecorder.TargetSpeechSeconds):0.0} of {MicrophoneCheckRecorder.TargetSpeechSeconds:0} s";

    /// <summary>
    /// NotEnoughSpeech and Quiet are shown as notices rather than warnings.
    /// </summary>
    internal static bool IsWarning(MicrophoneCheckKind kind)
        => kind is MicrophoneCheckKind.CaptureFailed or MicrophoneCheckKind.NoSound or MicrophoneCheckKind.SpeechCut;

    /// <summary>
    /// The default branch covers NoCutsFound.
    /// </summary>
    internal static string Heading(MicrophoneCheckResult result) => result.Kind switch
    {
        MicrophoneCheckKind.CaptureFailed => "The microphone could not be opened",
        MicrophoneCheckKind.NoSound => "No sound came from the microphone",
        MicrophoneCheckKind.SpeechCut => $"Parts of your speech were cut out ({result.Cuts} times)",
        MicrophoneCheckKind.NotEnoughSpeech => "Not enough speech was heard",
        MicrophoneCheckKind.Quiet => "Your microphone works, but it is quiet",
        _ => "Your microphone works well",
    };

    /// <summary>
    /// The fine result has no body text.
    /// </summary>
    internal static string? Body(MicrophoneCheckKind kind) => kind switch
    {
        MicrophoneCheckKind.CaptureFailed => "Another app may hold the microphone, or Windows blocks access to it.",
        MicrophoneCheckKind.NoSound => "Check that the right microphone is selected and not muted.",
        MicrophoneCheckKind.SpeechCut => "A noise filter silences parts of your words, so transcriptions lose them. Turn it off:",
        MicrophoneCheckKind.NotEnoughSpeech => "Read the whole passage aloud at a normal pace, then test again.",
        MicrophoneCheckKind.Quiet => "Transcription still works; raising the input volume in Sound settings helps in noisy places.",
        _ => null,
    };

    /// <summary>
    /// The flag rewords the noise-suppression step when it follows the vendor step; the default
    /// branch covers WindowsEnhancements.
    /// </summary>
    internal static string Step(MicrophoneCheckStep step, bool lenovo) => step switch
    {
        MicrophoneCheckStep.LenovoVantage => "In Lenovo Vantage, open Audio and turn off the microphone's noise cancellation or voice filter.",
        MicrophoneCheckStep.NoiseCancellationApp => lenovo
            ? "Also turn off noise suppression in other audio apps, such as headset or graphics-card software."
            : "Turn off noise suppression in audio apps, such as your laptop's audio console, headset or graphics-card software.",
        _ => "In Sound settings, open the microphone's properties and turn off audio enhancements or voice focus.",
    };

    internal static string MicrophoneLine(string name) => $"Microphone: {name}";
}
