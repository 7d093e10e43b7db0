/*
 * Runs a GPU self-test for each engine in the background. Each test decodes a known clip, or two
 * seconds of silence when no clip is available, judges the text, and records the outcome with the
 * observed GPU name in the marker. Configure must come first: it stores the plan and starts the
 * Parakeet test at once when a launcher exists and no verdict is recorded, while the Whisper test
 * waits for BeginWhisperSelfTest to supply a decode callback. Both tests share one cancellation
 * source, which Cancel swaps for a fresh one. A Fail verdict stores a Whisper pin or asks Parakeet
 * to move to the CPU.
 */
using System.Security.Cryptography;
using EvlaVo.Helpers;
using Serilog;

namespace EvlaVo.Services.Transcription;

// Runs each engine's GPU self-test once per app version and display driver, and records the verdict
// that pins the engine to the processor from the next start on.
internal sealed class GpuWarmup
{
    public static GpuWarmup Instance { get; } = new();
    public static readonly TimeSpan QuiesceConfirmBudget = TimeSpan.FromSeconds(10);
    /// <summary>
    /// How long the launched Parakeet server has to answer its probe; running out gives a timeout,
    /// which records no verdict.
    /// </summary>
    private static readonly TimeSpan ServerReadyBudget = TimeSpan.FromSeconds(90);

    public readonly record struct ParakeetPlan(
        IParakeetServerLauncher Launcher, ParakeetServerTranscriptionClient Client, string ExePath, string WeightsSha256,
        Func<string?> ModelPath, Action<string> RequestCpu);

    public sealed record Plan(GpuWarmupMarker Marker, bool WhisperVulkanUsable, ParakeetPlan Parakeet, Func<GpuSelfTestClip?> Clip);

    private readonly object _gate = new();
    private Plan? _plan;
    /// <summary>
    /// Both tests share this source, and Cancel replaces it, so a test started after a cancel gets
    /// a live token.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Completed tasks stand for "no test running", so IsSelfTestRunning starts out false for both
    /// engines.
    /// </summary>
    private Task _whisper = Task.CompletedTask;
    private Task _parakeet = Task.CompletedTask;

    // Set when Whisper failed on the GPU this session: its native library can't change until a restart.
    public string? WhisperPinToCarry { get; private set; }

    public void Configure(Plan plan)
    {
        _plan = plan;
        // With no launcher, or with any recorded verdict other than Unknown, the Parakeet test is
        // not run.
        if (plan.Parakeet.Launcher is null || plan.Marker.ReadVerdict(GpuSelfTestEngine.Parakeet).Outcome != GpuSelfTestOutcome.Unknown) return;
        lock (_gate)
        {
            var ct = _cts.Token;
            // The token is read under the lock, so the test holds the same source that Cancel
            // would swap out and cancel.
            _parakeet = Task.Run(() => RunParakeetAsync(plan, ct));
        }
    }

    public bool IsSelfTestRunning(GpuSelfTestEngine engine) => !(engine == GpuSelfTestEngine.Whisper ? _whisper : _parakeet).IsCompleted;

    public void Cancel(GpuWarmupCancelReason reason)
    {
        CancellationTokenSource old;
        lock (_gate)
        {
            // With no test running there is nothing to cancel, and the current source is kept.
            if (_whisper.IsCompleted && _parakeet.IsCompleted) return;
            old = _cts;
            _cts = new();
        }
        Log.Information("GPU self-test cancelled ({Reason})", reason);
        // The old source is cancelled outside the lock, so its registered callbacks never run
        // while the gate is held.
        old.Cancel();
    }

    public Task<bool> WaitForWhisperQuiesceAsync(TimeSpan budget) => WaitForQuiesceAsync(GpuSelfTestEngine.Whisper, budget);

    public async Task<bool> WaitForQuiesceAsync(GpuSelfTestEngine engine, TimeSpan budget)
    {
        var test = engine == GpuSelfTestEngine.Whisper ? _whisper : _parakeet;
        // Returns true when the test ended within the budget; running out of budget does not
        // cancel the test.
        return await Task.WhenAny(test, Task.Delay(budget)).ConfigureAwait(false) == test;
    }

