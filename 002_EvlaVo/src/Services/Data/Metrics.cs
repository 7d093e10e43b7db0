using EvlaVo.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace EvlaVo.Services.Data;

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
}
