using System.Diagnostics;
using System.Reflection;
using Serilog;
using EvlaVo.Helpers;
using EvlaVo.Services.Maintenance;

namespace EvlaVo.Services.System;

internal sealed record AppLauncher(LauncherKind Kind, string FileName, string Arguments);

internal sealed class LauncherDiscovery
{
    internal AppLauncher Discover()
    {
        var exe = Environment.ProcessPath;
        // ProcessPath can be null, and then there is nothing to relaunch.
        if (exe is null) return new(LauncherKind.Unavailable, "", "");
        var baseDir = AppContext.BaseDirectory;
        // A Velopack install runs from current\ with Update.exe and a stable stub exe one level up.
        var stub = Path.GetFullPath(Path.Combine(baseDir, "..", Path.GetFileName(exe)));
        if (File.Exists(Path.Combine(baseDir, "..", "Update.exe")) && File.Exists(stub))
            return new(LauncherKind.Velopack, stub, "");
        var vbs = Path.ChangeExtension(exe, ".vbs");
        // The path is quoted so folders with spaces reach wscript as one argument.
        if (File.Exists(vbs)) return new(LauncherKind.PortableVbs, "wscript.exe", $"\"{vbs}\"");
        // Under the dotnet host, the relaunch passes the entry assembly's path. An empty Location
        // leaves nothing to pass.
        if (Path.GetFileNameWithoutExtension(exe).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            return Assembly.GetEntryAssembly()?.Location is { Length: > 0 } dll
                ? new(LauncherKind.DotnetHost, exe, $"\"{dll}\"")
                : new(LauncherKind.Unavailable, "", "");
        // Case-insensitive prefix test, so any exe beneath Program Files counts as installed.
        return new(exe.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase)
            ? LauncherKind.InstalledExe : LauncherKind.Apphost, exe, "");
    }
}

// Settings are flushed before the successor starts, since it reads them while this process quits.
internal sealed class AppRestartService(SettingsService settings, IMaintenanceGate gate, IAppLifetime lifetime,
    LauncherDiscovery launchers, Func<bool> isApplyInFlight, Func<string?> whisperPinToCarry)
{
    private int _restarting;

    internal async Task<AppRestartOutcome> RestartAsync(AppRestartReason reason)
    {
        // The flag is claimed last, so a restart refused as busy for another reason never leaves
        // _restarting set.
        if (isApplyInFlight() || gate.IsApplyingUpdate || gate.IsErasing || Interlocked.Exchange(ref _restarting, 1) == 1)
            return AppRestartOutcome.Busy;
        var outcome = await Task.Run(() =>
        {
            var launcher = launchers.Discover();
            if (launcher.Kind == LauncherKind.Unavailable) return AppRestartOutcome.LauncherUnavailable;
            // If settings can't be flushed, no successor is started.
            if (!settings.Flush()) return AppRestartOutcome.SettingsNotDurable;
            try
            {
                // The handoff carries this process id and the Whisper pin. Trim drops the leading
                // space when the launcher has no arguments of its own.
                var args = $"{launcher.Arguments} {RestartHandoff.Arguments(Environment.ProcessId, whisperPinToCarry())}".Trim();
                Process.Start(new ProcessStartInfo(launcher.FileName, args) { UseShellExecute = false })?.Dispose();
                Log.Information("Restart ({Reason}) launched through {Kind}", reason, launcher.Kind);
                return AppRestartOutcome.Initiated;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Restart ({Reason}) could not start {File}", reason, launcher.FileName);
                return AppRestartOutcome.LaunchFailed;
            }
        });
        // Quit only once the successor has started. Every other outcome clears the flag so a later
        // request can try again.
        if (outcome == AppRestartOutcome.Initiated) lifetime.RequestQuit(GracefulQuitReason.Restart);
        else Volatile.Write(ref _restarting, 0);
        return outcome;
    }
}

internal sealed class AutostartRegistrationService(LauncherDiscovery launchers);

// A line a minute at verbose logging, so a log shows when the app stalled or grew.
internal sealed class DebugHeartbeat : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
    private Timer? _timer;

    /// <summary>
    /// ??= keeps repeated Start calls to one timer. The first beat comes a full interval after
    /// Start.
    /// </summary>
    public void Start() => _timer ??= new Timer(_ => Beat(), null, Interval, Interval);

    private static void Beat()
    {
        // The timer always ticks; it writes nothing unless logging is verbose.
        if (!LogLevelControl.IsVerbose) return;
        using var process = Process.GetCurrentProcess();
        // Shifting by 20 gives whole MiB, e.g. 157286400 >> 20 = 150.
        Log.Debug("Heartbeat: {WorkingSetMb} MB working set, {PrivateMb} MB private, {Threads} threads, {Handles} handles, up {Uptime}",
            process.WorkingSet64 >> 20, process.PrivateMemorySize64 >> 20, process.Threads.Count, process.HandleCount,
            DateTime.Now - process.StartTime);
    }

    public void Dispose() => _timer?.Dispose();
}
