using System.Net;
using System.Net.Sockets;
using EvlaVo.Models;
using EvlaVo.Services.Transcription;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvlaVo.Tests.Transcription;

public sealed class ModelDownloadTests : IDisposable
{
    private readonly string _models = Directory.CreateTempSubdirectory("evlavo-models-").FullName;
    private readonly HttpListener _server = new();
    private readonly string _url;
    private readonly byte[] _payload = [.. "lmgg"u8, .. Enumerable.Range(0, 300_000).Select(i => (byte)i)];

    public ModelDownloadTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_url);
        _server.Start();
    }

    private ModelDownloadManager Manager() => new(
        new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>(), _models);

    // Serves the payload; when stallAfter is set, sends that many bytes and then holds the connection open.
    private async Task ServeOnceAsync(int? stallAfter = null)
    {
        var ctx = await _server.GetContextAsync();
        ctx.Response.ContentLength64 = _payload.Length;
        await ctx.Response.OutputStream.WriteAsync(_payload.AsMemory(0, stallAfter ?? _payload.Length));
        await ctx.Response.OutputStream.FlushAsync();
        if (stallAfter is null) ctx.Response.Close();
    }

    [Fact]
    public async Task Download_lands_in_models_folder_and_is_found_installed()
    {
        var model = PredefinedModels.Find("ggml-base")! with { DownloadUrl = _url + "ggml-base.bin" };
        var mgr = Manager();
        Assert.Null(mgr.TryGetInstalledLocation(model));
        var serve = ServeOnceAsync();
        double last = 0;
        await mgr.DownloadModelAsync(model, new SyncProgress(f => last = f), new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
        await serve;

        var loc = mgr.TryGetInstalledLocation(model);
        Assert.NotNull(loc);
        Assert.StartsWith(_models, loc!.Path);
        Assert.Equal(_payload, File.ReadAllBytes(loc.Path));
        Assert.Equal(1, last);
        Assert.False(mgr.IsDownloading);
        var listed = Assert.Single(mgr.GetDownloadedModels());
        Assert.Equal(HealthState.Healthy, HealthGate.Evaluate(listed.DownloadedPath, mgr.ModelsDir, listed.Provider));
    }

    [Fact]
    public async Task Cancelled_download_leaves_nothing_installed()
    {
        var model = PredefinedModels.Find("ggml-base")! with { DownloadUrl = _url + "ggml-base.bin" };
        var mgr = Manager();
        _ = ServeOnceAsync(stallAfter: 100_000);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var download = mgr.DownloadModelAsync(model, new SyncProgress(_ => cts.Cancel()), cts.Token);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => download);
        Assert.Null(mgr.TryGetInstalledLocation(model));
        Assert.Empty(Directory.EnumerateFiles(_models, "*", SearchOption.AllDirectories));
        Assert.False(mgr.IsDownloading);
    }

    [Fact]
    public async Task Bundle_failing_its_hash_is_not_installed()
    {
        var model = ParakeetCatalog.GgufDescriptor with { DownloadUrl = _url + "model.gguf" };
        var mgr = Manager();
        var serve = ServeOnceAsync();

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            mgr.DownloadModelAsync(model, new SyncProgress(_ => { }), new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token));
        await serve;
        Assert.Null(mgr.TryGetInstalledLocation(model));
        Assert.Empty(Directory.EnumerateFiles(_models, "*", SearchOption.AllDirectories));
    }

    public void Dispose()
    {
        _server.Close();
        Directory.Delete(_models, true);
    }

    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
