/*
 * The constructor starts the listener and a background accept loop; each accepted connection is
 * read to the end of its headers plus any Content-Length body, appended to Requests, then handed
 * to the script with its stream. The server never closes a connection itself: StopListening only
 * stops accepting new ones, and Dispose stops the listener and disposes every accepted client.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace EvlaVo.Tests.AIEnhancement;

// A one-port HTTP/1.1 server on 127.0.0.1 that hands each request to a script writing the raw reply,
// so a test can stream, stall, or drop its listening socket mid-reply.
internal sealed class RawHttpServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, read back in the constructor to build Url.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<TcpClient> _clients = [];
    internal readonly List<string> Requests = [];

    internal RawHttpServer(Func<string, Stream, Task> respond)
    {
        _listener.Start();
        Url = new Uri($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/");
        // Stopping the listener makes AcceptTcpClientAsync throw SocketException or
        // ObjectDisposedException, which ends the loop silently.
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    lock (_clients) _clients.Add(client);
                    // Not awaited, so a slow or stalled script does not block accepting the next
                    // connection.
                    _ = ServeAsync(client.GetStream(), respond);
                }
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
            }
        });
    }

    internal Uri Url { get; }

    internal void StopListening() => _listener.Stop();

    internal static async Task Write(Stream s, string text)
    {
        await s.WriteAsync(Encoding.UTF8.GetBytes(text));
        await s.FlushAsync();
    }

    internal static string Head(string contentType, long? length = null) =>
        $"HTTP/1.1 200 OK\r\nContent-Type: {contentType}\r\n{(length is { } n ? $"Content-Length: {n}\r\n" : "")}Connection: close\r\n\r\n";

    private async Task ServeAsync(Stream s, Func<string, Stream, Task> respond)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        // Reads one byte at a time so nothing past the blank line is consumed and the body read
        // below starts exactly there; bytes are cast to char, so headers are taken as ASCII.
        while (!head.ToString().EndsWith("\r\n\r\n"))
        {
            // The client closing before the headers end drops the request without calling the
            // script.
            if (await s.ReadAsync(one) == 0) return;
            head.Append((char)one[0]);
        }
        // A request with no Content-Length header is taken to have an empty body.
        var length = Regex.Match(head.ToString(), @"Content-Length: (\d+)", RegexOptions.IgnoreCase) is { Success: true } m ? int.Parse(m.Groups[1].Value) : 0;
        var body = new byte[length];
        await s.ReadExactlyAsync(body);
        var request = head + Encoding.UTF8.GetString(body);
        // Locked because several connections can be served at once.
        lock (Requests) Requests.Add(request);
        await respond(request, s);
    }

    public void Dispose()
    {
        _listener.Stop();
        lock (_clients) _clients.ForEach(c => c.Dispose());
    }
}
