using System.IO;
using System.Net.Http;
using EvlaVo.Services.Transcription;
using Serilog;

namespace EvlaVo.Services.AIEnhancement.LocalEngine;

internal sealed record LocalModelEntry(string Id, string DisplayName, LocalModelTier Tier, string FileName, string SourcePath, bool Retired = false);

internal static class LocalModelCatalog
{
    internal static readonly IReadOnlyList<LocalModelEntry> Models =
    [
        new("qwen2.5-1.5b", "Qwen 2.5 1.5B (Light)", LocalModelTier.Light, "qwen2.5-1.5b-instruct-q4_k_m.gguf",
            "Qwen/Qwen2.5-1.5B-Instruct-GGUF/resolve/main/qwen2.5-1.5b-instruct-q4_k_m.gguf"),
        new("qwen2.5-3b", "Qwen 2.5 3B (Balanced)", LocalModelTier.Balanced, "qwen2.5-3b-instruct-q4_k_m.gguf",
            "Qwen/Qwen2.5-3B-Instruct-GGUF/resolve/main/qwen2.5-3b-instruct-q4_k_m.gguf"),
        new("qwen2.5-7b", "Qwen 2.5 7B (Best)", LocalModelTier.Best, "qwen2.5-7b-instruct-q4_k_m.gguf",
            "Qwen/Qwen2.5-7B-Instruct-GGUF/resolve/main/qwen2.5-7b-instruct-q4_k_m.gguf"),
    ];

    internal static LocalModelEntry? Find(string id) => Models.FirstOrDefault(m => m.Id == id);
}

internal static class LocalModelRecommendation
{
    // A retired model stays listed only for those who already have it.
    internal static bool IsListed(LocalModelEntry entry, bool installed) => !entry.Retired || installed;
}

internal static class OnThisPcAvailability
{
    internal static string ServerExePath => Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64", "llama-server.exe");

    internal static bool IsOffered => Environment.Is64BitOperatingSystem && File.Exists(ServerExePath);
}

internal sealed class LocalModelDownloadAttempt(string id)
{
    private readonly CancellationTokenSource cts = new();
    internal Task<LocalModelDownloadOutcome> Completion { get; set; } = null!;
    internal bool IsCancellationRequested => cts.IsCancellationRequested;
    internal CancellationToken Token => cts.Token;
    internal void Cancel() => cts.Cancel();
}

/// <summary>
/// The built-in models on disk: one GGUF file each under models/llm, fetched through the "models"
/// client and written to a .part file first so a stopped download never reads as installed.
/// </summary>
internal sealed class LocalModelStore(IHttpClientFactory http, string directory, Func<bool> isExclusiveMaintenanceActive)
{
    private readonly Dictionary<string, LocalModelDownloadAttempt> _running = [];

    internal event Action<string>? DownloadCancelled;

    internal bool IsDownloading { get { lock (_running) return _running.Count > 0; } }

    internal string PathOf(string id) => Path.Combine(directory, LocalModelCatalog.Find(id)?.FileName ?? id);

    internal bool IsInstalled(string id) => LocalModelCatalog.Find(id) is not null && File.Exists(PathOf(id));

    internal LocalModelDownloadAttempt StartDownload(string id)
    {
        lock (_running)
        {
            if (_running.TryGetValue(id, out var running)) return running;
            var attempt = new LocalModelDownloadAttempt(id);
            if (LocalModelCatalog.Find(id) is not { } entry)
                attempt.Completion = Task.FromResult(LocalModelDownloadOutcome.UnknownModel);
            else if (isExclusiveMaintenanceActive())
                attempt.Completion = Task.FromResult(LocalModelDownloadOutcome.RefusedDuringMaintenance);
            else
            {
                _running[id] = attempt;
                attempt.Completion = Task.Run(() => DownloadAsync(entry, attempt));
            }
            return attempt;
        }
    }

    private async Task<LocalModelDownloadOutcome> DownloadAsync(LocalModelEntry entry, LocalModelDownloadAttempt attempt)
    {
        var target = PathOf(entry.Id);
        var part = target + ".part";
        try
        {
            Directory.CreateDirectory(directory);
            // Shown on the downloads card like a speech model's download, from before the request so a
            // failed or slow connect can be cancelled or downloaded again; the catalog has no size.
            using var row = BackgroundDownloads.Instance.Begin(entry.Id, entry.DisplayName, null, attempt.Cancel, false);
            using var client = http.CreateClient("models");
            using var response = await client.GetAsync(entry.SourcePath, HttpCompletionOption.ResponseHeadersRead, attempt.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            await using (var source = await response.Content.ReadAsStreamAsync(attempt.Token).ConfigureAwait(false))
            await using (var file = File.Create(part))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, attempt.Token).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), attempt.Token).ConfigureAwait(false);
                    done += read;
                    if (total > 0) row.Report(Math.Min(0.999, (double)done / total.Value));
                }
            }
            File.Move(part, target, overwrite: true);
            row.Report(1);
            Log.Information("Built-in model {LocalModelId} installed", entry.Id);
            return LocalModelDownloadOutcome.Installed;
        }
        catch (OperationCanceledException) when (attempt.IsCancellationRequested)
        {
            Log.Information("Built-in model download {LocalModelId} cancelled", entry.Id);
            DownloadCancelled?.Invoke(entry.Id);
            throw;
        }
        finally
        {
            lock (_running) _running.Remove(entry.Id);
            if (File.Exists(part)) File.Delete(part);
        }
    }
}
