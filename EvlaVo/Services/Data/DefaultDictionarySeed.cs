using EvlaVo.Models.Entities;
using EvlaVo.Services.System;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace EvlaVo.Services.Data;

internal static class DefaultDictionarySeed
{
    private const string SeededKey = "defaultDictionarySeeded";

    private static readonly (string From, string To)[] Replacements =
    [
        ("new line", "\n"),
        ("new paragraph", "\n\n"),
        ("open bracket", "("),
        ("close bracket", ")"),
    ];

    private static readonly string[] Vocabulary = ["EvlaVo"];

    /// <summary>
    /// Only the launch that created the database seeds, so entries the user deleted never come back; the
    /// settings flag stops a second seed if that launch is repeated before the flag's write.
    /// </summary>
    public static void Run(IDbContextFactory<EvlaVoDbContext> dbFactory, SettingsService settings, bool createdThisLaunch)
    {
        if (!createdThisLaunch || settings.GetBool(SeededKey, false)) return;
        try
        {
            using var db = dbFactory.CreateDbContext();
            foreach (var (from, to) in Replacements)
                if (!db.WordReplacements.Any(w => w.Original == from))
                    db.WordReplacements.Add(new WordReplacement { Original = from, Replacement = to });
            foreach (var w in Vocabulary)
                if (!db.VocabularyWords.Any(v => v.Word == w))
                    db.VocabularyWords.Add(new VocabularyWord { Word = w });
            db.SaveChanges();
            settings.SetBool(SeededKey, true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Default dictionary seed failed");
        }
    }
}
