using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using EvlaVo.Helpers;

namespace EvlaVo.Services.AIEnhancement.Clients;

internal sealed record LocalStreamedReply(
    string Content, string? FinishReason, bool ContentSeen, bool ReasoningSeen, JsonElement? Final, int ThinkingRawChars);

internal sealed class LocalEndpointStreamException(string reason) : IOException(reason);

// Enforce false keeps both windows off; the caller's own cancellation is then only recorded.
internal sealed record LocalReplyWindows(TimeSpan? FirstText, TimeSpan? StallWindow, bool Enforce = true, double MsPerPromptChar = 0)
{
    internal TimeSpan? FirstTextFor(int promptChars) => Enforce && FirstText is { } t
        ? t + TimeSpan.FromMilliseconds(promptChars * MsPerPromptChar) : null;

    internal TimeSpan? Stall => Enforce ? StallWindow : null;
}

internal sealed class LocalReplyProgress
{
    internal int TextChunks { get; set; }
    internal long? FirstTextMs { get; set; }
    internal long? LongestGapMs { get; set; }
    internal bool FailedAbruptly { get; set; }
    internal LocalReplyPhase? WouldHaveStalledIn { get; private set; }
    internal long? WouldHaveStalledAtMs { get; private set; }

    internal void MarkWouldHaveStalled(LocalReplyPhase phase, long elapsedMs)
    {
        WouldHaveStalledIn = phase;
        WouldHaveStalledAtMs = elapsedMs;
    }
}

/// <summary>
/// Watches a loopback server while its reply forms: a listening port that now refuses connections
/// means the server went away, which a half-open stream alone would never show.
/// </summary>
internal sealed class LocalServerPresence
{
    private readonly CancellationTokenSource _done = new();

    internal int RefusalsToLose => 3;
    internal TimeSpan Interval => TimeSpan.FromMilliseconds(500);

    internal static LocalServerPresence? ForRequest(Uri address) =>
        address.IsLoopback ? new LocalServerPresence() : null;

    internal async Task<bool> IsRefused(Uri address, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _done.Token);
        using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try
        {
            await socket.ConnectAsync(address.Host, address.Port, linked.Token).ConfigureAwait(false);
            return false;
        }
        // A port that closes while the probe connects resets it instead of refusing it: the server went away all the same.
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.ConnectionRefused or SocketError.ConnectionReset)
        {
            return true;
        }
    }

    // Ends the watch without waiting out its probe interval; a watch still sleeping stops at its next probe.
    internal Task FinishWatchAsync(Uri address, Task watch)
    {
        _done.Cancel();
        Serilog.Log.Debug("Presence watch of {Host}:{Port} finished", address.Host, address.Port);
        return watch.IsCompleted ? watch : Task.CompletedTask;
    }
}
