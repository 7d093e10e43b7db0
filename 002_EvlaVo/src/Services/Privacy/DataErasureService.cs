using EvlaVo.Helpers;
using EvlaVo.Services.Data;
using EvlaVo.Services.Maintenance;
using EvlaVo.Services.System;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace EvlaVo.Services.Privacy;

internal enum ErasureOutcome
{
    Completed,
    Blocked,
    Incomplete,
}

/// <summary>
/// Erases every personal record the app keeps: history, dictionary, metrics and their files. It reports
/// success only when the engines that could still write a file have stopped and every file is gone.
/// </summary>
internal sealed class DataErasureService(
    IMaintenanceGate gate,
    IDbContextFactory<EvlaVoDbContext> dbFactory,
    SettingsService settings,
    string tempDir,
    string? recordingsDir,
    string? imagesDir,
    string? referencesDir,
    string? reportsDir,
    Func<Task<bool>> quiesceReferences,
    Action resumeReferences,
    int retryDelayMs,
    int retryBudgetMs,
    Func<Task<bool>> stopEngines)
{
    public async Task<ErasureOutcome> EraseAllAsync()
    {
        if (!gate.TryBeginErasure(out var lease)) return ErasureOutcome.Blocked;
        using (lease)
        {
            var quiet = await quiesceReferences();
            try
            {
                var enginesStopped = await stopEngines();
                await using (var db = await dbFactory.CreateDbContextAsync())
                {
                    await db.Transcriptions.ExecuteDeleteAsync();
                    await db.WordReplacements.ExecuteDeleteAsync();
                    await db.VocabularyWords.ExecuteDeleteAsync();
                    await db.LifetimeMetrics.ExecuteDeleteAsync();
                    await db.UsageDays.ExecuteDeleteAsync();
                    // Freed pages still hold the deleted text until the file is rebuilt.
                    await db.Database.ExecuteSqlRawAsync("VACUUM;");
                }
                settings.SetString("referenceDedupKey", "");
                var filesGone = true;
                foreach (var dir in new[] { recordingsDir ?? AppPaths.RecordingsDir, imagesDir ?? AppPaths.ImagesDir,
                             referencesDir ?? AppPaths.ReferencesDir, reportsDir ?? AppPaths.ReportsDir })
                    if (Directory.Exists(dir))
                        foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                            filesGone &= await DeleteWithRetryAsync(f);
                foreach (var f in Directory.EnumerateFiles(tempDir, "evlavo-*"))
                    filesGone &= await DeleteWithRetryAsync(f);
                var outcome = quiet && enginesStopped && filesGone ? ErasureOutcome.Completed : ErasureOutcome.Incomplete;
                Log.Information("Data erasure {Outcome} (references quiet {Quiet}, engines stopped {Engines}, files gone {Files})",
                    outcome, quiet, enginesStopped, filesGone);
                return outcome;
            }
            finally
            {
                resumeReferences();
            }
        }
    }

    // An engine that just stopped can hold its file open for a moment longer.
    private async Task<bool> DeleteWithRetryAsync(string path)
    {
        for (var waited = 0; ; waited += retryDelayMs)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (waited >= retryBudgetMs)
                {
                    Log.Warning(ex, "Erasure could not delete {Path}", path);
                    return false;
                }
                await Task.Delay(retryDelayMs);
            }
        }
    }
}
