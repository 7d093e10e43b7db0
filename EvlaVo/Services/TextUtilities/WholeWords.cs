using System.Text.RegularExpressions;

namespace EvlaVo.Services.TextUtilities;

internal static class WholeWords
{
    // Word edges by \w rather than \b, so entries that start or end with punctuation still match whole.
    public static string Pattern(string phrase) => $@"(?<!\w){Regex.Escape(phrase.Trim())}(?!\w)";

    public static IReadOnlyList<string> Split(string list) =>
        list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
