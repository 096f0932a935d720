using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BraleRa.Core;

/// <summary>A handler's answer: the status, the JSON body, and what to run once it is sent.</summary>
public sealed record AgentResult(int Status, string Body, Func<Task>? After = null)
{
    public static AgentResult Ok<T>(T value) => new(200, ProtocolJson.Serialize(value));

    public static AgentResult Error(int status, string error) => new(status, ProtocolJson.Serialize(new ErrorResponse(error)));
}

/// <summary>
/// A small HTTP/1.1 server for one POST per connection, so that neither the agent nor the phone's library
/// needs ASP.NET. Connections from addresses that <c>allowRemote</c> refuses are dropped unanswered.
/// </summary>
public sealed class AgentHttpServer : IAsyncDisposable
{
    private const int MaxBody = 64 * 1024;
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(10);

    private readonly IReadOnlyCollection<string> _paths;
    private readonly Func<string, string, AgentResult> _handler;
    private readonly Func<IPAddress, bool> _allowRemote;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;

    public AgentHttpServer(IReadOnlyCollection<string> paths, Func<string, string, AgentResult> handler,
                           IPAddress address, int port, Func<IPAddress, bool> allowRemote)
    {
        _paths = paths;
        _handler = handler;
        _allowRemote = allowRemote;
        _listener = new TcpListener(address, port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Binds the port (a taken one throws <see cref="SocketException"/>) and starts serving.</summary>
    public void Start()
    {
        _listener.Start();
        _loop = AcceptAsync(_cts.Token);
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _listener.Stop();
        if (_loop is not null)
            try { await _loop; }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { }
        _cts.Dispose();
    }

    private async Task AcceptAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var client = await _listener.AcceptTcpClientAsync(token);
            _ = Task.Run(() => ServeAsync(client, token), CancellationToken.None);
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken token)
    {
        Func<Task>? after = null;
        using (client)
        {
            try
            {
                if (client.Client.RemoteEndPoint is not IPEndPoint remote || !_allowRemote(remote.Address))
                    return;
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
                limit.CancelAfter(ReadTimeout);
                var stream = client.GetStream();
                var request = await ReadAsync(stream, limit.Token);
                var result = request is not var (method, path, body) ? AgentResult.Error(400, "bad_request")
                    : method != "POST" || !_paths.Contains(path) ? AgentResult.Error(404, "not_found")
                    : Handle(path, body);
                after = result.After;
                var payload = Encoding.UTF8.GetBytes(result.Body);
                var head = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {result.Status} {(HttpStatusCode)result.Status}\r\nContent-Type: application/json; charset=utf-8\r\n" +
                    $"Content-Length: {payload.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(head, limit.Token);
                await stream.WriteAsync(payload, limit.Token);
            }
            catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
            {
                return;
            }
        }
        if (after is not null)
            try { await after(); }
            catch (Exception) { }   // the answer is sent; a failing action must not end the server
    }

    private AgentResult Handle(string path, string body)
    {
        try { return _handler(path, body); }
        catch (Exception) { return AgentResult.Error(500, "failed"); }
    }

    /// <summary>The request line and body, or null when it is not a well-formed request within the limits.</summary>
    private static async Task<(string Method, string Path, string Body)?> ReadAsync(Stream stream, CancellationToken token)
    {
        var buffer = new byte[MaxBody + 8 * 1024];
        var length = 0;
        int headEnd;
        while ((headEnd = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8)) < 0)
        {
            if (length == buffer.Length) return null;
            var read = await stream.ReadAsync(buffer.AsMemory(length), token);
            if (read == 0) return null;
            length += read;
        }
        var lines = Encoding.ASCII.GetString(buffer, 0, headEnd).Split("\r\n");
        if (lines[0].Split(' ') is not [var method, var target, _]) return null;
        var contentLength = 0;
        foreach (var line in lines.Skip(1))
            if (line.Split(':', 2) is [var name, var value] && name.Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                && (!int.TryParse(value, out contentLength) || contentLength is < 0 or > MaxBody))
                return null;
        var bodyStart = headEnd + 4;
        if (bodyStart + contentLength > buffer.Length) return null;
        while (length < bodyStart + contentLength)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length, bodyStart + contentLength - length), token);
            if (read == 0) return null;
            length += read;
        }
        var path = target.Split('?', 2)[0];
        return (method, path, Encoding.UTF8.GetString(buffer, bodyStart, contentLength));
    }
}
