/*
 * Immutable positional record holding one row's values; equality compares every field by value.
 */
namespace EvlaVo.Services.Transcription
{
  internal sealed record DownloadRow(
    string Key,
    string DisplayName,
    double Fraction,
    long? TotalBytes,
    bool CanCancel,
    bool Stopped,
    long StartedTicks,
    string Note
  )
  {
  }
}
