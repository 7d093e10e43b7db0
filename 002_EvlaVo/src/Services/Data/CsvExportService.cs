using System.Globalization;
using System.Text;

namespace EvlaVo.Services.Data;

internal sealed class CsvExportService(TranscriptionHistoryService history)
{
    public async Task<int> ExportAsync(string path, CancellationToken ct = default)
    {
        var rows = await history.GetRecentAsync(int.MaxValue, null, ct);
        var sb = new StringBuilder("Timestamp,Text,EnhancedText,DurationSeconds,TranscriptionModel,Language,AIProvider,AIModel,AppName\r\n");
        foreach (var r in rows)
            sb.AppendJoin(',', new[] { DateTime.SpecifyKind(r.Timestamp, DateTimeKind.Utc).ToString("O", CultureInfo.InvariantCulture), r.Text, r.EnhancedText,
                r.DurationSeconds.ToString(CultureInfo.InvariantCulture), r.TranscriptionModel, r.Language, r.AIProvider, r.AIModel, r.AppName }
                .Select(Field)).Append("\r\n");
        await File.WriteAllTextAsync(path, sb.ToString(), new UTF8Encoding(true), ct);
        return rows.Count;
    }

    // Quotes every field, and defuses a leading formula character so a spreadsheet shows the text instead of running it.
    private static string Field(string? v)
    {
        v ??= "";
        if (v.Length > 0 && "=+-@".Contains(v[0])) v = "'" + v;
        return "\"" + v.Replace("\"", "\"\"") + "\"";
    }
}
