using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using EvlaVo.Helpers;
using Microsoft.Win32;
using Sentry;
using Serilog.Core;
using Serilog.Events;

namespace EvlaVo.Services.System;

/// <summary>Starts the Sentry SDK only with an explicit crash-report consent.</summary>
internal static class SentryInitializer
{
    private static IDisposable? s_sdk;

    internal static bool IsInitialized => Volatile.Read(ref s_sdk) is not null;

    internal static bool TryInit(PreBootSetting crashOptIn)
    {
        if (crashOptIn != PreBootSetting.True || IsInitialized) return IsInitialized;
        try
        {
            s_sdk = SentrySdk.Init(o =>
            {
                o.Dsn = SentryConfig.EmbeddedDsn;
                o.IsGlobalModeEnabled = true;
                o.SendDefaultPii = false;
                o.Release = typeof(SentryInitializer).Assembly.GetName().Version?.ToString(3);
            });
            return true;
        }
        catch (Exception)
        {
            // No logger exists yet; the session line shows the consent and IsInitialized stays false.
            return false;
        }
    }

    internal static void Shutdown() => Interlocked.Exchange(ref s_sdk, null)?.Dispose();
}

/// <summary>Tags every event with the PC's make and model, read once from the BIOS keys.</summary>
internal sealed class ModelIdEnricher : ILogEventEnricher
{
    private static readonly Lazy<string> s_modelId = new(() =>
    {
        if (!OperatingSystem.IsWindows()) return RuntimeInformation.OSDescription;
        using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        return $"{bios?.GetValue("SystemManufacturer")} {bios?.GetValue("SystemProductName")}".Trim();
    });

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory factory)
        => logEvent.AddPropertyIfAbsent(factory.CreateProperty("ModelId", s_modelId.Value));
}

/// <summary>
/// Masks keys, bearer tokens, e-mail addresses and the user's profile path in string properties
/// before an event leaves the machine.
/// </summary>
internal sealed partial class LogRedactionEnricher : ILogEventEnricher
{
    private static readonly string s_profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    [GeneratedRegex(@"\b(?:sk|gsk|xai|pk|key)[-_][A-Za-z0-9_\-]{8,}|\bBearer\s+\S+|[\w.+-]+@[\w-]+\.[\w.-]+", RegexOptions.IgnoreCase)]
    private static partial Regex Secret();

    internal static string Redact(string text)
    {
        if (s_profile.Length > 0) text = text.Replace(s_profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        return Secret().Replace(text, "[redacted]");
    }

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory factory)
    {
        foreach (var (name, value) in logEvent.Properties.ToList())
            if (value is ScalarValue { Value: string s } && Redact(s) is var r && r != s)
                logEvent.AddOrUpdateProperty(new LogEventProperty(name, new ScalarValue(r)));
    }
}

/// <summary>The environment line logged once per session.</summary>
internal sealed record DiagnosticSnapshot(
    string AppVersion, string Os, string Arch, int Cpus, long MemoryMb, string Culture,
    PreBootSetting CrashOptIn, bool Verbose, bool Gpu)
{
    internal static DiagnosticSnapshot Collect(string settingsPath) => new(
        typeof(DiagnosticSnapshot).Assembly.GetName().Version?.ToString(3) ?? "?",
        RuntimeInformation.OSDescription, RuntimeInformation.ProcessArchitecture.ToString(),
        Environment.ProcessorCount, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20,
        CultureInfo.CurrentUICulture.Name, CrashOptInReader.Read(settingsPath),
        VerboseLoggingReader.Read(settingsPath), GpuAccelerationReader.Read(settingsPath));

    internal static string RenderLine(DiagnosticSnapshot s)
        => $"app={s.AppVersion} os=\"{s.Os}\" arch={s.Arch} cpus={s.Cpus} memory={s.MemoryMb}MB ui={s.Culture} crashOptIn={s.CrashOptIn} verbose={s.Verbose} gpu={s.Gpu}";
}

/// <summary>A named event the uninstaller sets to ask a running copy to quit gracefully.</summary>
internal static class UninstallQuitSignal
{
    internal const string EventName = @"Local\EvlaVo-UninstallQuit";

    internal static EventWaitHandle Listen(Action onQuit)
    {
        var signal = new EventWaitHandle(false, EventResetMode.ManualReset, EventName);
        ThreadPool.RegisterWaitForSingleObject(signal, (_, _) => onQuit(), null, Timeout.Infinite, true);
        return signal;
    }
}

/// <summary>
/// SystemEvents calls a handler through the context current when it was added, with Send, which
/// WinUI's DispatcherQueueSynchronizationContext refuses, and then drops the handler. Handlers are
/// added with no context, so they run on the system-events thread.
/// </summary>
internal static class SystemEventsSubscription
{
    internal static void Add(Action subscribe)
    {
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try { subscribe(); }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
    }
}

/// <summary>Forwards display configuration changes (monitors, resolution, DPI) until disposed.</summary>
internal sealed class DisplayChangeListener : IDisposable
{
    private readonly EventHandler _handler;

    internal DisplayChangeListener(EventHandler handler)
    {
        _handler = handler;
        SystemEventsSubscription.Add(() => SystemEvents.DisplaySettingsChanged += _handler);
    }

    public void Dispose() => SystemEvents.DisplaySettingsChanged -= _handler;
}
