using EvlaVo.Helpers;
using EvlaVo.Models;
using Serilog;

namespace EvlaVo.Services.AIEnhancement;

/// <summary>One image batch: the spoken prompt, the kit's image options, the provider and model, Count versions.</summary>
internal sealed record ImageGenJobRequest(string Text, CustomPrompt? Prompt, AIProvider Provider, string Model,
    IReadOnlyList<ReferenceImageSelection>? References, int Count, string? TranscriptionModelName,
    string? TranscriptionLanguage, bool WasPushToTalk, bool IsNewGeneration);

internal sealed record LastCommittedItem(int HistoryId, string ImagePath,
    IReadOnlyList<ReferenceImageSelection>? RearmSelections, string? Aspect, string? SizeTier, string? Quality, string? Thinking);

internal readonly record struct ImageItemPersist(ImageItemPersistOutcome Outcome, LastCommittedItem? Committed);

internal sealed record MarkerPersist(MarkerPersistOutcome Outcome, int? RowId,
    IReadOnlyList<ReferenceImageSelection>? RearmSelections, IReadOnlyList<string>? Claim);

internal sealed record ItemFailureRowPersist(ItemFailureRowOutcome Outcome, int? RowId,
    IReadOnlyList<ReferenceImageSelection> RearmSelections, IReadOnlyList<string> Claim);

/// <summary>
/// Runs at most one image batch in the background. Once shutdown begins no new job starts and no new row
/// commit is admitted, so a quit never waits on more than the item already committing.
/// </summary>
internal sealed class ImageGenerationJobService(IHttpClientFactory httpFactory)
{
    // Large images from a busy provider can take minutes; the default 100 s would cut them off.
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(5);
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task _job = Task.CompletedTask;
    private bool _shuttingDown;

    public bool IsRunning { get { lock (_gate) return !_job.IsCompleted; } }

    /// <summary>
    /// Starts the batch; false when a job is already running or shutdown has begun. onFinished gets the
    /// batch result on a background thread.
    /// </summary>
    public bool TryStart(ImageGenJobRequest request, Uri baseUrl, string? apiKey,
        Func<GeneratedImage, Task<ImageItemPersist>> persistItem, Func<ImageBatchRunner.Result, Task> onFinished)
    {
        lock (_gate)
        {
            if (_shuttingDown || !_job.IsCompleted) return false;
            var cts = _cts = new CancellationTokenSource();
            _job = Task.Run(async () =>
            {
                using var http = httpFactory.CreateClient();
                http.Timeout = RequestTimeout;
                var client = new ImageGenerationClient(http);
                try
                {
                    var result = await ImageBatchRunner.RunAsync(request.Count,
                        ct => client.GenerateAsync(baseUrl, apiKey, request, ct), TryAdmitCommit, persistItem, cts.Token);
                    Log.Information("Image batch ended: {Stop}, {Completed} of {Total}", result.Stop, result.Completed, result.Total);
                    await onFinished(result);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Image job failed outside the batch");
                }
            });
            return true;
        }
    }

    public bool TryAdmitCommit()
    {
        lock (_gate) return !_shuttingDown;
    }

    public void Cancel()
    {
        lock (_gate) _cts?.Cancel();
    }

    /// <summary>Cancels the job and waits for it up to bound; false when it outlived the bound.</summary>
    public async Task<bool> ShutdownAsync(TimeSpan bound)
    {
        Task job;
        lock (_gate)
        {
            _shuttingDown = true;
            job = _job;
            _cts?.Cancel();
        }
        return await Task.WhenAny(job, Task.Delay(bound)) == job;
    }
}

internal static class ImageBatchRunner
{
    internal enum BatchStop { Completed, ProviderFailure, PersistFailure, RowAmbiguous, HistoryDisabled, Cancelled, ShutdownRefused }

    internal sealed record Result(BatchStop Stop, int Completed, int Total, LastCommittedItem? LastCommitted, Exception? Failure);

