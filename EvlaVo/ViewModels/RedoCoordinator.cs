namespace EvlaVo.ViewModels;

/// <summary>
/// Holds the armed redo and retry contexts. The generation moves whenever a pending picker's
/// subject is superseded, so a picker confirmed afterwards can tell it went stale.
/// </summary>
internal sealed class RedoCoordinator
{
    private long _generation;

    public MainViewModel.RedoContext? LastContext { get; set; }
    public MainViewModel.TranscriptionRetryContext? LastRetryContext { get; set; }
    public long Generation => Interlocked.Read(ref _generation);

    public bool IsCurrent(long generation) => generation == Generation;

    public void InvalidatePending() => Interlocked.Increment(ref _generation);
}
