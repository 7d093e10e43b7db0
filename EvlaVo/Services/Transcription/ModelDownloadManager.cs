/*
 * Finds which predefined local models are on disk, and downloads a model with progress reports, a
 * SHA-256 check and a final move into place. A model counts as installed only when its file
 * exists. A bundle model keeps its file inside a folder named after the model, and a single-file
 * model sits directly in the models folder. A counter raised and lowered around each download
 * backs IsDownloading.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using EvlaVo.Models;
using Serilog;

namespace EvlaVo.Services.Transcription;

internal sealed record ModelLocation(string Path, ModelLocationKind Kind);

internal sealed class ModelDownloadManager(IHttpClientFactory httpFactory, string modelsDir)
{
    /// <summary>
    /// Counts downloads in flight; it changes only through Interlocked, so concurrent downloads
    /// keep it exact.
    /// </summary>
    private int _active;

    public string ModelsDir { get; } = modelsDir;
    public bool IsDownloading => Volatile.Read(ref _active) > 0;

    /// <summary>
    /// For a bundle named X with file F, the install path is ModelsDir/X and the file is
    /// ModelsDir/X/F; for any other model, both are ModelsDir/F.
    /// </summary>
    private string InstallPath(TranscriptionModelInfo m) => Path.Combine(ModelsDir, m.Location == ModelLocationKind.Bundle ? m.Name : m.FileName);

    private string FileOf(TranscriptionModelInfo m) => m.Location == ModelLocationKind.Bundle ? Path.Combine(InstallPath(m), m.FileName) : InstallPath(m);

    public ModelLocation? TryGetInstalledLocation(TranscriptionModelInfo model) =>
        model.IsLocal && File.Exists(FileOf(model)) ? new(InstallPath(model), model.Location) : null;

    /// <summary>
    /// Each installed model comes back as a copy that carries its install path in DownloadedPath.
    /// </summary>
    public IReadOnlyList<TranscriptionModelInfo> GetDownloadedModels() =>
        PredefinedModels.Models.Select(m => TryGetInstalledLocation(m) is { } loc ? m with { DownloadedPath = loc.Path } : null)
            .OfType<TranscriptionModelInfo>().ToList();

    // The file is written beside its final name and moved in only once complete and verified, so a
    // cancelled or failed download never looks installed.
    public async Task DownloadModelAsync(TranscriptionModelInfo model, IProgress<double> progress, CancellationToken ct)
    {
        var target = FileOf(model);
        var part = target + ".part";
        Interlocked.Increment(ref _active);
        try
        {
            using var client = httpFactory.CreateClient("models");
            // There is no overall timeout, so only ct stops a long download.
            client.Timeout = Timeout.InfiniteTimeSpan;
            using var response = await client.GetAsync(model.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // The response header's length is preferred over the catalogue size; when neither is
            // positive, no progress is reported until the final 1.
            var total = response.Content.Headers.ContentLength ?? model.FileSizeBytes;
            // This creates the bundle folder, or ModelsDir itself for a single-file model.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var src = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = File.Create(part))
            {
                var buffer = new byte[81920];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, n);
                    done += n;
                    // Progress is capped at 0.999 until the hash is checked and the file moved, so
                    // 300 MB received of 300 MB still reports 0.999, and a body longer than its
                    // stated size never reports more.
                    if (total > 0) progress.Report(Math.Min(0.999, (double)done / total.Value));
                }
            }
            // A model without a stored hash skips the check.
            if (model.Sha256 is { } expected && !Convert.ToHexString(hash.GetHashAndReset()).Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"The downloaded {model.DisplayName} file is corrupt. Try downloading it again.");
            // Any file already at the target is overwritten.
            File.Move(part, target, true);
            Log.Information("Model {Model} downloaded to {Path}", model.Name, target);
            progress.Report(1);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException || (ex is IOException && ex is not HttpIOException && ex.InnerException is not SocketException))
        {
            // Local write and permission errors become ModelLocalIOException, while network IO
            // errors (an HttpIOException or a socket inner exception) and HTTP status errors pass
            // through unchanged.
            throw new ModelLocalIOException($"Couldn't write {model.DisplayName} to {ModelsDir}: {ex.Message}", ex);
        }
        finally
        {
            // The partial file is removed in every case; after a successful move it no longer
            // exists, and an IOException from the delete is ignored.
            try { File.Delete(part); } catch (IOException) { }
            Interlocked.Decrement(ref _active);
        }
    }
}
