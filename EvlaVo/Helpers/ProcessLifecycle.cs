using System.Diagnostics;
using System.Runtime.InteropServices;
using Serilog;

namespace EvlaVo.Helpers;

/// <summary>A port on 127.0.0.1 free at this moment, for an engine child process to listen on.</summary>
internal static class LoopbackPort
{
    internal static int Free()
    {
        using var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        return ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
    }
}

internal sealed record MemoryStateSnapshot(long WorkingSetBytes, long PrivateBytes, long AvailablePhysicalBytes, long? ChildWorkingSetBytes);

/// <summary>
/// The restart hand-off between the outgoing process and its successor: the successor is started
/// with <see cref="Arguments"/> and takes the single-instance mutex over once the predecessor
/// lets go of it.
/// </summary>
internal static class RestartHandoff
{
    private const string FromArg = "--restart-from=", PinArg = "--whisper-cpu-pin=";
    private static readonly TimeSpan MutexTimeout = TimeSpan.FromSeconds(15);
    private static RestartHandoffKind? s_outcome;

    internal static string? CarriedWhisperPin => Arg(PinArg);

    internal static string Arguments(int predecessorPid, string? whisperPin)
        => FromArg + predecessorPid + (whisperPin is null ? "" : $" \"{PinArg}{whisperPin}\"");

    internal static bool TryTakeOverMutexAfterTimeout(Mutex mutex)
    {
        s_outcome = TakeOver(mutex);
        return s_outcome is RestartHandoffKind.PredecessorExited or RestartHandoffKind.PredecessorAlreadyGone;
    }

    internal static void LogLastOutcome(ILogger log)
    {
        var kind = s_outcome ?? (Arg(FromArg) is null ? RestartHandoffKind.NotARestart : RestartHandoffKind.PredecessorAlreadyGone);
        if (kind != RestartHandoffKind.NotARestart)
            log.Information("Restart hand-off: {Kind} (carried Whisper pin: {Pin})", kind, CarriedWhisperPin ?? "none");
    }

    private static RestartHandoffKind TakeOver(Mutex mutex)
    {
        var from = Arg(FromArg);
        if (from is null) return RestartHandoffKind.NotARestart;
        if (!int.TryParse(from, out var pid)) return RestartHandoffKind.Invalid;
        bool alive;
        try { using var _ = Process.GetProcessById(pid); alive = true; }
        catch (ArgumentException) { alive = false; }
        bool owned;
        try { owned = mutex.WaitOne(MutexTimeout); }
        // The predecessor ended without releasing it; ownership passes to this process all the same.
        catch (AbandonedMutexException) { owned = true; }
        return !owned ? RestartHandoffKind.TimedOut
            : alive ? RestartHandoffKind.PredecessorExited : RestartHandoffKind.PredecessorAlreadyGone;
    }

    private static string? Arg(string prefix)
        => Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith(prefix, StringComparison.Ordinal))?[prefix.Length..];
}

/// <summary>
/// Keeps the process at normal priority and out of EcoQoS: Windows lowers a background app that
/// way, which delays the hotkey response and local transcription.
/// </summary>
internal static class ProcessPriorityTuner
{
    private static Timer? s_timer;

    internal static void Start()
    {
        OptOutOfEcoQoS();
        s_timer ??= new Timer(_ => Check(), null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
    }

    internal static void Stop() => Interlocked.Exchange(ref s_timer, null)?.Dispose();

    internal static PriorityRepinAction Decide(ProcessPriorityClass? current) => current switch
    {
        ProcessPriorityClass.Normal => PriorityRepinAction.Skip,
        ProcessPriorityClass.Idle or ProcessPriorityClass.BelowNormal => PriorityRepinAction.Repin,
        ProcessPriorityClass.AboveNormal or ProcessPriorityClass.High or ProcessPriorityClass.RealTime => PriorityRepinAction.ShedBoost,
        _ => PriorityRepinAction.Unknown,
    };

    private static void Check()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            var current = process.PriorityClass;
            var action = Decide(current);
            if (action is PriorityRepinAction.Skip or PriorityRepinAction.Unknown) return;
            process.PriorityClass = ProcessPriorityClass.Normal;
            if (action == PriorityRepinAction.Repin) OptOutOfEcoQoS();
            Log.Information("Process priority {Current} set back to Normal ({Action})", current, action);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Process priority check failed");
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PowerThrottlingState { public uint Version, ControlMask, StateMask; }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(nint process, int infoClass, ref PowerThrottlingState info, uint size);

    // -1 is the current-process pseudo handle; ControlMask 1 = execution speed, and a zero
    // StateMask opts out of throttling it.
    private static void OptOutOfEcoQoS()
    {
        var state = new PowerThrottlingState { Version = 1, ControlMask = 1, StateMask = 0 };
        try
        {
            if (!SetProcessInformation(-1, 4, ref state, 12))
                Log.Debug("EcoQoS opt-out refused (Win32 error {Error})", Marshal.GetLastPInvokeError());
        }
        catch (EntryPointNotFoundException) { }
    }
}
