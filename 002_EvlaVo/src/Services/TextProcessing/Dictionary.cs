using System.Text.Json;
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

    /// <summary>Adds the entry, or updates the one with the same original text; false for a blank original.</summary>
    public async Task<bool> SaveAsync(string original, string replacement, bool isEnabled = true)
    {
        original = original.Trim();
        if (original.Length == 0) return false;
        await using var db = await dbFactory.CreateDbContextAsync();
        var row = await db.WordReplacements.FirstOrDefaultAsync(w => w.Original == original);
        if (row == null) db.WordReplacements.Add(row = new WordReplacement { Original = original });
        row.Replacement = replacement;
        row.IsEnabled = isEnabled;
        await db.SaveChangesAsync();
        return true;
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

    public async Task<bool> AddAsync(string word)
    {
        word = word.Trim();
        await using var db = await dbFactory.CreateDbContextAsync();
        if (word.Length == 0 || await db.VocabularyWords.AnyAsync(w => w.Word == word)) return false;
        db.VocabularyWords.Add(new VocabularyWord { Word = word });
        await db.SaveChangesAsync();
        return true;
    }
}

/// <summary>Exports the dictionary to a JSON file and imports one, merging by original text and word.</summary>
internal sealed class DictionaryTransfer(WordReplacementService replacements, CustomVocabularyService vocabulary)
{
    private sealed record Entry(string Original, string Replacement, bool IsEnabled);
    private sealed record Document(List<Entry> Replacements, List<string> Vocabulary);

    public async Task ExportAsync(string path)
    {
        var doc = new Document(
            (await replacements.GetAllAsync()).Select(r => new Entry(r.Original, r.Replacement, r.IsEnabled)).ToList(),
            (await vocabulary.GetAllAsync()).Select(w => w.Word).ToList());
        await using var file = File.Create(path);
        await JsonSerializer.SerializeAsync(file, doc, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Returns how many replacements and words were taken from the file.</summary>
    public async Task<(int Replacements, int Words)> ImportAsync(string path)
    {
        await using var file = File.OpenRead(path);
        var doc = await JsonSerializer.DeserializeAsync<Document>(file)
            ?? throw new InvalidDataException("Not a dictionary file");
        int r = 0, w = 0;
        foreach (var e in doc.Replacements ?? [])
            if (await replacements.SaveAsync(e.Original, e.Replacement, e.IsEnabled)) r++;
        foreach (var word in doc.Vocabulary ?? [])
            if (await vocabulary.AddAsync(word)) w++;
        return (r, w);
    }
}
