using System.Reflection;
using System.Text.Json;
using Microsoft.Win32;

namespace EvlaVo.Helpers;

// Self-test verdicts per engine; each holds only for the app version and display driver it was taken under.
internal sealed class GpuWarmupMarker(string path, string appVersion, string driverSignature)
{
    public static string DefaultPath => Path.Combine(Path.GetDirectoryName(AppPaths.SettingsFile)!, "gpu-selftest.json");

    public static string CurrentAppVersion() =>
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0";

    public static string CurrentDriverSignature() => DisplayDriverSignature.Read();

    public readonly record struct Verdict(GpuSelfTestOutcome Outcome, string? GpuName)
    {
        public bool PinsCpu => Outcome is GpuSelfTestOutcome.Fail or GpuSelfTestOutcome.Slower;
    }

    public sealed record Entry(GpuSelfTestOutcome Outcome, string? GpuName, string AppVersion);

    public sealed class State
    {
        public string Driver { get; set; } = "";
        public Dictionary<GpuSelfTestEngine, Entry> Verdicts { get; set; } = [];
    }

    private readonly object _gate = new();

    // True when results taken under another display driver were set aside.
    public bool TryAdoptDriverChange()
    {
        lock (_gate)
        {
            var s = Load();
            // Nothing changes under the same driver.
            if (s.Driver == driverSignature) return false;
            // A first run or an empty record is not reported as a change, but the state is still
            // reset to this driver.
            var changed = s.Driver.Length > 0 && s.Verdicts.Count > 0;
            Save(new State { Driver = driverSignature });
            return changed;
        }
    }

    public Verdict ReadVerdict(GpuSelfTestEngine engine)
    {
        lock (_gate)
        {
            var s = Load();
            // A verdict from another driver or app version reads as default.
            return s.Driver == driverSignature && s.Verdicts.TryGetValue(engine, out var e) && e.AppVersion == appVersion
                ? new(e.Outcome, e.GpuName) : default;
        }
    }

    public void Record(GpuSelfTestEngine engine, GpuSelfTestOutcome outcome, string? gpuName)
    {
        lock (_gate)
        {
            var s = Load();
            // Recording under a new driver drops every older verdict.
            if (s.Driver != driverSignature) s = new State { Driver = driverSignature };
            s.Verdicts[engine] = new(outcome, gpuName, appVersion);
            Save(s);
        }
    }

    // The pin travels as "Outcome|GPU name" through a restart.
    public static string PinToken(GpuSelfTestOutcome outcome, string? gpuName) => $"{outcome}|{gpuName}";

    public void AdoptCarriedWhisperPin(string? pin)
    {
        // Splits at the first '|' only, so the GPU name may contain '|'; an empty name becomes
        // null and a malformed pin is ignored.
        if (pin?.Split('|', 2) is [var o, var gpu] && Enum.TryParse<GpuSelfTestOutcome>(o, out var outcome))
            Record(GpuSelfTestEngine.Whisper, outcome, gpu.Length > 0 ? gpu : null);
    }

    private State Load()
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? new() : new(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(ex, "GPU self-test marker unreadable - treating every engine as untested");
            return new();
        }
    }

    private void Save(State s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temporary file first and then moving it over the old one keeps a
            // partial write from replacing the marker.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(s));
            File.Move(path + ".tmp", path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(ex, "GPU self-test marker could not be written");
        }
    }
}

internal static class DisplayDriverSignature
{
    private const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    // Every display adapter's description and driver version, so any driver update changes it.
    public static string Read()
    {
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            using var cls = Registry.LocalMachine.OpenSubKey(DisplayClass);
            if (cls is null) return "";
            // Only numeric subkeys are read, and the entries are sorted, so registry enumeration
            // order cannot change the signature.
            return string.Join(";", cls.GetSubKeyNames().Where(n => n.All(char.IsDigit)).Select(n =>
            {
                using var k = cls.OpenSubKey(n);
                return $"{k?.GetValue("DriverDesc")}={k?.GetValue("DriverVersion")}";
            }).Order());
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            // A registry that cannot be read gives an empty signature rather than an exception.
            return "";
        }
    }
}
