/*
 * Declares an export service that takes the history service but has no members.
 */
namespace EvlaVo.Services.Data;

internal sealed class CsvExportService(TranscriptionHistoryService history);
