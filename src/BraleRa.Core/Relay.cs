using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace BraleRa.Core;

/// <summary>What a relayed request reads and drives on the PC.</summary>
public interface IRelayTarget
{
    string Session { get; }
    string Name { get; }
    void Run(string action);
}

/// <summary>What the phone shows for a PC it reached, or failed to reach, through the relay.</summary>
public enum PcReading { Off, On, SignedIn, Locked, SignedOut }

/// <summary>A message between the phone and a PC, relayed verbatim by the service.</summary>
public sealed record RelayFrame(string Id, QrMessage Body);

/// <summary>
/// A sealed relay room. Both parties hold the key, derive the same room id, and a
/// PC and a phone sharing a room meet on the relay. The relay forwards sealed
/// messages and holds no key, so it can neither read nor forge one.
/// </summary>
public static class RelayCrypto
{
    public const int KeyLength = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// The secret arrives as base64, and a malformed one throws here. Every other key in this file
    /// is derived from the result under its own label.
    /// </summary>
    public static byte[] Key(string secret) => Derive(Convert.FromBase64String(secret), "bralera relay", KeyLength);

    /// <summary>
    /// This uses a different label from the seal key, so the room id the relay sees (32 hex
    /// characters from 16 bytes) gives nothing about the key that seals messages.
    /// </summary>
    public static string Room(byte[] key) => Convert.ToHexStringLower(Derive(key, "room", TagSize));

    public static QrMessage Seal<T>(byte[] key, string scope, T value)
    {
        // Each message gets a fresh random nonce, because one key seals many messages and AES-GCM
        // must never reuse a nonce under the same key.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var plain = Encoding.UTF8.GetBytes(ProtocolJson.Serialize(value));
        var data = new byte[plain.Length];
        var tag = new byte[TagSize];
        using var aes = new AesGcm(Derive(key, "seal", KeyLength), TagSize);
        // The scope is authenticated as associated data. A message sealed for one scope fails to
        // open under another, so a request cannot pass as a reply.
        aes.Encrypt(nonce, plain, data, tag, Encoding.UTF8.GetBytes(scope));
        return new QrMessage(nonce, tag, data);
    }

    public static T? Open<T>(byte[] key, string scope, QrMessage? message) where T : class
    {
        // Wrong nonce or tag sizes are turned away here, before AesGcm would throw on them.
        if (message is not { Nonce.Length: NonceSize, Tag.Length: TagSize, Data: not null })
            return null;
        var plain = new byte[message.Data.Length];
        try
        {
            using var aes = new AesGcm(Derive(key, "seal", KeyLength), TagSize);
            aes.Decrypt(message.Nonce, message.Data, message.Tag, plain, Encoding.UTF8.GetBytes(scope));
        }
        catch (CryptographicException)
        {
            // A failed tag gives null, the same as a malformed message. That covers a wrong key, a
            // wrong scope or altered bytes.
            return null;
        }
        return ProtocolJson.Deserialize<T>(Encoding.UTF8.GetString(plain));
    }

    public static string ReplyScope(string nonce) => "reply|" + nonce;

    private static byte[] Derive(byte[] key, string info, int length) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, key, length, salt: null, Encoding.UTF8.GetBytes(info));
}

/// <summary>
/// What the PC does with a relayed control frame. Only a fresh, in-window signal
/// from a paired phone may drive the PC.
/// </summary>
public sealed class RelayHandler
{
    private readonly IRelayTarget _target;
    private readonly TimeProvider _time;
    private readonly NonceCache _nonces;
    private readonly long _started;

    public RelayHandler(IRelayTarget target, TimeProvider? time = null)
    {
        _target = target;
        _time = time ?? TimeProvider.System;
        _nonces = new NonceCache(time ?? TimeProvider.System, Protocol.NonceLifetime);
        _started = (time ?? TimeProvider.System).GetUtcNow().ToUnixTimeSeconds();
    }

    public const string RequestScope = "request";

