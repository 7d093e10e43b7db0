using System.Reflection;
using EvlaVo.Models.Entities;
using EvlaVo.Services.Data;
using EvlaVo.Services.System;
using EvlaVo.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvlaVo.Tests.ViewModels;

[Collection("App.Services")]
public class LastTranscriptionSyncTests
{
    [Fact]
    public async Task LastTranscriptionIsClearedOnlyOnceItsHistoryRowIsGone()
    {
        var dir = Directory.CreateTempSubdirectory("evlavo-sync-").FullName;
        var services = new ServiceCollection()
            .AddDbContextFactory<EvlaVoDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(dir, "t.db")}"), ServiceLifetime.Singleton)
            .AddSingleton(sp => new ReferencePersistence(sp.GetRequiredService<IDbContextFactory<EvlaVoDbContext>>(), dir, () => "k"))
            .AddSingleton<TranscriptionHistoryService>()
            .BuildServiceProvider();
        var db = services.GetRequiredService<IDbContextFactory<EvlaVoDbContext>>();
        Assert.True(EvlaVoDbContext.EnsureCreated(db));
        var write = await new TranscriptionHistoryWriter(db, new SettingsService(Path.Combine(dir, "s.json")))
            .TryWriteWithDispositionAsync(new TranscriptionRecord { Text = "hello there" }, CancellationToken.None);
        var vm = new MainViewModel(services) { LastTranscription = "hello there" };
        // The pipeline records the row it wrote for the shown text.
        typeof(MainViewModel).GetField("_lastTranscriptionHistoryId", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(vm, write.Id);

        await vm.SyncLastTranscriptionWithHistoryAsync();
        Assert.Equal("hello there", vm.LastTranscription);

        Assert.Equal(1, await services.GetRequiredService<TranscriptionHistoryService>().DeleteWhereAsync(r => r.Id == write.Id, CancellationToken.None));
        await vm.SyncLastTranscriptionWithHistoryAsync();
        Assert.Equal("", vm.LastTranscription);
    }
}
