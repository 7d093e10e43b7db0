/*
 * Creates the lifetime-metrics row once, on the first call that finds none, and declares an empty
 * UsageDays class.
 */
using EvlaVo.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace EvlaVo.Services.Data;

internal sealed class LifetimeMetricsService(IDbContextFactory<EvlaVoDbContext> dbFactory)
{
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        if (await db.LifetimeMetrics.AnyAsync(ct)) return;
        // The nullable cast makes an empty table yield null rather than throw, so first use falls
        // back to the current UTC time.
        var first = await db.Transcriptions.MinAsync(r => (DateTime?)r.Timestamp, ct);
        db.LifetimeMetrics.Add(new LifetimeMetrics { FirstUseUtc = first ?? DateTime.UtcNow });
        await db.SaveChangesAsync(ct);
    }
}

// The container provides it; nothing reads usage days, so none are marked.
internal sealed class UsageDays;
