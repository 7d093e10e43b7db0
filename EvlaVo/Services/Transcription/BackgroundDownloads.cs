/*
 * Keeps a shared, lock-guarded table of running and stopped downloads, keyed without regard to
 * case, which a progress view reads through Snapshot and the Changed event. A downloader calls
 * Begin, reports fractions through the returned Handle and disposes the Handle when it ends.
 * Disposing removes a finished row and marks an unfinished one as stopped. Cancel and Restart are
 * user actions: Cancel runs the downloader's cancel action, and Restart drops a stopped row and
 * raises RestartRequested so its owner can start the download again.
 */
using EvlaVo.Helpers;
namespace EvlaVo.Services.Transcription;

internal sealed class BackgroundDownloads
{
    public static BackgroundDownloads Instance { get; } = new();

    private readonly object _gate = new();
    /// <summary>
    /// Each entry holds the displayed row, the downloader's cancel action and whether Snapshot
    /// leaves it out; a hidden row still takes Report, Cancel and End.
    /// </summary>
    private readonly Dictionary<string, (DownloadRow Row, Action? Cancel, bool Hidden)> _rows = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<Action<double>>> _listeners = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// End checks this set so that a user's cancel keeps its "Cancelled" note instead of getting
    /// "Download stopped"; Begin and Restart clear the key.
    /// </summary>
    private readonly HashSet<string> _cancelledByUser = new(StringComparer.OrdinalIgnoreCase);

    public event Action? Changed;
    public event Action<string>? RestartRequested;

    public Handle Begin(string key, string displayName, long? totalBytes, Action? cancel, bool hidden)
    {
        lock (_gate)
        {
            _cancelledByUser.Remove(key);
            // Begin overwrites any earlier row under the same key, so a restarted download starts
            // again at fraction 0; the row offers a cancel button only when a cancel action is
            // given.
            _rows[key] = (new DownloadRow(key, displayName, 0, totalBytes, cancel is not null, false, Environment.TickCount64, ""), cancel, hidden);
        }
        Changed?.Invoke();
        return new Handle(this, key);
    }

    public IDisposable Listen(string key, Action<double> onProgress)
    {
        lock (_gate)
        {
            if (!_listeners.TryGetValue(key, out var list)) _listeners[key] = list = [];
            list.Add(onProgress);
        }
        // Disposing the returned object removes only this callback, and the key's list stays in
        // the dictionary.
        return new ReleaseOnDispose(() => { lock (_gate) _listeners[key].Remove(onProgress); });
    }

    public bool WasCancelledByUser(string key) { lock (_gate) return _cancelledByUser.Contains(key); }

    public IReadOnlyList<DownloadRow> Snapshot()
    {
        // Returns a copy ordered by Environment.TickCount64 at Begin, so rows appear in the order
        // their downloads started.
        lock (_gate) return _rows.Values.Where(r => !r.Hidden).Select(r => r.Row).OrderBy(r => r.StartedTicks).ToList();
    }

    public void Cancel(string key)
    {
        Action? cancel;
        lock (_gate)
        {
            // A key that is unknown or already stopped is ignored, so a second cancel does
            // nothing.
            if (!_rows.TryGetValue(key, out var e) || e.Row.Stopped) return;
            _cancelledByUser.Add(key);
            _rows[key] = e with { Row = e.Row with { Stopped = true, Note = "Cancelled" } };
            cancel = e.Cancel;
        }
        // The cancel action and the event run after the lock is released, so the table is not held
        // while they run.
        cancel?.Invoke();
        Changed?.Invoke();
    }

    // A stopped row's restart clears it and the user's cancel, and asks for the download again.
    public void Restart(string key)
    {
        lock (_gate)
        {
            if (!_rows.TryGetValue(key, out var e) || !e.Row.Stopped) return;
            _rows.Remove(key);
            _cancelledByUser.Remove(key);
        }
        Changed?.Invoke();
        RestartRequested?.Invoke(key);
    }

    private void Report(string key, double fraction)
    {
        Action<double>[] listeners;
        lock (_gate)
        {
            // A stopped row keeps the fraction it had when it stopped, but listeners still get
            // every report; the listener list is copied so callbacks run outside the lock.
            if (_rows.TryGetValue(key, out var e) && !e.Row.Stopped) _rows[key] = e with { Row = e.Row with { Fraction = fraction } };
            listeners = _listeners.TryGetValue(key, out var l) ? [.. l] : [];
        }
        foreach (var l in listeners) l(fraction);
        Changed?.Invoke();
    }

    private void End(string key)
    {
        lock (_gate)
        {
            // A user-cancelled row keeps its "Cancelled" state, and a key already removed by
            // Restart is left alone.
            if (!_rows.TryGetValue(key, out var e) || (e.Row.Stopped && _cancelledByUser.Contains(key))) return;
            // Only a row that reached fraction 1 disappears; a handle disposed at, say, 0.4 after
            // an exception leaves a stopped row with no cancel button, which Restart can clear.
            if (e.Row.Fraction >= 1) _rows.Remove(key);
            else _rows[key] = e with { Row = e.Row with { Stopped = true, CanCancel = false, Note = "Download stopped" } };
        }
        Changed?.Invoke();
    }

    internal sealed class Handle(BackgroundDownloads owner, string key) : IDisposable
    {
        public void Report(double fraction) => owner.Report(key, fraction);
        public void Dispose() => owner.End(key);
    }
}

internal static class DownloadProgressText
{
    /// <summary>
    /// Sizes of 1,073,741,824 bytes and above show one decimal in GB, and smaller sizes show whole
    /// MB: 1,610,612,736 bytes gives "1.5 GB" and 52,428,800 bytes gives "50 MB".
    /// </summary>
    public static string Size(long bytes) =>
        bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):0.0} GB" : $"{bytes / (double)(1L << 20):0} MB";

    /// <summary>
    /// The percentage is truncated, so 0.999 shows as 99%; a fraction of 0.25 of a 209,715,200-byte
    /// total gives "50 MB of 200 MB · 25%", and with no total only "25%" is shown.
    /// </summary>
    public static string Progress(double fraction, long? totalBytes) =>
        totalBytes is { } t ? $"{Size((long)(t * fraction))} of {Size(t)} · {(int)(fraction * 100)}%" : $"{(int)(fraction * 100)}%";
}
