/*
 * Builds every path from the root each time it is read, so a root override changes all paths read
 * afterwards. The Ensure methods create the folder if needed and return its full path.
 */
namespace EvlaVo.Helpers;

/// <summary>The per-user data folders and files, all under one root in local app data.</summary>
internal static class AppPaths
{
    private static string s_root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvlaVo");

    /// <summary>
    /// Affects only paths read after the call; strings already handed out keep the old root.
    /// </summary>
    internal static void OverrideRoot(string root) => s_root = root;

    internal static string LogsDir => Path.Combine(s_root, "logs");
    internal static string RecordingsDir => Path.Combine(s_root, "recordings");
    internal static string RecordingsDebugDir => Path.Combine(s_root, "recordings-debug");
    internal static string ModelsDir => Path.Combine(s_root, "models");
    internal static string ImagesDir => Path.Combine(s_root, "images");
    internal static string ReferencesDir => Path.Combine(s_root, "references");
    internal static string ReportsDir => Path.Combine(s_root, "reports");
    internal static string DatabaseFile => Path.Combine(s_root, "evlavo.db");
    internal static string SettingsFile => Path.Combine(s_root, "settings.json");

    internal static string EnsureLogs() => Ensure(LogsDir);
    internal static string EnsureRecordings() => Ensure(RecordingsDir);
    internal static string EnsureModels() => Ensure(ModelsDir);
    internal static string EnsureImages() => Ensure(ImagesDir);

    /// <summary>
    /// Creating a folder that already exists succeeds without change.
    /// </summary>
    private static string Ensure(string dir) => Directory.CreateDirectory(dir).FullName;
}
