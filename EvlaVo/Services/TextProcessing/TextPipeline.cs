using System.Text.RegularExpressions;
using EvlaVo.Services.System;
using EvlaVo.Services.TextUtilities;

namespace EvlaVo.Services.TextProcessing;

/// <summary>Drops the non-speech tags engines write into a transcript: [BLANK_AUDIO], (music), *laughs*, ♪ … ♪.</summary>
internal sealed class TranscriptionOutputFilter
{
    private static readonly Regex Tags = new(@"\[[^\]]*\]|\([^)]*\)|\*[^*\s][^*]*\*|♪[^♪]*♪?", RegexOptions.Compiled);

    public string Filter(string text) => Tags.Replace(text, " ");
}

internal sealed class FillerWordManager(SettingsService settings)
{
    public const string DefaultFillerWords = "um, umm, uh, uhm, uhh, er, erm, ah, hmm, mhm";
    private (string List, Regex Pattern)? _cache;

    public string Remove(string text)
    {
        if (!settings.GetBool("removeFillerWords", true)) return text;
        var list = settings.GetString("fillerWords", DefaultFillerWords);
        if (_cache?.List != list)
        {
            var words = WholeWords.Split(list);
            // A filler takes its trailing comma with it: "so, um, we" becomes "so, we".
            _cache = (list, words.Count == 0 ? new Regex("(?!)")
                : new Regex($"(?:{string.Join('|', words.Select(WholeWords.Pattern))}),?", RegexOptions.IgnoreCase));
        }
        return _cache.Value.Pattern.Replace(text, "");
    }
}

/// <summary>Tidies spacing around punctuation and starts the text with a capital.</summary>
internal sealed class TranscriptionTextFormatter
{
    private static readonly Regex Spaces = new(@"[ \t]{2,}", RegexOptions.Compiled);
    private static readonly Regex SpaceBeforePunctuation = new(@"[ \t]+([,.!?;:])", RegexOptions.Compiled);
    private static readonly Regex DoubledComma = new(@",\s*(?=[,.!?])", RegexOptions.Compiled);

    public string Format(string text)
    {
        var t = DoubledComma.Replace(SpaceBeforePunctuation.Replace(Spaces.Replace(text, " "), "$1"), "").Trim().TrimStart(',', ' ');
        return t.Length == 0 ? t : char.ToUpper(t[0]) + t[1..];
    }
}

/// <summary>The text steps after transcription, in the order the dictation path needs them.</summary>
internal sealed class TextPipelineRunner(TranscriptionOutputFilter filter, FillerWordManager fillerWords,
    TranscriptionTextFormatter formatter, WordReplacementService replacements)
{
    public string Run(string text) => replacements.Apply(formatter.Format(fillerWords.Remove(filter.Filter(text))));
}
