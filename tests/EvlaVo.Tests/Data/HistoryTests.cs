/*
 * Runs the history services on a real SQLite file in a temp folder: a row is written and read
 * back, the history-disabled setting stops writes, cleanup drops rows past retention with their
 * files while counting them in lifetime metrics, and the default dictionary seeds only when asked
 * and does not restore deleted entries. The constructor builds a singleton DbContext factory and a
 * SettingsService and asserts EnsureCreated returned true on the new database.
 */
using EvlaVo.Models.Entities;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.Audio;
using EvlaVo.Services.Data;
using EvlaVo.Services.System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvlaVo.Tests.Data;

public class HistoryTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory("evlavo-data-").FullName;
    private readonly IDbContextFactory<EvlaVoDbContext> _db;
    private readonly SettingsService _settings;

    public HistoryTests()
    {
        // A singleton factory, so every test and service here shares one database file.
        _db = new ServiceCollection()
            .AddDbContextFactory<EvlaVoDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(_dir, "t.db")}"), ServiceLifetime.Singleton)
            .BuildServiceProvider().GetRequiredService<IDbContextFactory<EvlaVoDbContext>>();
        _settings = new SettingsService(Path.Combine(_dir, "settings.json"));
        Assert.True(EvlaVoDbContext.EnsureCreated(_db));
    }

    [Fact]
    public async Task RowIsWrittenAndReadBack()
    {
        var writer = new TranscriptionHistoryWriter(_db, _settings);
        var write = await writer.TryWriteWithDispositionAsync(
            new TranscriptionRecord { Text = "hello world", ImageAspect = "16:9", TranscriptionModel = "base" }, CancellationToken.None);

        Assert.Equal(RowWriteDisposition.Committed, write.Disposition);
        // A committed write carries the new row's Id, read back through a fresh history service.
        var row = await new TranscriptionHistoryService(_db, new ReferencePersistence(_db, _dir, () => "k")).GetByIdAsync(write.Id!.Value);
        Assert.Equal(("hello world", "16:9", "base"), (row!.Text, row.ImageAspect, row.TranscriptionModel));

        // Turning history off makes the next write report Disabled with no Id.
        _settings.SetBool("isHistoryEnabled", false);
        var off = await writer.TryWriteWithDispositionAsync(new TranscriptionRecord { Text = "x" }, CancellationToken.None);
        Assert.Equal((RowWriteDisposition.Disabled, (int?)null), (off.Disposition, off.Id));
    }

    [Fact]
    public async Task CleanupRemovesRowsPastRetentionWithTheirFiles()
    {
        var recordings = Directory.CreateDirectory(Path.Combine(_dir, "rec")).FullName;
        var oldWav = Path.Combine(recordings, "old.wav");
        var newWav = Path.Combine(recordings, "new.wav");
        File.WriteAllText(oldWav, "a");
        File.WriteAllText(newWav, "b");
        // An image row's references: the app's own copy goes with the row, a picture the user picked stays.
        var refs = Directory.CreateDirectory(Path.Combine(_dir, "refs")).FullName;
        var copy = Path.Combine(refs, "copy.png");
        var picked = Path.Combine(_dir, "picked.png");
        File.WriteAllText(copy, "c");
        File.WriteAllText(picked, "p");
        await using (var ctx = await _db.CreateDbContextAsync())
        {
            // 40 days old against a 30-day retention; the other row at 2 days stays. Its two
            // reference paths are joined by a newline.
            ctx.Transcriptions.Add(new TranscriptionRecord { Text = "old one two", Timestamp = DateTime.UtcNow.AddDays(-40), AudioFilePath = oldWav,
                ReferenceImagePaths = copy + "\n" + picked });
            ctx.Transcriptions.Add(new TranscriptionRecord { Text = "new", Timestamp = DateTime.UtcNow.AddDays(-2), AudioFilePath = newWav });
            await ctx.SaveChangesAsync();
        }
        var metrics = new LifetimeMetricsService(_db);
        // Metrics are initialised before cleanup, which adds the removed row to the lifetime
        // totals.
        await metrics.InitializeAsync();
        var settingsFile = Path.Combine(_dir, "retention.json");
        File.WriteAllText(settingsFile, "{\"historyRetentionDays\":30}");
        // ReferencePersistence is given refs as its folder, the one holding copy.png; picked.png
        // lies outside it.
        var history = new TranscriptionHistoryService(_db, new ReferencePersistence(_db, refs, () => "k"));
        var cleanup = new TranscriptionCleanupService(history, new SettingsService(settingsFile), new RetainedWavLedger(),
            new ImageGenerationJobService(new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>()),
            recordings, Path.Combine(_dir, "reports"), Path.Combine(_dir, "tmp"), Path.Combine(_dir, "img"), Path.Combine(_dir, "t.db"));

        await cleanup.CleanupAsync(CancellationToken.None);

        await using var db = await _db.CreateDbContextAsync();
        Assert.Equal("new", Assert.Single(db.Transcriptions).Text);
        Assert.False(File.Exists(oldWav));
        Assert.True(File.Exists(newWav));
        Assert.False(File.Exists(copy));
        Assert.True(File.Exists(picked));
        // The removed row still counts in the lifetime totals, once.
        var m = await db.LifetimeMetrics.SingleAsync();
        // One retired transcription, and three words from "old one two".
        Assert.Equal((1L, 3L), (m.RetiredTranscriptions, m.RetiredWords));
    }

    [Fact]
    public async Task DefaultDictionarySeedsOnceOnly()
    {
        // With createdThisLaunch false nothing is seeded.
        DefaultDictionarySeed.Run(_db, _settings, createdThisLaunch: false);
        await using (var ctx = await _db.CreateDbContextAsync())
            Assert.Empty(ctx.WordReplacements);

        DefaultDictionarySeed.Run(_db, _settings, createdThisLaunch: true);
        int seeded;
        await using (var ctx = await _db.CreateDbContextAsync())
        {
            seeded = await ctx.WordReplacements.CountAsync();
            Assert.True(seeded > 0);
            // An entry the user deletes must not come back on a later seed call.
            ctx.WordReplacements.Remove(await ctx.WordReplacements.FirstAsync());
            await ctx.SaveChangesAsync();
        }

        // A further run with createdThisLaunch true adds nothing back; the count stays one below
        // the seeded total.
        DefaultDictionarySeed.Run(_db, _settings, createdThisLaunch: true);
        await using (var ctx = await _db.CreateDbContextAsync())
            Assert.Equal(seeded - 1, await ctx.WordReplacements.CountAsync());
    }
}
