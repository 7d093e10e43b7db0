/*
 * Writes synthetic nine-second 16 kHz WAV passages, replays each through MicrophoneCheckRecorder
 * via a fake capture device, and checks the verdict kind, the device name and that the last
 * SpeechSecondsChanged value equals the result's speech seconds. A separate test checks that
 * MicrophoneCheckAdvice puts the LenovoVantage step first only for a LENOVO manufacturer.
 */
using EvlaVo.Helpers;
using EvlaVo.Services.Audio;
using NAudio.Wave;
using Xunit;

namespace EvlaVo.Tests.Audio;

public sealed class MicrophoneCheckTests : IDisposable
{
    private const int Rate = 16000;
    private readonly string _dir = Directory.CreateTempSubdirectory("evlavo-mic-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // Speech stand-in: a loud tone in 300 ms bursts; the 100 ms gaps hold room noise or, where a
    // noise filter cuts, digital zeros.
    [Theory]
    [InlineData("silence", "NoSound")]
    [InlineData("short", "NotEnoughSpeech")]
    [InlineData("quiet", "Quiet")]
    [InlineData("cut", "SpeechCut")]
    [InlineData("speech", "NoCutsFound")]
    public async Task Verdict_of_a_recorded_passage(string passage, string expected)
    {
        // Fixed seed 7 keeps the room noise identical on every run.
        var noise = new Random(7);
        // short holds tone for the first 32000 samples (two seconds) then noise of ±0.001; quiet
        // is a 0.01 tone throughout; cut and speech repeat a 6400-sample cycle of 4800 tone
        // samples (300 ms) and 1600 gap samples (100 ms), zeros for cut and noise for speech.
        Func<int, double> sample = passage switch
        {
            "silence" => _ => 0,
            "short" => i => i < Rate * 2 ? Tone(i, 0.3) : noise.NextDouble() * 0.002 - 0.001,
            "quiet" => i => Tone(i, 0.01),
            "cut" => i => i % 6400 < 4800 ? Tone(i, 0.3) : 0,
            _ => i => i % 6400 < 4800 ? Tone(i, 0.3) : noise.NextDouble() * 0.002 - 0.001,
        };
        var wav = Path.Combine(_dir, passage + ".wav");
        using (var writer = new WaveFileWriter(wav, new WaveFormat(Rate, 16, 1)))
            for (int i = 0; i < Rate * 9; i++) writer.WriteSample((float)sample(i));

        // Continuations run asynchronously so the awaiting test does not run inline on the replay
        // thread that raises Completed.
        var done = new TaskCompletionSource<MicrophoneCheckOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        double heard = 0;
        var recorder = new MicrophoneCheckRecorder(() => new WavReplay(wav), () => "Test microphone");
        recorder.SpeechSecondsChanged += s => heard = s;
        recorder.Completed += o => done.TrySetResult(o);
        await recorder.StartAsync();
        var outcome = await done.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(expected, outcome.Result.Kind.ToString());
        Assert.Equal("Test microphone", outcome.DeviceName);
        // Compared to three decimal places.
        Assert.Equal(outcome.Result.SpeechSeconds, heard, 3);
    }

    [Fact]
    public void Lenovo_machines_get_the_vantage_step_first()
    {
        Assert.Equal(MicrophoneCheckStep.LenovoVantage, MicrophoneCheckAdvice.StepsFor(new("Mic", "LENOVO"))[0]);
        Assert.DoesNotContain(MicrophoneCheckStep.LenovoVantage, MicrophoneCheckAdvice.StepsFor(new("Mic", "Dell Inc.")));
    }

    /// <summary>
    /// A 220 Hz sine at the given amplitude.
    /// </summary>
    private static double Tone(int i, double amplitude) => amplitude * Math.Sin(2 * Math.PI * 220 * i / Rate);

    /// <summary>A capture device that plays a WAV file back in 50 ms buffers, then stops.</summary>
    private sealed class WavReplay(string path) : IWaveIn
    {
        private int _stopped;
        public WaveFormat WaveFormat { get; set; } = new(Rate, 16, 1);
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording() => Task.Run(() =>
        {
            using var reader = new WaveFileReader(path);
            // Rate / 10 = 1600 bytes, which is 800 16-bit samples or 50 ms at 16 kHz.
            var buffer = new byte[Rate / 10];
            int read;
            // Stops at end of file or once StopRecording has been called from elsewhere.
            while (Volatile.Read(ref _stopped) == 0 && (read = reader.Read(buffer, 0, buffer.Length)) > 0)
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, read));
            StopRecording();
        });

        public void StopRecording()
        {
            // Exchange makes RecordingStopped fire once, whether the stop comes from the recorder
            // or from the replay reaching the end.
            if (Interlocked.Exchange(ref _stopped, 1) == 0) RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose() { }
    }
}