    public void BeginWhisperSelfTest(Func<float[], CancellationToken, Task<string>> decode)
    {
        var plan = _plan;
        // The Whisper test runs only with a stored plan, a usable Vulkan build, Whisper actually
        // resolved to the GPU, and no verdict yet recorded.
        if (plan is null || !plan.WhisperVulkanUsable || WhisperBackendLog.ResolvedCompute() != LocalCompute.Gpu
            || plan.Marker.ReadVerdict(GpuSelfTestEngine.Whisper).Outcome != GpuSelfTestOutcome.Unknown) return;
        lock (_gate)
        {
            // A Whisper test that is already running is not started a second time.
            if (!_whisper.IsCompleted) return;
            var ct = _cts.Token;
            _whisper = Task.Run(() => RunAsync(GpuSelfTestEngine.Whisper, plan, decode, ct));
        }
    }

    private async Task RunParakeetAsync(Plan plan, CancellationToken ct)
    {
        var p = plan.Parakeet;
        // With no model file or no server executable, the test is skipped and nothing is recorded,
        // so the verdict stays Unknown.
        if (p.ModelPath() is not { } model || !File.Exists(p.ExePath)) return;
        // On a hash mismatch the test is skipped without recording a verdict, so only the expected
        // weights are judged.
        await using (var weights = File.OpenRead(model))
            if (!Convert.ToHexString(await SHA256.HashDataAsync(weights, ct).ConfigureAwait(false)).Equals(p.WeightsSha256, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warning("GPU self-test: Parakeet weights at {Path} don't match the expected hash - test skipped", model);
                return;
            }
        // The server is launched for this test alone and disposed when RunParakeetAsync returns;
        // if it fails to launch, no verdict is recorded.
        using var child = p.Launcher.TryLaunch(p.ExePath, model, ParakeetLaunchMode.Default);
        if (child is null) return;
        await RunAsync(GpuSelfTestEngine.Parakeet, plan, async (samples, c) =>
        {
            using var ready = CancellationTokenSource.CreateLinkedTokenSource(c);
            // The 90-second readiness limit is linked to the test's token, so either one stops the
            // probing.
            ready.CancelAfter(ServerReadyBudget);
            try
            {
                while (!await p.Client.ProbeAsync(child.BaseUri, ready.Token).ConfigureAwait(false))
                {
                    // RunAsync treats a server that exits while being probed like any other decode
                    // failure and judges it with null text.
                    if (child.HasExited) throw new InvalidOperationException("parakeet-server exited during the GPU self-test");
                    await Task.Delay(500, ready.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (!c.IsCancellationRequested)
            {
                // A slow first load says nothing about the GPU.
                throw new TimeoutException("parakeet-server was not ready in time");
            }
            // The samples go to the server through a temporary WAV file, decoded with automatic
            // language detection.
            return await GpuSelfTestClip.WithTempWavAsync(samples, "selftest",
                wav => p.Client.TranscribeAsync(child.BaseUri, wav, "auto", c)).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    private async Task RunAsync(GpuSelfTestEngine engine, Plan plan, Func<float[], CancellationToken, Task<string>> decode, CancellationToken ct)
    {
        var clip = plan.Clip();
        string? text;
        // Without a clip, the engine decodes GpuSelfTestClip.SampleRate * 2 zero samples. A
        // cancellation through the shared token ends the test without recording anything.
        try { text = await decode(clip?.Samples ?? new float[GpuSelfTestClip.SampleRate * 2], ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (TimeoutException ex)
        {
            // A timeout records nothing, so the verdict stays Unknown and the test can run again.
            Log.Information("GPU self-test: {Engine} gave no verdict ({Reason})", engine, ex.Message);
            return;
        }
        catch (Exception ex)
        {
            // Any other exception counts as a GPU decode failure and is judged with null text.
            Log.Warning(ex, "GPU self-test: {Engine} failed to decode on the GPU", engine);
            text = null;
        }
        // Without the clip only a crash can be judged; silence decoding cleanly proves nothing.
        var outcome = clip?.Judge(text) ?? (text is null ? GpuSelfTestOutcome.Fail : GpuSelfTestOutcome.Inconclusive);
        // The GPU name is read from the Whisper backend's log for both engines; a null name is
        // logged as "graphics card".
        var gpu = WhisperBackendLog.ObservedGpuName;
        plan.Marker.Record(engine, outcome, gpu);
        Log.Information("GPU self-test: {Engine} {Outcome} on {Gpu}", engine, outcome, gpu ?? "graphics card");
        // Only Fail changes how the engines run, and every other outcome is just recorded.
        if (outcome != GpuSelfTestOutcome.Fail) return;
        // For Whisper, the pin token is only stored for others to read; Parakeet is told right
        // away, through its plan, to run on the CPU.
        if (engine == GpuSelfTestEngine.Whisper) WhisperPinToCarry = GpuWarmupMarker.PinToken(outcome, gpu);
        else plan.Parakeet.RequestCpu("GPU self-test failed");
    }
}
