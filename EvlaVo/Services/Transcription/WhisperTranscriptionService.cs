using System.Text;
using EvlaVo.Helpers;
using Serilog;
using Whisper.net;

namespace EvlaVo.Services.Transcription;

internal sealed class WhisperTranscriptionService : IProgressReportingTranscriber, IDisposable
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private WhisperFactory? _factory;

    public string? LoadedModelName { get; private set; }

    public async Task LoadAsync(string modelPath, string modelName, CancellationToken ct)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_factory is not null && LoadedModelName == modelName) return;
            _factory?.Dispose();
            (_factory, LoadedModelName) = (null, null);
            _factory = await Task.Run(() => WhisperFactory.FromPath(modelPath, new WhisperFactoryOptions { UseGpu = !WhisperBackendLog.CpuForSession() }), ct)
                .ConfigureAwait(false);
            LoadedModelName = modelName;
            Log.Information("Whisper model {Model} loaded ({Compute})", modelName, WhisperBackendLog.ResolvedCompute());
        }
        finally { _lock.Release(); }
        GpuWarmup.Instance.BeginWhisperSelfTest((samples, c) => DecodeAsync(p => p.ProcessAsync(samples, c), "auto", null, null, c));
    }

    public Task<string> TranscribeAsync(string audioFilePath, string language, TranscriptionHints hints, CancellationToken ct) =>
        TranscribeAsync(audioFilePath, language, hints, false, null, ct);

    // Whisper has no speaker separation, so diarize changes nothing here.
    public async Task<string> TranscribeAsync(string audioFilePath, string language, TranscriptionHints hints, bool diarize, IProgress<double>? progress, CancellationToken ct)
    {
        if (GpuWarmup.Instance.WhisperPinToCarry is not null) throw new GpuSelfTestRefusedException(WhisperBackendLog.ObservedGpuName);
        GpuWarmup.Instance.Cancel(GpuWarmupCancelReason.TranscriptionAcquire);
        await using var audio = File.OpenRead(audioFilePath);
        return await DecodeAsync(p => p.ProcessAsync(audio, ct), language, hints.EffectivePrompt, progress, ct)
            .ConfigureAwait(false);
    }

    private async Task<string> DecodeAsync(Func<WhisperProcessor, IAsyncEnumerable<SegmentData>> run, string language, string? prompt, IProgress<double>? progress, CancellationToken ct)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var builder = (_factory ?? throw new InvalidOperationException("No Whisper model is loaded.")).CreateBuilder()
                .WithLanguage(string.IsNullOrEmpty(language) ? "auto" : language);
            if (!string.IsNullOrWhiteSpace(prompt)) builder = builder.WithPrompt(prompt);
            if (progress is not null) builder = builder.WithProgressHandler(p => progress.Report(p / 100.0));
            await using var processor = builder.Build();
            var text = new StringBuilder();
            await foreach (var segment in run(processor).WithCancellation(ct).ConfigureAwait(false)) text.Append(segment.Text);
            return text.ToString().Trim();
        }
        finally { _lock.Release(); }
    }

    public void Dispose() => _factory?.Dispose();
}
