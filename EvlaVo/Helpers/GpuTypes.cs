using NAudio.Wave;

namespace EvlaVo.Helpers;

public sealed record GpuAdapterMemory(string Name, long Luid, long DedicatedBytes);

internal static class GpuToggleAvailability
{
    public static VulkanSupport? Probe { get; private set; }
    public static bool WhisperSelfTestApplied { get; private set; }

    public static void Record(VulkanSupport? probe) => Probe = probe;
    public static void RecordWhisperSelfTestApplied(bool applied) => WhisperSelfTestApplied = applied;
}

public sealed class GpuSelfTestRefusedException(string? gpuName)
    : Exception("Whisper failed its GPU self-test in this session; a restart switches it to the processor.")
{
    /// <summary>
    /// With no GPU name, a generic "The graphics card" is used.
    /// </summary>
    public string UserMessage { get; } = $"{gpuName ?? "The graphics card"} failed the speech self-test — restart EvlaVo to use the processor";
}

// A short spoken clip with its expected words: the GPU self-test and the speed check decode it.
internal sealed record GpuSelfTestClip(float[] Samples, string[] Words)
{
    public const int SampleRate = 16000;
    public static string DefaultWavPath => Path.Combine(AppContext.BaseDirectory, "Assets", "gpu-selftest.wav");
    public static string DefaultWordsPath => Path.Combine(AppContext.BaseDirectory, "Assets", "gpu-selftest.txt");

    public static GpuSelfTestClip? TryLoadBundled(out string reason) => TryLoad(DefaultWavPath, DefaultWordsPath, out reason);

    public static GpuSelfTestClip? TryLoad(string wavPath, string wordsPath, out string reason)
    {
        try
        {
            using var reader = new WaveFileReader(wavPath);
            // Only 16 kHz mono is accepted, the rate WriteWav uses too.
            if (reader.WaveFormat.SampleRate != SampleRate || reader.WaveFormat.Channels != 1)
            {
                reason = $"clip {wavPath} is not 16 kHz mono";
                return null;
            }
            var samples = new float[reader.SampleCount];
            var read = reader.ToSampleProvider().Read(samples);
            reason = "";
            // The buffer is trimmed to the samples actually read.
            return new(samples[..read], Normalize(File.ReadAllText(wordsPath)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            reason = $"clip unavailable ({ex.Message})";
            return null;
        }
    }

    /// <summary>
    /// Splits on whitespace and keeps letters and digits only: "Hello, World 2!" gives hello,
    /// world, 2.
    /// </summary>
    public static string[] Normalize(string text) =>
        text.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => new string(w.Where(char.IsLetterOrDigit).ToArray())).Where(w => w.Length > 0).ToArray();

    // A broken GPU path decodes to garbage, so the verdict rests on how many expected words came back.
    public GpuSelfTestOutcome Judge(string? text) =>
        text is null ? GpuSelfTestOutcome.Fail
        : Words.Length == 0 ? GpuSelfTestOutcome.Inconclusive
        : Words.Intersect(Normalize(text)).Count() >= Words.Distinct().Count() * 0.6 ? GpuSelfTestOutcome.Pass
        : GpuSelfTestOutcome.Fail;

    // The clip as a temporary WAV for an engine that reads files; it is gone once the engine is done.
    public static async Task<T> WithTempWavAsync<T>(float[] samples, string tag, Func<string, Task<T>> use)
    {
        // A new GUID per call keeps parallel runs from sharing a file.
        var wav = Path.Combine(Path.GetTempPath(), $"evlavo-{tag}-{Guid.NewGuid():N}.wav");
        try
        {
            WriteWav(samples, wav);
            return await use(wav).ConfigureAwait(false);
        }
        finally { File.Delete(wav); }
    }

    public static void WriteWav(float[] samples, string path)
    {
        // Samples are stored as 16-bit PCM.
        using var writer = new WaveFileWriter(path, new WaveFormat(SampleRate, 16, 1));
        writer.WriteSamples(samples, 0, samples.Length);
    }
}
