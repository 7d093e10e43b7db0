/*
 * Tracks WAV recordings held back from deletion so a transcription can be retried, and disposes of
 * them later. RetainedWavLedger holds the retained paths case-insensitively, together with the
 * background disposal tasks. RetainedWavDisposal removes a path from the ledger first, then
 * deletes the file or moves it to a debug folder. LastRecordingSlot holds at most one retry
 * context; it retains that context's WAV and passes a replaced or discarded one to its dispose
 * callback. At quit, DrainBestEffort waits briefly for pending disposals and then disposes
 * whatever is still retained.
 */
using Serilog;
using EvlaVo.Helpers;
using EvlaVo.ViewModels;

namespace EvlaVo.Services.Audio;

internal sealed class RetainedWavLedger
{
    private static readonly TimeSpan PendingWait = TimeSpan.FromSeconds(2);
    private readonly HashSet<string> _paths = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Task> _pending = new();

    public void Retain(string path)
    {
        lock (_paths) _paths.Add(path);
    }

    public bool IsRetained(string path)
    {
        lock (_paths) return _paths.Contains(path);
    }

    internal bool TryRelease(string path)
    {
        lock (_paths) return _paths.Remove(path);
    }

    internal void Track(Task disposal)
    {
        lock (_pending)
        {
            // Completed tasks are pruned on each add, so the list holds only disposals still
            // running.
            _pending.RemoveAll(t => t.IsCompleted);
            _pending.Add(disposal);
        }
    }

    // A recording already inside keptDir is a kept one and stays where it is.
    public void DrainBestEffort(bool keepForDebug, string debugDir, string keptDir)
    {
        Task[] pending;
        lock (_pending) pending = _pending.ToArray();
        // Waits at most two seconds; disposals still running after that are not waited for, and
        // the drain goes on.
        try { Task.WaitAll(pending, PendingWait); }
        catch (AggregateException ex) { Log.Warning(ex, "A retained recording disposal failed before the drain"); }
        string[] paths;
        lock (_paths) paths = _paths.ToArray();
        foreach (var path in paths)
        {
            // Paths under keptDir are only dropped from the ledger, never deleted or moved.
            if (VerifiedFileAccess.IsVerifiedUnder(path, keptDir)) TryRelease(path);
            else RetainedWavDisposal.Dispose(path, this, keepForDebug, debugDir, "quit");
        }
    }
}

internal static class RetainedWavDisposal
{
    public static void DisposeInBackground(string path, RetainedWavLedger ledger, bool keepForDebug, string reason)
        => ledger.Track(Task.Run(() => Dispose(path, ledger, keepForDebug, AppPaths.RecordingsDebugDir, reason)));

    // Releasing first makes one disposer win when a retry ends while the quit drain runs.
    internal static void Dispose(string path, RetainedWavLedger ledger, bool keepForDebug, string debugDir, string reason)
    {
        // Only the caller whose TryRelease removes the path goes on; any later call for the same
        // path returns here.
        if (!ledger.TryRelease(path)) return;
        try
        {
            if (!File.Exists(path)) return;
            if (keepForDebug)
            {
                Directory.CreateDirectory(debugDir);
                // A file of the same name already in the debug folder is replaced.
                File.Move(path, Path.Combine(debugDir, Path.GetFileName(path)), overwrite: true);
            }
            else File.Delete(path);
            Log.Debug("Retained recording {Action} ({Reason}): {File}", keepForDebug ? "kept" : "deleted", reason, Path.GetFileName(path));
        }
        catch (Exception ex) { Log.Warning(ex, "Retained recording {File} could not be disposed ({Reason})", path, reason); }
    }
}

internal sealed class LastRecordingSlot(RetainedWavLedger ledger, Action<string, string> dispose)
{
    private readonly object _gate = new();
    private MainViewModel.TranscriptionRetryContext? _current;
    private MainViewModel.RedoContext? _pairedRedo;

    public MainViewModel.TranscriptionRetryContext? Current { get { lock (_gate) return _current; } }
    public MainViewModel.RedoContext? PairedRedo { get { lock (_gate) return _pairedRedo; } }

    public void Hold(MainViewModel.TranscriptionRetryContext take)
    {
        // Retaining before the swap means a cleanup sweep that checks IsRetained never sees the
        // new WAV as unclaimed.
        ledger.Retain(take.WavPath);
        string? old;
        lock (_gate)
        {
            old = _current?.WavPath;
            _current = take;
            _pairedRedo = null;
        }
        // The old WAV is disposed outside the lock. It is skipped when its path equals the new
        // take's, since disposing it would delete the recording just held.
        if (old != null && !string.Equals(old, take.WavPath, StringComparison.OrdinalIgnoreCase)) dispose(old, "replaced");
    }

    public void PairIfHeld(string wavPath, MainViewModel.RedoContext redo)
    {
        lock (_gate)
            if (string.Equals(_current?.WavPath, wavPath, StringComparison.OrdinalIgnoreCase)) _pairedRedo = redo;
    }

    // The WAV stays retained until the transcription that takes it ends.
    public bool TryTake(MainViewModel.TranscriptionRetryContext held)
    {
        lock (_gate)
        {
            // This is a reference comparison, so a caller holding a context that was since
            // replaced or discarded gets false.
            if (_current != held) return false;
            _current = null;
            _pairedRedo = null;
            return true;
        }
    }

    public void Discard(string reason)
    {
        string? path;
        lock (_gate)
        {
            path = _current?.WavPath;
            _current = null;
            _pairedRedo = null;
        }
        // Disposal runs outside the lock and only when a take was held.
        if (path != null) dispose(path, reason);
    }
}
