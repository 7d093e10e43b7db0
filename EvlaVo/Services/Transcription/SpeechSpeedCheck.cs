using System.Diagnostics;
using EvlaVo.Helpers;
using EvlaVo.Models;
using EvlaVo.Services.Maintenance;

namespace EvlaVo.Services.Transcription;

// Times a model decoding the bundled clip and stores how many times faster than real time it ran.
internal sealed class SpeechSpeedCheck(
    TranscriptionSpeedStore store,
    Func<string, ITranscriptionService?> getRequiredService,
    Func<string, bool> sessionAligned,
    Func<LocalComputeSnapshot?> computeSnapshot,
    IMaintenanceGate maintenanceGate,
    Func<LocalRuntimeKind, bool> gpuSelfTestRunning,
    Func<float[]?> loadClip)
{
    private CancellationTokenSource? _running;

    public static SpeechSpeedCheck? Current { get; private set; }

    public static void Configure(SpeechSpeedCheck check) => Current = check;

    public void CancelForUserWork() => Volatile.Read(ref _running)?.Cancel();

    public async Task<double> RunAsync(string modelName, CancellationToken ct)
    {
        var runtime = PredefinedModels.Find(modelName)?.Runtime ?? LocalRuntimeKind.Whisper;
        if (maintenanceGate.IsApplyingUpdate || maintenanceGate.IsErasing) throw new InvalidOperationException("Maintenance is running — try the speed check later");
        if (gpuSelfTestRunning(runtime)) throw new InvalidOperationException("The GPU self-test is still running — try again in a minute");
        // Timing a model other than the one loaded would measure a model load, not the decode.
        if (!sessionAligned(modelName)) throw new InvalidOperationException("Dictate once with this model, then run the speed check");
        var service = getRequiredService(modelName) ?? throw new UnknownTranscriptionModelException(modelName);
        var samples = loadClip() ?? throw new InvalidOperationException("The speed-check clip is missing — reinstall EvlaVo");
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (Interlocked.CompareExchange(ref _running, cts, null) is not null) throw new InvalidOperationException("A speed check is already running");
        try
        {
            var elapsed = await GpuSelfTestClip.WithTempWavAsync(samples, "speed", async wav =>
            {
                var watch = Stopwatch.StartNew();
                await service.TranscribeAsync(wav, "auto", TranscriptionHints.None, cts.Token).ConfigureAwait(false);
                return watch.Elapsed;
            }).ConfigureAwait(false);
            var factor = samples.Length / (double)GpuSelfTestClip.SampleRate / elapsed.TotalSeconds;
            var snapshot = computeSnapshot();
            var compute = snapshot is null ? LocalCompute.Unverified : runtime == LocalRuntimeKind.Parakeet ? snapshot.Parakeet : snapshot.Whisper;
            store.Record(modelName, compute, factor);
            return factor;
        }
        finally
        {
            Volatile.Write(ref _running, null);
        }
    }
}
