// A small working replacement for BraleRa's relay server, which is not part of this repository. It listens
// on loopback, on the port it is given: a PC joins /pc/{room} as a WebSocket; a POST to /phone/{room}
// goes to that room's PC as RelayFrame(a new id, the body) and is answered with the body of the frame that
// comes back with the same id. An empty room gets 404, no answer in time 504.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using BraleRa.Core;

namespace BraleRa.Stubs;

public sealed class StandInRelay : IAsyncDisposable
{
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(10);

    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, WebSocket> _rooms = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<QrMessage>> _waiting = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _send = new(1);
    private Task? _loop;

    public StandInRelay(int port)
    {
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
    }

    public string Url { get; }

    public void Start()
    {
        _listener.Start();
        _loop = AcceptAsync();
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _listener.Close();
        if (_loop is not null)
            try { await _loop; }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { }
    }

    private async Task AcceptAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            var context = await _listener.GetContextAsync();
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        var parts = context.Request.Url!.AbsolutePath.Trim('/').Split('/');
        try
        {
            if (parts is ["pc", var room] && context.Request.IsWebSocketRequest)
                await JoinAsync(room, (await context.AcceptWebSocketAsync(null)).WebSocket);
            else if (parts is ["phone", var target] && context.Request.HttpMethod == "POST")
                await ForwardAsync(target, context);
            else
                Reply(context, 404, "");
        }
        catch (Exception e) when (e is WebSocketException or HttpListenerException or IOException or ObjectDisposedException) { }
    }

    /// <summary>Holds the PC's socket for its room and completes each request its answers name.</summary>
    private async Task JoinAsync(string room, WebSocket socket)
    {
        _rooms[room] = socket;
        try
        {
            var buffer = new byte[16 * 1024];
            while (socket.State == WebSocketState.Open && !_cts.IsCancellationRequested)
            {
                var length = 0;
                ValueWebSocketReceiveResult part;
                do
                {
                    part = await socket.ReceiveAsync(buffer.AsMemory(length), _cts.Token);
                    length += part.Count;
                } while (!part.EndOfMessage && length < buffer.Length);
                if (part.MessageType == WebSocketMessageType.Close) break;
                var frame = ProtocolJson.Deserialize<RelayFrame>(Encoding.UTF8.GetString(buffer, 0, length));
                if (frame?.Id is not null && _waiting.TryRemove(frame.Id, out var waiter))
                    waiter.TrySetResult(frame.Body);
            }
        }
        catch (OperationCanceledException) { }
        finally { _rooms.TryRemove(KeyValuePair.Create(room, socket)); }
    }

    private async Task ForwardAsync(string room, HttpListenerContext context)
    {
        string body;
        using (var reader = new StreamReader(context.Request.InputStream))
            body = await reader.ReadToEndAsync();
        if (!_rooms.TryGetValue(room, out var socket) || ProtocolJson.Deserialize<QrMessage>(body) is not { } message)
        {
            Reply(context, 404, "");
            return;
        }
        var id = Guid.NewGuid().ToString("N");
        var answer = _waiting[id] = new TaskCompletionSource<QrMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            var frame = Encoding.UTF8.GetBytes(ProtocolJson.Serialize(new RelayFrame(id, message)));
            await _send.WaitAsync();
            try { await socket.SendAsync(frame, WebSocketMessageType.Text, true, _cts.Token); }
            finally { _send.Release(); }
            var reply = await answer.Task.WaitAsync(AnswerTimeout);
            Reply(context, 200, ProtocolJson.Serialize(reply));
        }
        catch (TimeoutException)
        {
            Reply(context, 504, "");
        }
        finally { _waiting.TryRemove(id, out _); }
    }

    private static void Reply(HttpListenerContext context, int status, string body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}

/// <summary>Stand-in for what the sign-in service's RelayTarget does on Windows: it reports the session and
/// machine name it is given and records each action it is asked to run.</summary>
public sealed class StandInRelayTarget : IRelayTarget
{
    public string Session { get; set; } = "signed_in";
    public string Name { get; set; } = Environment.MachineName;
    public List<string> Runs { get; } = [];

    public void Run(string action)
    {
        lock (Runs) Runs.Add(action);
    }
}