    /// <summary>The reply to send and the power action to run after delivering it.</summary>
    public (QrMessage Reply, string? Action)? Handle(byte[] key, QrMessage? message)
    {
        var request = RelayCrypto.Open<RelayRequest>(key, RequestScope, message);
        // The phone sends 32 hex characters. The cap keeps each cached nonce small.
        if (request is not { Nonce.Length: > 0 and <= 64 })
            return null;
        var now = _time.GetUtcNow().ToUnixTimeSeconds();
        // A new handler starts with an empty nonce cache, so a request stamped before it started
        // is refused rather than left replayable. The skew test bounds how long any request stays
        // usable.
        if (request.Ts < _started || Math.Abs(now - request.Ts) > (long)Protocol.MaxClockSkew.TotalSeconds)
            return null;
        // The nonce is spent only once the action is known to be valid. A replay of the same
        // request within the window fails here.
        if (!PowerActions.IsValid(request.Action) || !_nonces.TryUse(request.Nonce))
            return null;
        // The reply is sealed under the request's own nonce, so the phone can open only the reply
        // to the request it sent.
        var reply = RelayCrypto.Seal(key, RelayCrypto.ReplyScope(request.Nonce),
            new RelayReply(true, _target.Session, _target.Name));
        // Status asks for the reply alone. Any other action is handed back for the caller to run
        // once the reply is out.
        var follows = request.Action == PowerActions.Status ? null : request.Action;
        return (reply, follows);
    }
}

/// <summary>
/// The PC's side of the relay. For each enabled key it keeps a connection to that
/// key's room and answers each frame inside it. A phone is in no room of its own,
/// so nothing can enter or be enumerated; a frame sealed under a key appears in one
/// room only, and whoever knows the key is the only one who can be in that room.
/// </summary>
public sealed class RelayHost : IDisposable
{
    private readonly string _url;
    private readonly RelayHandler _handler;
    private readonly IRelayTarget _target;
    private const int MaxFrame = 8 * 1024;

    public RelayHost(string url, RelayHandler handler, IRelayTarget target)
    {
        _url = url;
        _handler = handler;
        _target = target;
    }

    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan ActionDelay { get; init; } = TimeSpan.FromSeconds(1);

    private readonly object _lock = new();
    private readonly Dictionary<string, CancellationTokenSource> _links = new();

    public void Update(RelaySettings settings)
    {
        lock (_lock)
        {
            // Rooms are keyed by derived id, so two entries with the same key bytes share one
            // connection and the first one wins. When the relay is disabled or there is no relay
            // url, there are no rooms.
            Dictionary<string, byte[]> wanted = settings.Enabled && _url.Length > 0
                ? settings.Keys.GroupBy(k => RelayCrypto.Room(k.Key)).ToDictionary(g => g.Key, g => g.First().Key)
                : new();
            // Links for rooms no longer wanted are cancelled. The rest keep running, so pushing
            // the same settings again opens no new connection.
            foreach (var room in _links.Keys.Except(wanted.Keys).ToList())
            {
                _links[room].Cancel();
                _links.Remove(room);
            }
            foreach (var (room, key) in wanted)
            {
                if (_links.ContainsKey(room))
                    continue;
                var cts = _links[room] = new CancellationTokenSource();
                _ = Task.Run(() => RunAsync(room, key, cts.Token));
            }
        }
    }

    /// <summary>
    /// Empty settings are disabled, so every link is cancelled.
    /// </summary>
    public void Dispose() => Update(new RelaySettings());

