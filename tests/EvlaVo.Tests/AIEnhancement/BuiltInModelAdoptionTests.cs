using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.AIEnhancement.LocalEngine;
using EvlaVo.Services.System;
using EvlaVo.Services.Transcription;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvlaVo.Tests.AIEnhancement;

public class BuiltInModelAdoptionTests
{
    private const string Model = "qwen2.5-1.5b";
    private string? _used;
    private readonly List<string> _checks = [];

    /// <summary>
    /// xUnit builds a new instance for each test, so before every test an empty server program is
    /// made to exist where the availability check looks; the file is left in place afterwards.
    /// </summary>
    public BuiltInModelAdoptionTests()
    {
        // The built-in engine is offered where its server program ships beside the app.
        Directory.CreateDirectory(Path.GetDirectoryName(OnThisPcAvailability.ServerExePath)!);
        if (!File.Exists(OnThisPcAvailability.ServerExePath)) File.WriteAllBytes(OnThisPcAvailability.ServerExePath, []);
    }

    private (SettingsService, LocalModelStore, BuiltInModelAdoption) Setup(RawHttpServer server)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var services = new ServiceCollection();
        services.AddHttpClient("models", c => c.BaseAddress = server.Url);
        var store = new LocalModelStore(services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>(), Path.Combine(dir, "llm"), () => false);
        var settings = new SettingsService(Path.Combine(dir, "settings.json"));
        // The callbacks only record: useModel stores the id in _used, and startFirstUseCheck
        // appends it to _checks.
        return (settings, store, new BuiltInModelAdoption(settings, store, useModel: id => _used = id, startFirstUseCheck: _checks.Add));
    }

    [Fact]
    public async Task APickedModelIsDownloadedAndPutInUseForCleanup()
    {
        // 300,000 bytes that cycle through 0 to 255, so a truncated or reordered download fails
        // the byte comparison.
        var bytes = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
        using var server = new RawHttpServer(async (_, s) =>
        {
            await RawHttpServer.Write(s, RawHttpServer.Head("application/octet-stream", bytes.Length));
            await s.WriteAsync(bytes);
        });
        var (settings, store, adoption) = Setup(server);

        await adoption.Start(Model).WaitAsync(TimeSpan.FromSeconds(20));

        Assert.StartsWith("GET /Qwen/Qwen2.5-1.5B-Instruct-GGUF/", Assert.Single(server.Requests));
        Assert.Equal(bytes, File.ReadAllBytes(store.PathOf(Model)));
        Assert.Equal(Model, _used);
        Assert.Equal([Model], _checks);
        Assert.False(settings.Contains("expressBuiltInPending"));
    }

    [Fact]
    public async Task CancelOnTheDownloadsRowLeavesTheCleanupChoiceAsItWas()
    {
        // The header announces 1,000,000 bytes but only 1,000 follow, so the download cannot
        // complete before it is cancelled.
        using var server = new RawHttpServer(async (_, s) =>
            await RawHttpServer.Write(s, RawHttpServer.Head("application/octet-stream", 1_000_000) + new string('x', 1000)));
        var (settings, store, adoption) = Setup(server);
        settings.SetString("aiProvider", nameof(AIProvider.OpenAI));
        settings.SetString(AppDefaults.AiModelKey(AIProvider.OnThisPc), "qwen2.5-3b");
        var progressed = new TaskCompletionSource<double>();
        // BackgroundDownloads is one shared instance; TrySetResult keeps only the first progress
        // report, and disposing the listener detaches it.
        using var _ = BackgroundDownloads.Instance.Listen(Model, f => progressed.TrySetResult(f));

        var run = adoption.Start(Model);
        // The first report can be at most 1,000 of 1,000,000 bytes, that is 0.001, and must be
        // above zero.
        Assert.InRange(await progressed.Task.WaitAsync(TimeSpan.FromSeconds(20)), 1e-6, 0.001);
        BackgroundDownloads.Instance.Cancel(Model);
        await run.WaitAsync(TimeSpan.FromSeconds(20));

        // Rows are keyed by model id in the shared list; after a cancel the row stays, marked
        // stopped with the note "Cancelled".
        var row = Assert.Single(BackgroundDownloads.Instance.Snapshot(), r => r.Key == Model);
        Assert.Equal((true, "Cancelled"), (row.Stopped, row.Note));
        Assert.Null(_used);
        Assert.Empty(_checks);
        Assert.Equal(nameof(AIProvider.OpenAI), settings.GetString("aiProvider", ""));
        Assert.Equal("qwen2.5-3b", settings.GetString(AppDefaults.AiModelKey(AIProvider.OnThisPc), ""));
        Assert.False(store.IsInstalled(Model));
        // No partial ".part" file is left beside the model path.
        Assert.False(File.Exists(store.PathOf(Model) + ".part"));
        Assert.False(settings.Contains("expressBuiltInPending"));
    }

    [Fact]
    public async Task ADownloadTheHostRefusesLeavesARowToDownloadAgain()
    {
        using var server = new RawHttpServer(async (_, s) =>
            await RawHttpServer.Write(s, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
        var (_, store, adoption) = Setup(server);

        await adoption.Start(Model).WaitAsync(TimeSpan.FromSeconds(20));

        var row = Assert.Single(BackgroundDownloads.Instance.Snapshot(), r => r.Key == Model);
        Assert.Equal((true, "Download stopped"), (row.Stopped, row.Note));
        Assert.Null(_used);
        Assert.False(store.IsInstalled(Model));
    }
}
