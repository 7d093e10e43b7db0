using System.Text.Json;
using EvlaVo.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace EvlaVo.Services.Data;

/// <summary>
/// Backs the history up to a JSON file and merges one back in; the dictionary has its own transfer
/// (DictionaryTransfer) and the CSV export is one-way.
/// </summary>
internal sealed class ImportExportService(IDbContextFactory<EvlaVoDbContext> dbFactory)
{
    public async Task<int> ExportHistoryAsync(string path, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var rows = await db.Transcriptions.AsNoTracking().OrderBy(r => r.Timestamp).ToListAsync(ct);
        await using var s = File.Create(path);
        await JsonSerializer.SerializeAsync(s, rows, new JsonSerializerOptions { WriteIndented = true }, ct);
        return rows.Count;
    }

    /// <summary>Adds the rows this history lacks (same time and text counts as present); returns how many.</summary>
    public async Task<int> ImportHistoryAsync(string path, CancellationToken ct = default)
    {
        List<TranscriptionRecord> rows;
        await using (var s = File.OpenRead(path))
            rows = await JsonSerializer.DeserializeAsync<List<TranscriptionRecord>>(s, cancellationToken: ct)
                ?? throw new InvalidDataException("The file holds no history.");
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var have = (await db.Transcriptions.Select(r => new { r.Timestamp, r.Text }).ToListAsync(ct))
            .Select(r => (r.Timestamp, r.Text)).ToHashSet();
        var added = rows.Where(r => have.Add((r.Timestamp, r.Text))).ToList();
        foreach (var r in added) r.Id = 0;
        db.Transcriptions.AddRange(added);
        await db.SaveChangesAsync(ct);
        return added.Count;
    }
}
