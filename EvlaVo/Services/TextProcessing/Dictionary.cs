using System.Text.RegularExpressions;
using EvlaVo.Models.Entities;
using EvlaVo.Services.Data;
using EvlaVo.Services.TextUtilities;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace EvlaVo.Services.TextProcessing;

/// <summary>The dictionary's word replacements, applied as whole words or phrases, ignoring case.</summary>
internal sealed class WordReplacementService(IDbContextFactory<EvlaVoDbContext> dbFactory)
{
    public async Task<List<WordReplacement>> GetAllAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.WordReplacements.AsNoTracking().OrderBy(w => w.Original).ToListAsync();
    }

    // Read on every run so edits made anywhere apply to the next dictation; a store failure leaves the text as is.
    public string Apply(string text)
    {
        List<WordReplacement> rules;
        try
        {
            using var db = dbFactory.CreateDbContext();
            rules = db.WordReplacements.AsNoTracking().Where(w => w.IsEnabled).ToList();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Word replacements unavailable; text kept unreplaced");
            return text;
        }
        // Longer phrases first, so "new paragraph" is not half-taken by a shorter entry.
        foreach (var r in rules.OrderByDescending(r => r.Original.Length))
        {
            var core = WholeWords.Pattern(r.Original);
            // A line break replaces the spoken command with the spaces and stop around it.
            var pattern = string.IsNullOrWhiteSpace(r.Replacement) ? $@"[ \t]*{core}[ \t,.]*" : core;
            text = Regex.Replace(text, pattern, _ => r.Replacement, RegexOptions.IgnoreCase);
        }
        return text;
    }
}

/// <summary>Words the engines should expect (names, jargon), handed to them as a transcription hint.</summary>
internal sealed class CustomVocabularyService(IDbContextFactory<EvlaVoDbContext> dbFactory)
{
    public async Task<List<VocabularyWord>> GetAllAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.VocabularyWords.AsNoTracking().OrderBy(w => w.Word).ToListAsync();
    }
}

internal sealed class DictionaryTransfer(WordReplacementService replacements, CustomVocabularyService vocabulary);