    /// <summary>
    /// Generates and persists the versions one after another and stops at the first that doesn't commit.
    /// A saved image whose row is off or ambiguous still counts as generated.
    /// </summary>
    public static async Task<Result> RunAsync(int total, Func<CancellationToken, Task<GeneratedImage>> generate,
        Func<bool> admitCommit, Func<GeneratedImage, Task<ImageItemPersist>> persist, CancellationToken ct)
    {
        LastCommittedItem? last = null;
        for (var done = 0; done < total; done++)
        {
            GeneratedImage image;
            try
            {
                ct.ThrowIfCancellationRequested();
                image = await generate(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A cancel from a quit is not the user's: it stays silent like a refused commit.
                return new(admitCommit() ? BatchStop.Cancelled : BatchStop.ShutdownRefused, done, total, last, null);
            }
            catch (Exception ex)
            {
                return new(BatchStop.ProviderFailure, done, total, last, ex);
            }
            if (!admitCommit()) return new(BatchStop.ShutdownRefused, done, total, last, null);
            var item = await persist(image);
            last = item.Committed ?? last;
            BatchStop? stop = item.Outcome switch
            {
                ImageItemPersistOutcome.Committed => null,
                // With history off only one version can be kept; the last one simply completes.
                ImageItemPersistOutcome.HistoryDisabled => done + 1 < total ? BatchStop.HistoryDisabled : null,
                ImageItemPersistOutcome.RowAmbiguous => BatchStop.RowAmbiguous,
                _ => BatchStop.PersistFailure,
            };
            if (stop is { } s)
                return new(s, s == BatchStop.PersistFailure ? done : done + 1, total, last, null);
        }
        return new(BatchStop.Completed, total, total, last, null);
    }
}

internal static class ImageBatchPolicy
{
    public const int MaxCount = 4;

    public static int ClampCount(int count) => Math.Clamp(count, 1, MaxCount);

    public static int SeedCount(int? previousCount) => ClampCount(previousCount ?? 1);

    public static string SuccessStatus(int total) => $"{total} images generated";

    public static string SaveFailedStatus(int completed, int total) =>
        total > 1 ? $"{completed} of {total} generated — couldn't save the next" : "Couldn't save the generated image";

    public static string AmbiguousSaveStatus(int completed, int total) =>
        $"{completed} of {total} saved — History may miss one";

    public static string HistoryOffStatus(int completed, int total) =>
        $"{completed} of {total} generated — versions need History";

    public static string CancelStatus(int completed, int total) =>
        completed == 0 ? "Image generation cancelled" : $"Cancelled — {completed} of {total} generated";
}

internal static class ImageJobFailureLog
{
    // Provider and network failures are expected and logged without the prompt; anything else is a fault.
    public static void Write(ILogger log, Exception ex)
    {
        if (ex is HttpRequestException h)
            log.Warning("Image generation failed: HTTP {Status} {Error}: {Message}", (int?)h.StatusCode, h.HttpRequestError, h.Message);
        else if (ex is TaskCanceledException or TimeoutException)
            log.Warning("Image generation timed out");
        else
            log.Error(ex, "Image generation failed");
    }
}

internal static class GeneratedImageSaver
{
    /// <summary>Writes the image under a time-and-id name through a temp file, so no half-written image is seen.</summary>
    public static async Task<string> SaveAsync(byte[] bytes, ImageBytesKind kind, string imagesDir,
        Func<Guid> newId, Func<DateTime> now)
    {
        var ext = kind switch
        {
            ImageBytesKind.Png => ".png",
            ImageBytesKind.Jpeg => ".jpg",
            ImageBytesKind.WebP => ".webp",
            ImageBytesKind.Gif => ".gif",
            ImageBytesKind.Bmp => ".bmp",
            ImageBytesKind.Avif => ".avif",
            ImageBytesKind.Heif => ".heic",
            ImageBytesKind.Svg => ".svg",
            _ => throw new InvalidDataException("Unrecognised image format"),
        };
        var path = Path.Combine(imagesDir, $"{now():yyyyMMdd-HHmmss}-{newId():N}"[..24] + ext);
        var tmp = path + ".tmp";
        await File.WriteAllBytesAsync(tmp, bytes);
        File.Move(tmp, path);
        return path;
    }
}
