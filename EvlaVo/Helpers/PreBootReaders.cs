using System.Text.Json;

namespace EvlaVo.Helpers;

/// <summary>
/// Reads one boolean key of the settings file before the container (and SettingsService) exists.
/// </summary>
internal static class PreBootSettingReader
{
    internal static PreBootSetting Read(string settingsPath, string key)
    {
        if (!File.Exists(settingsPath)) return PreBootSetting.FileAbsent;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
            if (!doc.RootElement.TryGetProperty(key, out var value)) return PreBootSetting.KeyAbsent;
            return value.ValueKind switch
            {
                JsonValueKind.True => PreBootSetting.True,
                JsonValueKind.False => PreBootSetting.False,
                _ => PreBootSetting.Unreadable,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return PreBootSetting.Unreadable;
        }
    }
}

internal static class CrashOptInReader
{
    internal const string Key = "crashReportsOptIn";

    internal static PreBootSetting Read(string settingsPath) => PreBootSettingReader.Read(settingsPath, Key);
}

internal static class VerboseLoggingReader
{
    internal const string Key = "verboseLoggingEnabled";

    internal static bool Read(string settingsPath) => PreBootSettingReader.Read(settingsPath, Key) == PreBootSetting.True;
}

internal static class GpuAccelerationReader
{
    internal const string Key = "gpuAccelerationEnabled";

    // On unless explicitly off; an unreadable file keeps to the CPU, since the user may have
    // switched the GPU off because it failed.
    internal static bool Read(string settingsPath)
        => PreBootSettingReader.Read(settingsPath, Key) is PreBootSetting.True or PreBootSetting.FileAbsent or PreBootSetting.KeyAbsent;
}
