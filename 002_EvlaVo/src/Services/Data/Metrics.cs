using EvlaVo.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace EvlaVo.Services.Data;

internal readonly record struct LifetimeTotals(long Transcriptions, long Words, double AudioSeconds, DateTime FirstUseUtc);

internal sealed class LifetimeMetricsService(IDbContextFactory<EvlaVoDbContext> dbFactory)
{
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        if (await db.LifetimeMetrics.AnyAsync(ct)) return;
        var first = await db.Transcriptions.MinAsync(r => (DateTime?)r.Timestamp, ct);
        db.LifetimeMetrics.Add(new LifetimeMetrics { FirstUseUtc = first ?? DateTime.UtcNow });
        await db.SaveChangesAsync(ct);
    }

    public async Task<LifetimeTotals> GetTotalsAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var m = await db.LifetimeMetrics.AsNoTracking().FirstOrDefaultAsync(ct) ?? new LifetimeMetrics();
        var live = await db.Transcriptions.AsNoTracking().Select(r => new { r.Text, r.EnhancedText, r.DurationSeconds }).ToListAsync(ct);
        return new(m.RetiredTranscriptions + live.Count,
            m.RetiredWords + live.Sum(r => TranscriptionRecord.CountWords(r.EnhancedText ?? r.Text)),
            m.RetiredAudioSeconds + live.Sum(r => r.DurationSeconds), m.FirstUseUtc);
    }
}

internal sealed class UsageDays(IDbContextFactory<EvlaVoDbContext> dbFactory)
{
    public async Task MarkAsync(DateTime utc, CancellationToken ct = default)
    {
        var day = utc.ToLocalTime().ToString("yyyy-MM-dd");
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        if (await db.UsageDays.AnyAsync(d => d.Day == day, ct)) return;
        db.UsageDays.Add(new UsageDay { Day = day });
        await db.SaveChangesAsync(ct);
    }

    public async Task<int> CountAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        return await db.UsageDays.CountAsync(ct);
    }
}