    private async Task RunAsync(string room, byte[] key, CancellationToken token)
    {
        var address = new Uri(_url.Replace("http", "ws", StringComparison.Ordinal) + "/pc/" + room);
        var delay = RetryDelay;
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var socket = new ClientWebSocket();
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(20);
                using (var limit = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // This caps the connect at 15 seconds. That timeout does not cancel the host's
                    // token, so it lands in the retry catch below instead of ending the loop.
                    limit.CancelAfter(TimeSpan.FromSeconds(15));
                    await socket.ConnectAsync(address, limit.Token);
                }
                // A connection that got through resets the backoff.
                delay = RetryDelay;
                while (await ReceiveAsync(socket, token) is { } text)
                {
                    var frame = ProtocolJson.Deserialize<RelayFrame>(text);
                    // A frame gets no answer at all if it does not parse, carries no id, or fails
                    // any check in the handler.
                    if (frame?.Id is null || _handler.Handle(key, frame.Body) is not (var reply, var action))
                        continue;
                    var bytes = Encoding.UTF8.GetBytes(ProtocolJson.Serialize(new RelayFrame(frame.Id, reply)));
                    // The reply goes out before the action runs, so an action that takes down the
                    // PC or its network does not cut off the answer.
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token);
                    if (action is not null)
                        _ = Task.Run(async () =>
                        {
                            // This is not tied to the room's token. Once the reply is sent, the
                            // action still runs even if the room is dropped in the meantime.
                            await Task.Delay(ActionDelay, CancellationToken.None);
                            _target.Run(action);
                        }, CancellationToken.None);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception) when (exception is WebSocketException or IOException
                or OperationCanceledException or HttpRequestException) { }
            // This is also reached when the relay closes the socket or sends a frame that is too
            // large or not text.
            try { await Task.Delay(delay, token); }
            catch (OperationCanceledException) { break; }
            // The delay doubles up to 60 seconds: 3, 6, 12, 24, 48, 60, then it stays at 60.
            delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 60));
        }
    }

    private static async Task<string?> ReceiveAsync(ClientWebSocket socket, CancellationToken token)
    {
        var buffer = new byte[MaxFrame];
        var length = 0;
        do
        {
            // Each part fills the buffer from where the last one ended. The loop stops before the
            // buffer is full, so the slice is never empty.
            var part = await socket.ReceiveAsync(buffer.AsMemory(length), token);
            // A close or binary message ends the connection.
            if (part.MessageType != WebSocketMessageType.Text)
                return null;
            length += part.Count;
            if (part.EndOfMessage)
                return Encoding.UTF8.GetString(buffer, 0, length);
        } while (length < MaxFrame);
        // A message that fills 8 KiB without ending closes the connection rather than growing the
        // buffer.
        return null;
    }
}

/// <summary>
/// The phone's side of the relay: one sealed request over HTTP, one sealed reply
/// back. There is no channel for a PC to open, so the PC cannot be asked for
/// anything and cannot be enumerated.
/// </summary>
public sealed class RelayClient
{
    /// <summary>
    /// There is no client-level timeout here, because each call sets its own 12-second limit.
    /// </summary>
    private static readonly HttpClient Shared = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly string _url;
    private readonly HttpClient _http;
    private readonly TimeProvider _time;

    public RelayClient(string url, HttpClient? http = null, TimeProvider? time = null)
    {
        _url = url;
        _http = http ?? Shared;
        _time = time ?? TimeProvider.System;
    }

    public bool Available => _url.Length > 0;

    public async Task<RelayReply?> SendAsync(string secret, string action, CancellationToken token = default)
    {
        if (!Available)
            return null;
        var key = RelayCrypto.Key(secret);
        var request = new RelayRequest(action, _time.GetUtcNow().ToUnixTimeSeconds(),
            Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)));
        var body = ProtocolJson.Serialize(RelayCrypto.Seal(key, RelayHandler.RequestScope, request));

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(TimeSpan.FromSeconds(12));
        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(_url + "/phone/" + RelayCrypto.Room(key), content, limit.Token);
            if (!response.IsSuccessStatusCode)
                return null;
            var text = await response.Content.ReadAsStringAsync(limit.Token);
            var message = ProtocolJson.Deserialize<QrMessage>(text);
            // A reply sealed for any other request nonce, or not sealed with this key, opens to
            // null.
            return RelayCrypto.Open<RelayReply>(key, RelayCrypto.ReplyScope(request.Nonce), message);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or WebException or SocketException) { return null; }
    }

    /// <summary>
    /// Null means no usable answer came back, so the PC reads as off. A session string not listed
    /// here still means the PC answered.
    /// </summary>
    public static PcReading Reading(RelayReply? reply) => reply?.Session switch
    {
        null => PcReading.Off,
        "signed_in" => PcReading.SignedIn,
        "locked" => PcReading.Locked,
        "signed_out" => PcReading.SignedOut,
        _ => PcReading.On,
    };
}
