/*
 * Copies an attempt's reference images into the references folder when a failed attempt is saved
 * to history, and removes copies nothing claims. PersistFailedAttemptWithRowAsync stores each
 * image through StoreCopyAsync, then calls writeRow with the copy paths. If no row id comes back,
 * fresh copies are deleted unless the armed set or a row still names them. _gate guards the armed
 * paths, the in-flight count and the pause flag, which QuiesceAsync sets and ResumeCleanup clears.
 * ReferenceDedupKey supplies the hashing key, creating and saving it on first use.
 */
using EvlaVo.Helpers;
using System.Security.Cryptography;
using EvlaVo.Models;
using EvlaVo.Services.System;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace EvlaVo.Services.Data;

/// <summary>
/// RearmSelections are the selections to offer again; FreshCopyClaim lists the copies this call
/// created.
/// </summary>
internal sealed record FailedAttemptPersist(int? HistoryId, IReadOnlyList<ReferenceImageSelection> RearmSelections,
    IReadOnlyList<string> FreshCopyClaim);

/// <summary>
/// Keeps durable copies of an attempt's reference images under the references folder, named by a keyed hash
/// of their bytes so identical pictures share one copy without the name revealing the content.
/// </summary>
internal sealed class ReferencePersistence(IDbContextFactory<EvlaVoDbContext> dbFactory, string referencesDir, Func<string> getDedupKey)
{
    private readonly object _gate = new();
    private int _inFlight;
    private bool _paused;
    /// <summary>
    /// Paths an open redo picker holds; SetArmedLiveReferences replaces the whole set, and a null
    /// list empties it.
    /// </summary>
    private HashSet<string> _armed = new(StringComparer.OrdinalIgnoreCase);

    internal bool Owns(string path) => VerifiedFileAccess.IsVerifiedUnder(path, referencesDir);

    public void SetArmedLiveReferences(IEnumerable<string>? paths)
    {
        lock (_gate) _armed = new(paths ?? [], StringComparer.OrdinalIgnoreCase);
    }

    internal bool IsArmed(string path)
    {
        lock (_gate) return _armed.Contains(path);
    }

    public async Task<FailedAttemptPersist> PersistFailedAttemptWithRowAsync(IReadOnlyList<ReferenceImageSelection> references,
        bool historyEnabled, Func<string?, Task<int?>> writeRow, CancellationToken ct)
    {
        // With history off, nothing is copied and the user's own selections come back to be
        // offered again.
        if (!historyEnabled) return new(null, references, []);
        lock (_gate)
        {
            // While erasure holds the store quiet nothing may land after its delete pass: neither a copy nor the row.
            if (_paused) return new(null, references, []);
            // Counting in-flight persists lets QuiesceAsync wait until every running one has left.
            _inFlight++;
        }
        var stored = new List<ReferenceImageSelection>();
        var fresh = new List<string>();
        try
        {
            foreach (var r in references)
            {
                try
                {
                    var (path, isNew) = await StoreCopyAsync(r.Path, ct);
                    stored.Add(new ReferenceImageSelection(path, ReferenceImageOrigin.AppReferences));
                    if (isNew) fresh.Add(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Log.Warning(ex, "Reference copy failed for {Path}; the row keeps the others", r.Path);
                }
            }
            // Copy paths are joined by newlines; when no copy succeeded, the row gets null.
            var id = await writeRow(stored.Count == 0 ? null : string.Join('\n', stored.Select(s => s.Path)));
            if (id is null)
            {
                // No id means no row names the fresh copies, so they are removed and the original
                // selections are returned.
                await DeleteUnclaimedAsync(fresh);
                return new(null, references, []);
            }
            return new(id, stored, fresh);
        }
        finally
        {
            lock (_gate) _inFlight--;
        }
    }

    private async Task<(string Path, bool IsNew)> StoreCopyAsync(string source, CancellationToken ct)
    {
        var bytes = await File.ReadAllBytesAsync(source, ct);
        // HMAC-SHA256 over the bytes, keyed by the dedup key, gives the first 32 hex digits (128
        // bits) in lower case plus the lower-cased extension. The same bytes with another
        // extension therefore get a separate copy.
        var name = Convert.ToHexString(HMACSHA256.HashData(global::System.Text.Encoding.UTF8.GetBytes(getDedupKey()), bytes))[..32]
            .ToLowerInvariant() + Path.GetExtension(source).ToLowerInvariant();
        Directory.CreateDirectory(referencesDir);
        var dest = Path.Combine(referencesDir, name);
        // An existing copy is reused and not reported as fresh, so a failed row never deletes a
        // copy it did not create.
        if (File.Exists(dest)) return (dest, false);
        // Writing to a .tmp file and then moving it means the final name never points at a
        // half-written file.
        var tmp = dest + ".tmp";
        await File.WriteAllBytesAsync(tmp, bytes, ct);
        File.Move(tmp, dest, true);
        return (dest, true);
    }

    // Another attempt may have committed a row naming the same shared copy meanwhile, so the rows are asked too.
    private async Task DeleteUnclaimedAsync(IEnumerable<string> paths)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        foreach (var p in paths)
        {
            // Copies an open redo picker holds are kept even when no row names them.
            if (IsArmed(p)) continue;
            try
            {
                // The check is a substring test on the joined paths column, so any row mentioning
                // the path keeps the file.
                if (!await db.Transcriptions.AnyAsync(r => r.ReferenceImagePaths != null && r.ReferenceImagePaths.Contains(p)))
                    File.Delete(p);
            }
            catch (Exception ex) { Log.Warning(ex, "Orphan reference copy not removed: {Path}", p); }
        }
    }

    public async Task<bool> QuiesceAsync(TimeSpan budget)
    {
        // The pause takes effect before waiting and stays set when the budget runs out, until
        // ResumeCleanup clears it.
        lock (_gate) _paused = true;
        var until = DateTime.UtcNow + budget;
        while (true)
        {
            // Polls every 25 ms; true means no persist was running once the pause was set.
            lock (_gate) if (_inFlight == 0) return true;
            if (DateTime.UtcNow >= until) return false;
            await Task.Delay(25);
        }
    }

    public void ResumeCleanup()
    {
        lock (_gate) _paused = false;
    }
}

internal static class ReferenceDedupKey
{
    private const string Key = "referenceDedupKey";

    public static string GetOrCreate(SettingsService settings)
    {
        var k = settings.GetString(Key, "");
        if (k.Length > 0) return k;
        // With no stored key, 32 random bytes become a 64-character hex key, which is saved so
        // later names stay stable.
        k = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        settings.SetString(Key, k);
        return k;
    }
}
