/*
 * Drives LocalReplyStream.SendAsync against a RawHttpServer whose script writes the raw reply,
 * covering streamed SSE deltas, a whole JSON body, a server that never sends text and one that
 * stops listening mid-reply. Each test checks both the returned LocalReplyResult and what the
 * shared LocalReplyProgress recorded, such as chunk count, first-text time and abrupt failure.
 */
using System.Diagnostics;
using EvlaVo.Services.AIEnhancement.Clients;
using Xunit;

namespace EvlaVo.Tests.AIEnhancement;

public class LocalReplyStreamTests
{
    /// <summary>
    /// Builds one SSE event whose choices[0].delta.content is the text; the text goes in unescaped,
    /// so it must hold no quotes or backslashes.
    /// </summary>
    private static string Delta(string text) => $"data: {{\"choices\":[{{\"delta\":{{\"content\":\"{text}\"}}}}]}}\n\n";

    /// <summary>
    /// Posts to v1/chat/completions with SSE framing; the status callback hands back the response
    /// after EnsureSuccessStatusCode, the two factories build the exceptions for a reason or a raw
    /// body, and WaitAsync makes a hang fail after two minutes instead of blocking the run.
    /// </summary>
    private static Task<LocalReplyResult> Send(RawHttpServer server, LocalReplyWindows windows, LocalReplyProgress progress) =>
        LocalReplyStream.SendAsync(new HttpClient(), new HttpRequestMessage(HttpMethod.Post, new Uri(server.Url, "v1/chat/completions"))
            {
                Content = new StringContent("{\"stream\":true}"),
            },
            LocalStreamFraming.Sse, windows, 20, progress, (r, _) => Task.FromResult(r.EnsureSuccessStatusCode()),
            (reason, _) => new InvalidDataException(reason), raw => new InvalidOperationException(raw), CancellationToken.None)
            .WaitAsync(TimeSpan.FromMinutes(2));

    [Fact]
    public async Task ChunksOfAStreamedReplyAreAssembledInOrder()
    {
        using var server = new RawHttpServer(async (_, s) =>
        {
            await RawHttpServer.Write(s, RawHttpServer.Head("text/event-stream"));
            foreach (var part in new[] { "Hello", " wor", "ld." })
            {
                await RawHttpServer.Write(s, Delta(part));
                // Spaces the three deltas apart in time; the assertions below expect three counted
                // text chunks.
                await Task.Delay(50);
            }
            // A closing event with an empty delta carries finish_reason stop, then the [DONE] line
            // ends the stream.
            await RawHttpServer.Write(s, "data: {\"choices\":[{\"delta\":{},\"finish_reason\":\"stop\"}]}\n\ndata: [DONE]\n\n");
        });
        var progress = new LocalReplyProgress();

        var result = await Send(server, new(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5)), progress);

        Assert.Equal("Hello world.", result.Streamed.Content);
        Assert.Equal("stop", result.Streamed.FinishReason);
        Assert.Equal(3, progress.TextChunks);
        Assert.NotNull(progress.FirstTextMs);
        // A streamed reply leaves WholeBody empty, unlike the JSON case below where it holds the
        // full body.
        Assert.Equal("", result.WholeBody);
    }

    [Fact]
    public async Task AWholeJsonBodyIsReadAsOneReply()
    {
        const string body = "{\"choices\":[{\"message\":{\"content\":\"Whole answer.\"},\"finish_reason\":\"stop\"}]}";
        // body is ASCII, so its character count equals the byte count sent as Content-Length.
        using var server = new RawHttpServer((_, s) => RawHttpServer.Write(s, RawHttpServer.Head("application/json", body.Length) + body));

        var result = await Send(server, new(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5)), new LocalReplyProgress());

        Assert.Equal("Whole answer.", result.Streamed.Content);
        Assert.True(result.Streamed.ContentSeen);
        Assert.Equal(body, result.WholeBody);
    }

    [Fact]
    public async Task ASilentServerFailsOnceTheFirstTextWindowPasses()
    {
        // Only headers are sent; the connection stays open and silent because the server keeps the
        // client until it is disposed.
        using var server = new RawHttpServer((_, s) => RawHttpServer.Write(s, RawHttpServer.Head("text/event-stream")));
        var progress = new LocalReplyProgress();
        var clock = Stopwatch.StartNew();

        var ex = await Assert.ThrowsAsync<LocalEndpointStreamException>(
            () => Send(server, new(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(10)), progress));

        Assert.Equal(LocalReplyStream.ConnectionLostReason, ex.Message);
        // The lower bound shows the call waited for the 300 ms window, the upper one that it
        // failed well before the 10 s window.
        Assert.InRange(clock.Elapsed, TimeSpan.FromMilliseconds(250), TimeSpan.FromSeconds(8));
        Assert.True(progress.FailedAbruptly);
        Assert.Null(progress.FirstTextMs);
    }

    [Fact]
    public async Task AServerThatGoesAwayMidReplyIsNoticedBeforeItsWindows()
    {
        // Declared before assignment so the reply script can reach the server and stop it.
        RawHttpServer? server = null;
        server = new RawHttpServer(async (_, s) =>
        {
            await RawHttpServer.Write(s, RawHttpServer.Head("text/event-stream") + Delta("Partial"));
            // The port closes while this reply's connection stays open and silent.
            server!.StopListening();
        });
        using var _ = server;
        var progress = new LocalReplyProgress();
        var clock = Stopwatch.StartNew();

        var ex = await Assert.ThrowsAsync<LocalEndpointStreamException>(
            () => Send(server, new(TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10)), progress));

        Assert.Equal(LocalReplyStream.ConnectionLostReason, ex.Message);
        // The watch takes about two seconds; windows this far off leave a loaded machine room to end well inside them.
        Assert.True(clock.Elapsed < TimeSpan.FromMinutes(2));
        // Exactly the one Partial delta was counted before the failure.
        Assert.Equal(1, progress.TextChunks);
        Assert.True(progress.FailedAbruptly);
    }
}
