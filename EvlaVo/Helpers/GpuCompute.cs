using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using EvlaVo.Services.Transcription;
using Whisper.net.LibraryLoader;
using Whisper.net.Logger;

namespace EvlaVo.Helpers;

internal static partial class WhisperBackendLog
{
    public readonly record struct Launch(VulkanSupport? Probe);

    private static bool s_cpuPinned;

    public static string? ObservedGpuName { get; private set; }

    // The native library is chosen once per process on first load, so this must run before any Whisper model loads.
    public static Launch PinLoadOrder(bool gpuAllowed)
    {
        // Outside Windows there is no probe, and the null result pins the CPU.
        VulkanSupport? probe = OperatingSystem.IsWindows() ? ProbeVulkan() : null;
        // The GPU is tried only when allowed and the probe found both the loader and the bundled
        // Vulkan runtime.
        s_cpuPinned = !gpuAllowed || probe != VulkanSupport.Available;
        RuntimeOptions.RuntimeLibraryOrder = s_cpuPinned
            ? [RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx]
            : [RuntimeLibrary.Vulkan, RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx];
        LogProvider.AddLogger((_, line) =>
        {
            // Records the device name from the native log's Vulkan device line; a later matching
            // line replaces it.
            if (DeviceLine().Match(line) is { Success: true } m) ObservedGpuName = m.Groups[1].Value.Trim();
        });
        Serilog.Log.Information("Whisper load order pinned: {Order} (Vulkan probe {Probe})", s_cpuPinned ? "CPU only" : "Vulkan first", probe);
        return new(probe);
    }

    private static VulkanSupport ProbeVulkan()
    {
        if (!NativeLibrary.TryLoad("vulkan-1.dll", out var loader)) return VulkanSupport.LoaderMissing;
        // The loader is only checked for presence and is freed straight away.
        NativeLibrary.Free(loader);
        var dir = Path.Combine(AppContext.BaseDirectory, "runtimes", "vulkan", "win-x64");
        return Directory.Exists(dir) && Directory.EnumerateFiles(dir, "*vulkan*.dll").Any()
            ? VulkanSupport.Available : VulkanSupport.PayloadIncomplete;
    }

    /// <summary>
    /// Before any library loads, this is true only when the CPU was pinned.
    /// </summary>
    public static bool CpuForSession() => s_cpuPinned || RuntimeOptions.LoadedLibrary is RuntimeLibrary.Cpu or RuntimeLibrary.CpuNoAvx;

    public static LocalCompute ResolvedCompute() => RuntimeOptions.LoadedLibrary switch
    {
        null => s_cpuPinned ? LocalCompute.Cpu : LocalCompute.Unverified,
        RuntimeLibrary.Cpu or RuntimeLibrary.CpuNoAvx => LocalCompute.Cpu,
        _ => LocalCompute.Gpu,
    };

    [GeneratedRegex(@"ggml_vulkan: \d+ = ([^(|]+)")]
    private static partial Regex DeviceLine();
}

internal sealed record LocalComputeSnapshot(LocalCompute Whisper, LocalCompute Parakeet, string? GpuName, string? Driver, bool EveryEngineOnCpu)
{
    private static Func<LocalComputeSnapshot>? s_source;

    public static LocalComputeSnapshot? Current => s_source?.Invoke();

    public static void Configure(Func<LocalComputeSnapshot> source) => s_source = source;

    // An engine that isn't running uses no GPU.
    public static bool EveryEngineCpu(bool whisperCpu, ParakeetLaunchMode? parakeet, bool? llamaOnProcessor) =>
        whisperCpu && parakeet is null or ParakeetLaunchMode.Cpu && llamaOnProcessor != false;
}

// Speed-check results: real-time factors per model and compute, kept for the display driver they were measured on.
internal sealed class TranscriptionSpeedStore(string path, string driverSignature)
{
    public static string DefaultPath => Path.Combine(Path.GetDirectoryName(AppPaths.SettingsFile)!, "transcription-speed.json");

    private readonly object _gate = new();

    /// <summary>
    /// The driver signature is part of the key, so after a driver update older speeds are never
    /// matched.
    /// </summary>
    private string Key(string model, LocalCompute compute) => $"{model}|{compute}|{driverSignature}";

    public void Record(string model, LocalCompute compute, double realtimeFactor)
    {
        lock (_gate)
        {
            // The whole file is read, changed and rewritten under the lock; an unreadable file
            // counts as empty and is replaced.
            var all = Load();
            all[Key(model, compute)] = realtimeFactor;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(all));
        }
    }

    private Dictionary<string, double> Load()
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(path)) ?? [] : []; }
        catch (JsonException) { return []; }
    }
}
