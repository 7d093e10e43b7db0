using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.Audio;
using EvlaVo.Services.System;
using Serilog;

namespace EvlaVo.Services.Data;

/// <summary>
/// Drops history rows, with their files, once they are older than the retention the user chose, and sweeps
/// leftovers nothing points at any more: stale recordings, half-written images, old support reports and our temp files.
/// </summary>
internal sealed class TranscriptionCleanupService(
    TranscriptionHistoryService history,
    SettingsService settings,
    RetainedWavLedger wavLedger,
    ImageGenerationJobService imageJob,
    string recordingsDir,
    string reportsDir,
    string tempDir,
    string imagesDir,
    string databaseFile)
{
    private static readonly TimeSpan LeftoverAge = TimeSpan.FromDays(1);
    private static readonly TimeSpan ReportAge = TimeSpan.FromDays(7);
    private const long VacuumThresholdBytes = 64L << 20;

    public async Task CleanupAsync(CancellationToken ct)
    {
        var days = settings.GetInt("historyRetentionDays", 0);
        var removed = 0;
        if (days > 0)
        {
            var cutoff = DateTime.UtcNow.AddDays(-days);
            removed = await history.DeleteWhereAsync(r => r.Timestamp < cutoff, ct);
            Log.Information("Cleanup: {Count} history rows past {Days} days removed", removed, days);
        }
        var now = DateTime.UtcNow;
        var rowFiles = await history.AllFilePathsAsync(ct);
        Sweep(recordingsDir, "*.wav", LeftoverAge, p => !wavLedger.IsRetained(p) && !rowFiles.Contains(p));
        // Half-written images from a crashed save; a running job may be writing one right now.
        if (!imageJob.IsRunning) Sweep(imagesDir, "*.tmp", LeftoverAge, _ => true);
        Sweep(reportsDir, "*", ReportAge, _ => true);
        Sweep(tempDir, "evlavo-*", LeftoverAge, _ => true);
        if (removed > 0 && File.Exists(databaseFile) && new FileInfo(databaseFile).Length > VacuumThresholdBytes)
            await history.VacuumAsync(ct);

        void Sweep(string dir, string pattern, TimeSpan age, Func<string, bool> orphan)
        {
            if (!Directory.Exists(dir)) return;
            foreach (var f in Directory.EnumerateFiles(dir, pattern))
            {
                if (now - File.GetLastWriteTimeUtc(f) < age || !orphan(f)) continue;
                try { File.Delete(f); }
                catch (Exception ex) { Log.Debug(ex, "Cleanup: {File} not removed", f); }
            }
        }
    }
}
