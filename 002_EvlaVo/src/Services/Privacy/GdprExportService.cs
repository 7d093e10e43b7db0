using System.IO.Compression;
using System.Text.Json;
using EvlaVo.Helpers;
using EvlaVo.Services.Data;
using EvlaVo.Services.Maintenance;
using Microsoft.EntityFrameworkCore;

namespace EvlaVo.Services.Privacy;

/// <summary>Everything the app holds about the user, in one zip of plain JSON plus the files the history names.</summary>
internal sealed class GdprExportService(IDbContextFactory<EvlaVoDbContext> dbFactory, IMaintenanceGate gate)
{
    public async Task<bool> ExportAsync(string zipPath, CancellationToken ct = default)
    {
        if (!gate.TryBeginDataExport(out var lease)) return false;
        using (lease)
        {
            await using var db = await dbFactory.CreateDbContextAsync(ct);
            var rows = await db.Transcriptions.AsNoTracking().ToListAsync(ct);
            var replacements = await db.WordReplacements.AsNoTracking().ToListAsync(ct);
            var vocabulary = await db.VocabularyWords.AsNoTracking().ToListAsync(ct);
            var metrics = await db.LifetimeMetrics.AsNoTracking().ToListAsync(ct);
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            AddJson("history.json", rows);
            AddJson("word-replacements.json", replacements);
            AddJson("vocabulary.json", vocabulary);
            AddJson("lifetime-metrics.json", metrics);
            if (File.Exists(AppPaths.SettingsFile)) zip.CreateEntryFromFile(AppPaths.SettingsFile, "settings.json");
            foreach (var f in rows.SelectMany(TranscriptionHistoryService.FilesOf).Distinct().Where(File.Exists))
                zip.CreateEntryFromFile(f, "files/" + Path.GetFileName(f));
            return true;

            void AddJson<T>(string name, T value)
            {
                using var s = zip.CreateEntry(name).Open();
                JsonSerializer.Serialize(s, value, new JsonSerializerOptions { WriteIndented = true });
            }
        }
    }
}
