using System.Diagnostics;
using System.Text.Json;
using EvlaVo.Helpers;
using EvlaVo.Services.System;

namespace EvlaVo.Services.AppMode;

internal sealed class ActiveWindowService : IActiveWindowService
{
    public string GetActiveProcessName()
    {
        var window = NativeInterop.GetForegroundWindow();
        if (window == IntPtr.Zero) return "";
        NativeInterop.GetWindowThreadProcessId(window, out var pid);
        return GetProcessNameById((int)pid);
    }

    // A process that exited or can't be opened has no name to match against.
    public string GetProcessNameById(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return "";
        }
    }
}

/// <summary>Settings that apply while dictating into one application, keyed by its process name.</summary>
internal sealed record AppModeConfig(string ProcessName, string? LanguageOverride = null, string? PromptId = null,
    bool? EnhancementEnabled = null);

/// <summary>The per-application modes, kept as JSON in the settings.</summary>
internal sealed class AppModeManager(SettingsService settings)
{
    public AppModeConfig? ResolveFor(string processName) => settings.GetBool("appModesEnabled", true) && processName.Length > 0
        ? JsonSerializer.Deserialize<List<AppModeConfig>>(settings.GetString("appModes", "[]"))
            ?.FirstOrDefault(m => string.Equals(m.ProcessName, processName, StringComparison.OrdinalIgnoreCase))
        : null;
}
