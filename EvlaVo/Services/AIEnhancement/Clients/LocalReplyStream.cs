/*
 * Sends one chat request to a local AI endpoint and turns the answer into a LocalStreamedReply,
 * whether it arrives as a single JSON body or as an SSE or NDJSON stream. SendAsync owns a
 * cancellation source linked to the caller's token. The Clock arms a first-text window on that
 * source and rearms a stall window on every text chunk, and an optional presence watcher cancels
 * it when the server keeps refusing probes while no text arrives. Streamed bodies go through
 * ReadLinesAsync, which cuts bytes into lines and hands each one to the Assembler until it reports
 * the end. A cancellation of that source that the caller did not ask for surfaces as
 * ConnectionLostReason.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using EvlaVo.Helpers;

namespace EvlaVo.Services.AIEnhancement.Clients;

/// <summary>
/// Pairs the parsed reply with the raw body; WholeBody holds the full text only for a plain JSON
/// reply and is empty for a streamed one.
/// </summary>
internal sealed record LocalReplyResult(
    LocalStreamedReply Streamed,
    string WholeBody);

internal static class LocalReplyStream
{
    internal const string StreamErrorReason = "AI enhancement failed";
    /// <summary>
    /// Message of the LocalEndpointStreamException raised when this file's own timers or the
    /// presence watcher end the body read while the caller's token is still live.
    /// </summary>
    internal const string ConnectionLostReason = "Local AI connection lost";

    internal static async Task<LocalReplyResult> SendAsync(
        HttpClient http, HttpRequestMessage request, LocalStreamFraming framing,
        LocalReplyWindows windows, int promptChars, LocalReplyProgress progress,
        Func<HttpResponseMessage, CancellationToken, Task> ensureSuccess,
        Func<string, string, Exception> malformed, Func<string, Exception> streamError,
        CancellationToken ct)
    {
        // Every timer and the presence watcher cancel this linked source rather than ct, so
        // comparing the two tokens later tells an internal cut-off from the caller's own
        // cancellation.
        using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var clock = new Clock(stallCts, windows, progress);
        clock.Start(promptChars);
        // A silent endpoint is allowed to leave its first TTFT window unarmed; the overall caller cancellation stays bounded.
        Task? presenceWatch = null;
        // Declared outside the try so the finally block can end a watch that was started.
        LocalServerPresence? presence = null;
        Uri? address = null;
        // The presence watch runs only for SSE framing, and only when LocalServerPresence offers a
        // watch for the request's address.
        if (framing == LocalStreamFraming.Sse && request.RequestUri is { } sent
            && LocalServerPresence.ForRequest(sent) is { } watch)
        {
            presence = watch;
            address = sent;
            // Only while the answer is still forming: once text comes, the reasoning budget governs it.
            presenceWatch = Task.Run(() => WatchPresenceAsync(watch, sent, progress, stallCts, stallCts.Token), ct);
        }

        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body can be read
            // incrementally below; the stall token also bounds this wait, but the lost-connection
            // rewrapping further down surrounds only the body read.
            using var response = await http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stallCts.Token)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The failure's own text (a Busy reply's "every seat is in use") is the remedy and
                // must reach the caller verbatim. An unreadable body is left to the status-code message.
                string? body = null;
                try
                {
                    body = await response.Content.ReadAsStringAsync(stallCts.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is OperationCanceledException or IOException or HttpRequestException or InvalidOperationException)
                {
                    Logger.Debug("Could not read the Local AI failure body: {ErrorType}", ex.GetType().Name);
                }

                // ensureSuccess is expected to throw for a failed status; if it returns instead,
                // the throw below still keeps a failed response from being read as a reply and
                // passes along whatever body was read.
                await ensureSuccess(response, stallCts.Token).ConfigureAwait(false);
                throw malformed("ensureSuccess returned for an unsuccessful response", body ?? "");
            }

            // An application/json content type means the reply came as one object rather than a
            // stream, so it is read and parsed in one piece whatever the framing.
            if (IsWholeJson(response))
            {
                var body = await response.Content.ReadAsStringAsync(stallCts.Token).ConfigureAwait(false);
                // Length counts decoded characters, so this caps the body at 2,097,152 characters,
                // well under the 10 MiB byte cap that ReadLinesAsync applies to streams.
                if (body.Length > 2 * 1024 * 1024)
                {
                    throw malformed("reply larger than the response limit", body);
                }

                // Counts the arrived body as one text chunk, so progress records its first-text
                // time and the timer switches from the first-text window to the stall window.
                clock.OnProgress();
                JsonDocument document;
                try
                {
                    document = JsonDocument.Parse(body);
                }
                catch (JsonException)
                {
                    throw malformed("reply is not JSON", body);
                }

                // The using takes ownership only after parsing succeeds, so the document is
                // disposed on every exit below, including the malformed throws.
                using var parsed = document;
                var whole = document.RootElement;
                if (whole.ValueKind is not JsonValueKind.Object)
                    throw malformed("reply is not a JSON object", body);
                if (!whole.TryGetProperty("choices", out var choices)
                    || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
                    throw malformed("reply has no choice to read", whole.GetRawText());
                if (whole.TryGetProperty("error", out var error))
                    throw streamError(error.GetRawText());
                // Only the first choice is read, since the check above guarantees a non-empty
                // array.
                var choice = choices[0];
                if (choice.ValueKind is not JsonValueKind.Object)
                    throw malformed("choice is not an object", whole.GetRawText());
                // An absent or non-string finish_reason or content becomes null, and a null text
                // gives an empty reply whose content flag is false.
                var finish = choice.TryGetProperty("finish_reason", out var reason)
                    && reason.ValueKind == JsonValueKind.String ? reason.GetString() : null;
                var text = choice.TryGetProperty("message", out var message)
                    && message.ValueKind == JsonValueKind.Object
                    && message.TryGetProperty("content", out var content)
                    && content.ValueKind == JsonValueKind.String ? content.GetString() : null;
                // The reasoning flag is false and the thinking count zero here, because a
                // whole-body reply is not scanned for reasoning fields.
                return new LocalReplyResult(
                    new LocalStreamedReply(text ?? "", finish, text is not null, false, null, 0),
                    body);
            }

            // The assembler shares the clock, so each chunk it accepts rearms the stall window.
            var assembler = new Assembler(framing, clock, malformed, streamError);
            try
            {
                // Parse each line as soon as its terminator arrives; no event waits behind the rest of the reply.
                await using var content = await response.Content.ReadAsStreamAsync(stallCts.Token).ConfigureAwait(false);
                // Reading stops as soon as the assembler returns false at its completion marker;
                // nothing after that point is read.
                await ReadLinesAsync(content, assembler.OnLine, malformed, stallCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A model that stops mid-reply shows as a dropped connection, not a stall; the
                // caller sees that reason and the menu gets its one-click test instead of silence.
                if (stallCts.Token.IsCancellationRequested && !ct.IsCancellationRequested)
                {
                    throw new LocalEndpointStreamException(ConnectionLostReason);
                }

                throw;
            }
            catch (IOException) when (stallCts.Token.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // A cancelled read can also surface from the transport as an IOException, so the
                // same two-token test applies.
                throw new LocalEndpointStreamException(ConnectionLostReason);
            }
            catch (HttpRequestException hre) when (stallCts.Token.IsCancellationRequested
                                                   && !ct.IsCancellationRequested && ClosedBeforeReply(hre))
            {
                // HTTP/2's spelling of the same close: the IOException arrives wrapped.
                throw new LocalEndpointStreamException(ConnectionLostReason);
            }

            // Finish throws if no completion marker arrived, so a stream that just ends is
            // reported as malformed instead of being returned as a short reply.
            return new LocalReplyResult(assembler.Finish(), "");
        }
        catch (LocalEndpointStreamException)
        {
            // Failed already: the caller fails over now instead of waiting out the close timeout.
            progress.FailedAbruptly = true;
            // Only this exception type sets FailedAbruptly; every other exception passes through
            // this handler untouched.
            throw;
        }
        finally
        {
            // The finally runs on every exit path, so a started watch is handed back to its
            // presence object whether the reply succeeded or failed.
            if (presenceWatch is not null)
            {
                // presence and address are always assigned together with presenceWatch, so both are set
                // whenever presenceWatch is.
                await presence!.FinishWatchAsync(address!, presenceWatch).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Resolved on each access, so it uses whatever global Serilog logger is configured at that
    /// moment.
    /// </summary>
    private static Serilog.ILogger Logger => Serilog.Log.ForContext(typeof(LocalReplyStream));

    /// <summary>
    /// Matches a close that produced no status code, wraps an IOException and is classed as Unknown
    /// or ResponseEnded; the catch filter also requires the internal token to be cancelled and the
    /// caller's token not to be.
    /// </summary>
    private static bool ClosedBeforeReply(HttpRequestException ex) =>
        ex is { StatusCode: null, InnerException: IOException }
        && ex.HttpRequestError is HttpRequestError.Unknown or HttpRequestError.ResponseEnded;

    /// <summary>
    /// Probes the server once per Interval and cancels gone after RefusalsToLose consecutive
    /// refused probes during which TextChunks did not move; any new chunk between two probes resets
    /// the count.
    /// </summary>
    private static async Task WatchPresenceAsync(
        LocalServerPresence presence, Uri address, LocalReplyProgress progress,
        CancellationTokenSource gone, CancellationToken stop)
    {
        try
        {
            var refusals = 0;
            var chunksSeen = progress.TextChunks;
            while (refusals < presence.RefusalsToLose)
            {
                await Task.Delay(presence.Interval, stop).ConfigureAwait(false);
                var refused = await presence.IsRefused(address, stop).ConfigureAwait(false);
                var chunks = progress.TextChunks;
                // With RefusalsToLose of 3, two refused probes, then a refused probe that follows
                // a new chunk, then one more refused probe leave the count at 1 rather than 3.
                refusals = refused && chunks == chunksSeen ? refusals + 1 : 0;
                chunksSeen = chunks;
            }

            // Cancelling the shared source ends the HTTP read, which SendAsync reports as a lost
            // connection because the caller's token is untouched.
            gone.Cancel();
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
        catch (Exception ex) // A failed probe is never evidence of a removed server; the reply's own outcome stands.
        {
            Logger.Debug("Local server presence check stopped: {ErrorType}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Compares only the media type, so parameters such as charset do not matter, and the
    /// comparison ignores case.
    /// </summary>
    private static bool IsWholeJson(HttpResponseMessage response) =>
        string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Calls onLine with every text line, the last unterminated one included. Bounded in total, so
    /// one oversized "line" cannot hold an unlimited reply in memory.
    /// </summary>
    internal static async Task ReadLinesAsync(
        Stream stream, Func<string, bool> onLine, Func<string, string, Exception> malformed,
        CancellationToken ct)
    {
        // Lines are split on raw bytes before UTF-8 decoding; the newline byte never occurs inside
        // a multibyte UTF-8 sequence, so a character cut across two reads is rejoined in line
        // before it is decoded.
        var buffer = new byte[16 * 1024];
        using var line = new MemoryStream();
        var total = 0L;
        while (true)
        {
            var read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            total += read;
            // The cap counts every byte received, terminators included, so many short lines are
            // bounded just as one long line is.
            if (total > 10 * 1024 * 1024)
                throw malformed("reply larger than the response limit", "");
            if (!Feed(buffer, read, line, onLine))
            {
                // Any unterminated remainder is dropped here, since the assembler has already seen
                // its end.
                return;
            }
        }

        // A last line without a trailing newline is still delivered; its return value is ignored
        // because no input remains.
        if (line.Length > 0)
        {
            onLine(TakeLine(line));
        }
    }

    /// <summary>False once onLine signals its own end; the rest is discarded either way.</summary>
    private static bool Feed(byte[] buffer, int read, MemoryStream line, Func<string, bool> onLine)
    {
        var span = buffer.AsSpan(0, read);
        while (!span.IsEmpty)
        {
            // For a read of "ab\ncd", this delivers "ab" joined to any bytes already pending, then
            // keeps "cd" in line for the next read.
            var end = span.IndexOf((byte)'\n');
            if (end < 0)
            {
                line.Write(span);
                return true;
            }

            line.Write(span[..end]);
            span = span[(end + 1)..];
            if (!onLine(TakeLine(line)))
            {
                return false;
            }
        }

        return true;
    }

    private static string TakeLine(MemoryStream line)
    {
        // GetBuffer avoids a copy but can be longer than the data, so only Length bytes are
        // decoded; SetLength(0) then reuses the same buffer for the next line.
        var text = Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length);
        line.SetLength(0);
        // Drops the carriage return of a CRLF terminator.
        return text.EndsWith('\r') ? text[..^1] : text;
    }


    /// <summary>
    /// The answer's time budget for streamed replies: a first-text window from the send, then a
    /// stall window rearmed by every chunk.
    /// </summary>
    private sealed class Clock(
        CancellationTokenSource stallCts, LocalReplyWindows windows, LocalReplyProgress progress)
    {
        /// <summary>
        /// Started once in Start and never reset, so every time below is measured from the send.
        /// </summary>
        private readonly Stopwatch _sinceSend = new();
        private long _lastProgressMs;

        internal LocalReplyPhase Phase { get; private set; } = LocalReplyPhase.FirstText;

        internal long SinceSendMs => _sinceSend.ElapsedMilliseconds;

        internal void Start(int promptChars)
        {
            _sinceSend.Start();
            // When windows are not enforced, any cancellation of the source, including one passed
            // through from the caller's token, is recorded on progress with the phase and elapsed
            // time at that moment.
            if (!windows.Enforce)
            {
                stallCts.Token.Register(() =>
                    progress.MarkWouldHaveStalled(Phase, _sinceSend.ElapsedMilliseconds));
            }

            // FirstTextFor sets the window from the prompt length; a null result leaves the source
            // without a timer until the first chunk.
            if (windows.FirstTextFor(promptChars) is { } wait)
            {
                stallCts.CancelAfter(wait);
            }
        }

        internal void OnProgress()
        {
            var now = _sinceSend.ElapsedMilliseconds;
            // With chunks at 1200, 1500 and 2300 ms after the send, FirstTextMs is 1200 and
            // LongestGapMs ends at 800.
            if (progress.TextChunks == 0)
            {
                progress.FirstTextMs = now;
            }
            else
            {
                progress.LongestGapMs = Math.Max(progress.LongestGapMs ?? 0, now - _lastProgressMs);
            }

            _lastProgressMs = now;
            progress.TextChunks++;
            // CancelAfter replaces any earlier timer on the source, so each chunk restarts the
            // full stall window from now, and a later cancellation is tagged BetweenChunks.
            Phase = LocalReplyPhase.BetweenChunks;
            // With no stall window the timer is switched off.
            stallCts.CancelAfter(windows.Stall ?? Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Sorts a streamed reply's lines into its text, how it finished, and whether it carried any at
    /// all. SSE completes at a finish_reason or the data: [DONE] sentinel; NDJSON completes at its done:true line.
    /// </summary>
    private sealed class Assembler(
        LocalStreamFraming framing, Clock clock,
        Func<string, string, Exception> malformed, Func<string, Exception> streamError)
    {
        private readonly StringBuilder _content = new();
        private string? _finish;
        /// <summary>
        /// Set whenever a content field was present, even null or empty, unlike _content, which
        /// only grows with non-empty text.
        /// </summary>
        private bool _contentSeen;
        private bool _reasoningSeen;
        private bool _complete;
        /// <summary>
        /// The NDJSON done line, cloned so it outlives its parsed document.
        /// </summary>
        private JsonElement? _final;
        /// <summary>
        /// Sum of thinking lengths measured on raw JSON text, escapes included.
        /// </summary>
        private int _thinkingRawChars;

        /// <summary>
        /// Returns false once the reply has reached its end and reading should stop.
        /// </summary>
        internal bool OnLine(string line) =>
            framing == LocalStreamFraming.Sse ? OnSseLine(line) : OnNdjsonLine(line);

        internal LocalStreamedReply Finish()
        {
            // Completion is set by a finish_reason, by [DONE] or by a done:true line; without one
            // the stream counts as cut short.
            if (!_complete)
            {
                throw malformed("stream ended before its completion marker", "");
            }

            return new LocalStreamedReply(_content.ToString(), _finish, _contentSeen, _reasoningSeen, _final, _thinkingRawChars);
        }

        private bool OnSseLine(string line)
        {
            // Blank lines separate events and lines starting with a colon are comments, so both
            // are skipped.
            if (line.Length == 0 || line[0] == ':')
            {
                return true;
            }

            if (line.StartsWith("error:", StringComparison.Ordinal))
            {
                throw streamError(line);
            }

            if (!line.StartsWith("data:", StringComparison.Ordinal))
            {
                // The other standard event-stream fields carry nothing this reader needs; any
                // other line means the body is not an event stream at all.
                if (line.StartsWith("event:", StringComparison.Ordinal) ||
                    line.StartsWith("id:", StringComparison.Ordinal) ||
                    line.StartsWith("retry:", StringComparison.Ordinal))
                {
                    return true;
                }

                throw malformed("not an event stream", line);
            }

            // Skipping the five characters of "data:" and trimming accepts both "data: {...}" and
            // "data:{...}".
            var data = line.AsSpan(5).Trim();
            if (data.SequenceEqual("[DONE]".AsSpan()))
            {
                // [DONE] both completes the reply and stops reading.
                _complete = true;
                return false;
            }

            using var doc = ParseLine(data.ToString());
            var root = doc.RootElement;
            if (root.ValueKind is not JsonValueKind.Object)
                throw malformed("event is not a JSON object", data.ToString());
            if (root.TryGetProperty("error", out _))
            {
                throw streamError(data.ToString());
            }

            // An event whose first choice is missing or not an object is skipped rather than
            // rejected.
            if (!root.TryGetProperty("choices", out var choices)
                || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0
                || choices[0].ValueKind is not JsonValueKind.Object)
            {
                return true;
            }

            var choice = choices[0];
            var progressed = false;
            if (choice.TryGetProperty("delta", out var delta) && delta.ValueKind == JsonValueKind.Object)
            {
                if (delta.TryGetProperty("content", out var content))
                {
                    if (content.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
                        throw malformed("content is not text", data.ToString());
                    // A null or empty delta still marks content as seen, but only non-empty text
                    // counts as progress.
                    _contentSeen = true;
                    if (content.GetString() is { Length: > 0 } text)
                    {
                        _content.Append(text);
                        progressed = true;
                    }
                }

                // Reasoning text is not stored; a non-empty reasoning_content or reasoning only
                // flags reasoning and rearms the stall window.
                if (HasText(delta, "reasoning_content") || HasText(delta, "reasoning"))
                {
                    _reasoningSeen = true;
                    progressed = true;
                }
            }

            if (progressed)
            {
                clock.OnProgress();
            }

            // A finish_reason completes the reply but returns true, so reading goes on until
            // [DONE] or the end of the stream.
            if (choice.TryGetProperty("finish_reason", out var reason) && reason.ValueKind == JsonValueKind.String)
            {
                _finish = reason.GetString();
                _complete = true;
            }

            return true;
        }

        /// <summary>
        /// Ollama's format: one JSON object per line. The done:true line ends the reply and is kept whole.
        /// </summary>
        private bool OnNdjsonLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return true;
            }

            using var doc = ParseLine(line);
            var root = doc.RootElement;
            if (root.ValueKind is not JsonValueKind.Object)
                throw malformed("line is not a JSON object", line);
            if (root.TryGetProperty("error", out _))
            {
                throw streamError(line);
            }

            var progressed = false;
            if (root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.Object)
            {
                if (message.TryGetProperty("content", out var content))
                {
                    // String or null is Ollama's two content shapes; anything else is a new format this client does not understand.
                    if (content.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
                        throw malformed("content is not text", line);
                    _contentSeen = true;
                    if (content.GetString() is { Length: > 0 } text)
                    {
                        _content.Append(text);
                        progressed = true;
                    }
                }

                if (message.TryGetProperty("thinking", out var thinking)
                    && thinking.ValueKind == JsonValueKind.String)
                {
                    // GetRawText includes the quotes and any escapes, so a thinking value holding
                    // a, an escaped newline and b is 6 raw characters and counts 4, one more than
                    // its decoded length.
                    var thinkingChars = thinking.GetRawText().Length - 2;
                    if (thinkingChars > 0)
                    {
                        _thinkingRawChars += thinkingChars;
                        _reasoningSeen = true;
                        progressed = true;
                    }
                }
            }

            if (progressed)
            {
                clock.OnProgress();
            }

            if (root.TryGetProperty("done", out var done) && done.ValueKind == JsonValueKind.True)
            {
                // Clone is needed because doc is disposed when this method returns.
                _final = root.Clone();
                if (root.TryGetProperty("done_reason", out var reason) && reason.ValueKind == JsonValueKind.String)
                    _finish = reason.GetString();
                _complete = true;
                // The done line stops reading, so anything after it is ignored.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both framings use this, so any line that fails to parse is reported as malformed
        /// together with its text.
        /// </summary>
        private JsonDocument ParseLine(string json)
        {
            try
            {
                return JsonDocument.Parse(json);
            }
            catch (JsonException)
            {
                throw malformed("event is not JSON", json);
            }
        }

        /// <summary>
        /// A raw length above 2 means a string with at least one character between its quotes,
        /// checked without decoding the value.
        /// </summary>
        private static bool HasText(JsonElement delta, string name) =>
            delta.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
            && value.GetRawText().Length > 2;
    }
}
