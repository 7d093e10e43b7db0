/*
 * Starts an image job against a local HttpListener that takes the request and never answers, then
 * checks that ShutdownAsync ends it inside its bound, that the result reports ShutdownRefused with
 * nothing completed, and that the service then refuses new jobs and commits.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using EvlaVo.Services.AIEnhancement;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvlaVo.Tests.Images;

public class ImageGenerationJobServiceTests
{
    [Fact]
    public async Task ShutdownCancelsAJobWaitingOnAProviderThatNeverAnswersWithinItsBound()
    {
        // Binds port 0 to learn a free port, then releases it so the HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var asked = new TaskCompletionSource<string>();
        // The request is taken and never answered.
        _ = Task.Run(async () => asked.TrySetResult((await server.GetContextAsync()).Request.Url!.AbsolutePath));

        var jobs = new ImageGenerationJobService(new ServiceCollection().AddHttpClient().BuildServiceProvider()
            .GetRequiredService<IHttpClientFactory>());
        var request = new ImageGenJobRequest("a red kite over the sea", null, AIProvider.OpenAI, "gpt-image-1", null, 2,
            null, null, false, true);
        var finished = new TaskCompletionSource<ImageBatchRunner.Result>();
        // The persist callback throws because a job with nothing generated must never call it; the
        // finish callback records the batch result.
        bool Start() => jobs.TryStart(request, new Uri($"http://127.0.0.1:{port}/v1/"), "test-key",
            _ => throw new InvalidOperationException("nothing was generated, so nothing may be persisted"),
            r => { finished.TrySetResult(r); return Task.CompletedTask; });

        Assert.True(Start());
        Assert.Equal("/v1/images/generations", await asked.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(jobs.IsRunning);
        // A second start while one job runs is refused.
        Assert.False(Start());

        var clock = Stopwatch.StartNew();
        Assert.True(await jobs.ShutdownAsync(TimeSpan.FromSeconds(5)));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5));
        var result = await finished.Task.WaitAsync(TimeSpan.FromSeconds(1));
        Assert.Equal(ImageBatchRunner.BatchStop.ShutdownRefused, result.Stop);
        Assert.Equal(0, result.Completed);
        Assert.False(jobs.IsRunning);
        // After shutdown both commits and new jobs are refused.
        Assert.False(jobs.TryAdmitCommit());
        Assert.False(Start());
    }
}
