using System.Linq.Expressions;
using EvlaVo.Helpers;
using EvlaVo.Models;
using EvlaVo.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace EvlaVo.Services.Data;

internal sealed class TranscriptionHistoryService(IDbContextFactory<EvlaVoDbContext> dbFactory, ReferencePersistence references)
{
    public async Task<TranscriptionRecord?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        return await db.Transcriptions.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id, ct);
    }

    public async Task<string?> TryGetLatestUsableImagePathAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var paths = await db.Transcriptions.AsNoTracking()
            .Where(r => r.IsImageGeneration && r.ImagePath != null)
            .OrderByDescending(r => r.Timestamp).Select(r => r.ImagePath!).Take(20).ToListAsync(ct);
        // A newer row whose file was deleted or moved outside the images folder is passed over.
        foreach (var p in paths)
            if (ReferenceImagePolicy.IsUsableAppImagePath(p, AppPaths.ImagesDir, out var canonical)) return canonical;
        return null;
    }

    /// <summary>
    /// Removes the rows and the files only they point at, folding the rows into the lifetime totals in the
    /// same transaction so those totals never count a row twice or lose one.
    /// </summary>
    internal async Task<int> DeleteWhereAsync(Expression<Func<TranscriptionRecord, bool>> which, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var rows = await db.Transcriptions.Where(which).ToListAsync(ct);
        if (rows.Count == 0) return 0;
        db.Transcriptions.RemoveRange(rows);
        if (await db.LifetimeMetrics.FirstOrDefaultAsync(ct) is { } m)
        {
            m.RetiredTranscriptions += rows.Count;
            m.RetiredWords += rows.Sum(r => r.WordCount);
            m.RetiredAudioSeconds += rows.Sum(r => r.DurationSeconds);
        }
        await db.SaveChangesAsync(ct);
        // Only the app's own reference copies go with a row: a picture the user picked stays where it is.
        var files = rows.SelectMany(r => new[] { r.AudioFilePath, r.ImagePath }.OfType<string>()
                .Concat(SplitPaths(r.ReferenceImagePaths).Where(references.Owns)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Files are shared between rows (reference copies by content, an image used as another's reference), so
        // one still named by a kept row stays, and so does one an open redo picker holds.
        var stillUsed = await AllFilePathsAsync(ct);
        foreach (var f in files.Where(f => !stillUsed.Contains(f) && !references.IsArmed(f)))
        {
            try { File.Delete(f); }
            catch (Exception ex) { Log.Warning(ex, "History delete: could not remove {File}", f); }
        }
        return rows.Count;
    }

    internal async Task<HashSet<string>> AllFilePathsAsync(CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Only the path columns: the transcripts themselves are not needed to know which files are in use.
        var rows = await db.Transcriptions.AsNoTracking()
            .Select(r => new TranscriptionRecord { AudioFilePath = r.AudioFilePath, ImagePath = r.ImagePath, ReferenceImagePaths = r.ReferenceImagePaths })
            .ToListAsync(ct);
        return rows.SelectMany(FilesOf).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    internal async Task VacuumAsync(CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        await db.Database.ExecuteSqlRawAsync("VACUUM;", ct);
    }

    internal static IEnumerable<string> FilesOf(TranscriptionRecord r) =>
        new[] { r.AudioFilePath, r.ImagePath }.OfType<string>().Concat(SplitPaths(r.ReferenceImagePaths));

    internal static IEnumerable<string> SplitPaths(string? joined) =>
        (joined ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
