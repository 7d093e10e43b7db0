using System.Text.RegularExpressions;
using EvlaVo.Services.Updates;

namespace EvlaVo.Services.Support;

internal static class ChangelogVersion
{
    /// <summary>
    /// False when either string fails Version.TryParse, so an unparsable lastSeen makes no entry
    /// count as newer. Note that "1.2.0" is newer than "1.2".
    /// </summary>
    public static bool IsNewer(string candidate, string baseline) =>
        Version.TryParse(candidate, out var c) && Version.TryParse(baseline, out var b) && c > b;
}

/// <summary>Reads the CHANGELOG.md shipped beside the app: "## x.y.z" headings, each followed by "- item" lines.</summary>
internal sealed partial class ChangelogParser
{
    private readonly string _path;

    public ChangelogParser() : this(Path.Combine(AppContext.BaseDirectory, "CHANGELOG.md")) { }

    internal ChangelogParser(string path) => _path = path;

    [GeneratedRegex(@"^##\s*\[?v?(\d+(?:\.\d+){1,3})")]
    private static partial Regex Heading();

    public IReadOnlyList<ChangelogEntry> EntriesNewerThan(string lastSeen, string current)
    {
        var entries = new List<ChangelogEntry>();
        if (!File.Exists(_path)) return entries;
        List<string>? items = null;
        foreach (var line in File.ReadLines(_path))
        {
            if (Heading().Match(line) is { Success: true } m)
            {
                var v = m.Groups[1].Value;
                // Only versions above lastSeen and up to current open a list. Any other heading
                // sets items to null, so its bullets and any lines before the first heading are
                // dropped.
                items = ChangelogVersion.IsNewer(v, lastSeen) && !ChangelogVersion.IsNewer(v, current) ? [] : null;
                if (items != null) entries.Add(new(v, items));
            }
            else if (items != null && line.TrimStart() is ['-' or '*', ' ', .. var text]) items.Add(text.Trim());
        }
        // Entries come out newest first, whatever order the file uses. Parse succeeds because the
        // heading pattern only captures two to four numeric parts.
        entries.Sort((a, b) => Version.Parse(b.Version).CompareTo(Version.Parse(a.Version)));
        return entries;
    }
}
