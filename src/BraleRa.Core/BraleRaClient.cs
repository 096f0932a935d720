using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BraleRa.Core;

/// <summary>A refusal from the PC, or the client's own <c>unreachable</c> and <c>invalid_response</c>.</summary>
public sealed class BraleRaException(string error, string? message = null, Exception? inner = null)
    : Exception(message ?? error, inner)
{
    public string Error { get; } = error;
}

/// <summary>The phone's side of the agent's HTTP transport: one POST, one JSON answer.</summary>
public sealed class BraleRaClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _owned;
    private readonly TimeProvider _time;

    public BraleRaClient(HttpClient? http, TimeProvider? time = null)
    {
        _owned = http is null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        _time = time ?? TimeProvider.System;
    }

    public Task<PairResponse> PairAsync(string address, int port, string clientName, string code,
                                        CancellationToken cancellationToken = default) =>
        PostAsync<PairResponse>(address, port, "/pair",
            ProtocolJson.Serialize(new PairRequest(clientName, code)), cancellationToken);

    public Task<CommandResponse> SendAsync(string address, int port, string clientId, string secret, string action,
                                           CancellationToken cancellationToken = default) =>
        SendAsync<CommandResponse>(address, port, clientId, secret, action, cancellationToken);

    /// <summary>Signs <paramref name="action"/> with the pairing secret and posts it to /command.</summary>
    public Task<T> SendAsync<T>(string address, int port, string clientId, string secret, string action,
                                CancellationToken cancellationToken = default) where T : class =>
        PostAsync<T>(address, port, "/command",
            ProtocolJson.Serialize(CommandSigner.CreateRequest(clientId, secret, action, _time)), cancellationToken);

    public async Task<T> PostAsync<T>(string address, int port, string path, string body,
                                      CancellationToken cancellationToken = default) where T : class
    {
        var url = new UriBuilder(Uri.UriSchemeHttp, address, port, path).Uri;
        string text;
        HttpStatusCode status;
        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(url, content, cancellationToken);
            status = response.StatusCode;
            text = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (OperationCanceledException e) when (!cancellationToken.IsCancellationRequested)
        {
            throw new BraleRaException("unreachable", null, e);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or SocketException)
        {
            throw new BraleRaException("unreachable", null, e);
        }
        if (status != HttpStatusCode.OK)
            throw new BraleRaException(ProtocolJson.Deserialize<ErrorResponse>(text)?.Error ?? "invalid_response");
        return ProtocolJson.Deserialize<T>(text) ?? throw new BraleRaException("invalid_response");
    }

    /// <summary>Broadcasts a discovery probe and collects the PCs that answer until the timeout.</summary>
    public static async Task<IReadOnlyList<DiscoveredPc>> DiscoverAsync(TimeSpan timeout, IPEndPoint? endpoint = null,
                                                                      CancellationToken cancellationToken = default)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        UdpSockets.DisableConnectionReset(udp);
        await udp.SendAsync(DiscoveryMessages.RequestBytes,
            endpoint ?? new IPEndPoint(IPAddress.Broadcast, Protocol.DiscoveryPort), cancellationToken);
        var found = new List<DiscoveredPc>();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        while (true)
        {
            UdpReceiveResult received;
            try { received = await udp.ReceiveAsync(limit.Token); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { break; }
            catch (SocketException) { continue; }
            if (DiscoveryMessages.TryParseReply(received.Buffer, out var reply) && found.All(f => f.Info.Id != reply!.Id))
                found.Add(new DiscoveredPc(received.RemoteEndPoint.Address, reply!));
        }
        return found;
    }

    public void Dispose()
    {
        if (_owned) _http.Dispose();
    }
}

/// <summary>Wakes a PC by broadcasting a magic packet for each of its MACs.</summary>
public static class WakeOnLan
{
    public const int Port = 9;

    /// <summary>Where the packets go: the LAN's broadcast address on port 9, unless set to another.</summary>
    public static IPEndPoint Endpoint { get; set; } = new(IPAddress.Broadcast, Port);

    public static async Task SendAsync(IEnumerable<string> macs, CancellationToken cancellationToken = default)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        foreach (var mac in macs)
            if (MacAddress.TryParse(mac, out var bytes))
                await udp.SendAsync(MagicPacket.Build(bytes), Endpoint, cancellationToken);
    }
}
