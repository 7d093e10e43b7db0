using EvlaVo.Models.Entities;
using EvlaVo.Services.System;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace EvlaVo.Services.Data;

internal readonly record struct HistoryWriteResult(RowWriteDisposition Disposition, int? Id);

internal sealed class TranscriptionHistoryWriter(IDbContextFactory<EvlaVoDbContext> dbFactory, SettingsService settings)
{
    public async Task<HistoryWriteResult> TryWriteWithDispositionAsync(TranscriptionRecord row, CancellationToken ct)
    {
        if (!settings.GetBool("isHistoryEnabled", true)) return new(RowWriteDisposition.Disabled, null);
        try
        {
            await using var db = await dbFactory.CreateDbContextAsync(ct);
            db.Transcriptions.Add(row);
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            // SQLite can fail after the commit reached disk (e.g. on a WAL sync), so a failure is not proof of no row.
            Log.Error(ex, "History row write failed");
            return new(RowWriteDisposition.AttemptedAmbiguous, null);
        }
        return new(RowWriteDisposition.Committed, row.Id);
    }
}
