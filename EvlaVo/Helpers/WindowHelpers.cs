using System.Diagnostics;
using Serilog;

namespace EvlaVo.Helpers;

internal static class ForegroundOwnership
{
    internal static bool IsOurOwnProcess(IntPtr hwnd)
        => hwnd != IntPtr.Zero && NativeInterop.GetWindowThreadProcessId(hwnd, out var pid) != 0 && pid == Environment.ProcessId;
}

/// <summary>
/// Remembers the window that had the foreground before a picker dialog opened, so it gets it back
/// once the dialog is done; one of our own windows is not remembered.
/// </summary>
internal sealed class PickerForegroundHolder
{
    private IntPtr _hwnd;

    internal void CapturePreDialog(IntPtr foreground, bool isOurOwnProcess)
        => Interlocked.Exchange(ref _hwnd, isOurOwnProcess ? IntPtr.Zero : foreground);

    /// <summary>Hands the window out once; a second call finds nothing.</summary>
    internal bool TryTakeForRestore(out IntPtr hwnd)
    {
        hwnd = Interlocked.Exchange(ref _hwnd, IntPtr.Zero);
        return hwnd != IntPtr.Zero;
    }
}

/// <summary>One dialog at a time per window: a lease is the right to show one.</summary>
internal sealed class DialogLease
{
    internal static DialogLease MainWindow { get; } = new();

    private readonly SemaphoreSlim _slot = new(1, 1);

    internal async Task<IDisposable> AcquireAsync(CancellationToken ct)
    {
        await _slot.WaitAsync(ct);
        return new ReleaseOnDispose(() => _slot.Release());
    }

    /// <summary>Null when another dialog holds the lease.</summary>
    internal IDisposable? TryAcquire(string purpose)
    {
        if (_slot.Wait(0)) return new ReleaseOnDispose(() => _slot.Release());
        Log.Information("{Purpose} skipped: another dialog is open", purpose);
        return null;
    }

}

/// <summary>Runs its action once, on the first Dispose.</summary>
internal sealed class ReleaseOnDispose(Action release) : IDisposable
{
    private Action? _release = release;

    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}

/// <summary>
/// Creates the tray icon, retrying with a growing pause while Explorer's shell is not ready
/// (early in a logon the create call fails), until it succeeds or is cancelled.
/// </summary>
internal static class TrayIconRegistration
{
    internal static async Task RegisterAsync(Action create, Func<TimeSpan, CancellationToken, Task> delay, CancellationToken ct)
    {
        var wait = TimeSpan.FromSeconds(1);
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                create();
                if (attempt > 1) Log.Information("Tray icon created on attempt {Attempt}", attempt);
                return;
            }
            catch (Exception ex)
            {
                if (ct.IsCancellationRequested) return;
                Log.Warning(ex, "Tray icon create attempt {Attempt} failed; retrying in {Wait}", attempt, wait);
            }
            try { await delay(wait, ct); }
            catch (OperationCanceledException) { return; }
            wait = TimeSpan.FromSeconds(Math.Min(wait.TotalSeconds * 2, 30));
        }
    }
}

internal static class ShellLink
{
    /// <summary>Opens a web or ms-settings address with the user's default handler.</summary>
    internal static bool TryOpen(string uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not open {Uri}", uri);
            return false;
        }
    }
}
