using EvlaVo.Models.Entities;
using EvlaVo.Services.Data;
using EvlaVo.Services.System;
using EvlaVo.Services.TextProcessing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvlaVo.Tests.TextProcessing;

public class TextPipelineRunnerTests
{
    [Fact]
    public async Task DictatedTextLosesTagsAndFillersAndTakesTheDictionaryReplacements()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var services = new ServiceCollection();
        services.AddSingleton(new SettingsService(Path.Combine(dir, "settings.json")));
        services.AddDbContextFactory<EvlaVoDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(dir, "evlavo.db")};Pooling=False"),
            ServiceLifetime.Singleton);
        services.AddSingleton<TranscriptionOutputFilter>();
        services.AddSingleton<FillerWordManager>();
        services.AddSingleton<TranscriptionTextFormatter>();
        services.AddSingleton<WordReplacementService>();
        services.AddSingleton<TextPipelineRunner>();
        using var sp = services.BuildServiceProvider();
        var dbFactory = sp.GetRequiredService<IDbContextFactory<EvlaVoDbContext>>();
        DefaultDictionarySeed.Run(dbFactory, sp.GetRequiredService<SettingsService>(), EvlaVoDbContext.EnsureCreated(dbFactory));
        await using (var db = await dbFactory.CreateDbContextAsync())
        {
            db.WordReplacements.Add(new WordReplacement { Original = "gonna", Replacement = "going to" });
            db.WordReplacements.Add(new WordReplacement { Original = "kinda", Replacement = "kind of", IsEnabled = false });
            await db.SaveChangesAsync();
        }

        var text = sp.GetRequiredService<TextPipelineRunner>()
            .Run(" Um, I'm gonna send it, uh, kinda late. New line. Thanks [BLANK_AUDIO]");

        Assert.Equal("I'm going to send it, kinda late.\nThanks", text);
    }
}
