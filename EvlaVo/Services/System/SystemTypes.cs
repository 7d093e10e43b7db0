/*
 * Declares system-level result enums, backup part flags and thin interfaces over the clipboard,
 * process start and settings storage.
 */
using System;
using System.Diagnostics;

namespace EvlaVo.Services.System;

public enum ApiKeySaveResult
{
    Saved,
    Cleared,
    InvalidFormat,
    EncryptionFailed,
}

public enum AppRestartOutcome
{
    Initiated,
    Busy,
    LauncherUnavailable,
    SettingsNotDurable,
    LaunchFailed,
}

public enum AppRestartReason
{
    GpuAccelerationToggle,
    GpuSelfTestFailed,
}

/// <summary>
/// Flags: Settings = 1 and Dictionary = 2 combine bitwise, so Settings | Dictionary == All == 3; a
/// new part needs its own bit, such as 4, and All must be widened to include it.
/// </summary>
[Flags]
public enum BackupParts
{
    None = 0,
    Settings = 1,
    Dictionary = 2,
    All = 3,
}

internal interface IClipboardWriteNative
{
    bool Open();
    bool Empty(out int win32Error);
    void Close();
}

internal interface IProcessStarter
{
    void Start(ProcessStartInfo startInfo);
}

internal interface ISettingsAccess
{
    bool Contains(string key);
    string GetString(string key, string defaultValue = "");
    void SetString(string key, string value);
    bool Remove(string key);
}

internal static class SentryConfig
{
    public const string EmbeddedDsn = "https://YOUR_SENTRY_PUBLIC_KEY@YOUR_SENTRY_ORG.ingest.de.sentry.io/YOUR_SENTRY_PROJECT_ID";
}
