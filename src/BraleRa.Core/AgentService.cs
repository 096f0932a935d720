using System.Net;

namespace BraleRa.Core;

/// <summary>What the QR pairing asks of the PC's user session: whose account it is, and the sign-in enrolment.</summary>
public interface IQrHost
{
    string Account { get; }

    /// <summary>Windows Hello is the only way in: the account has no password a phone could send.</summary>
    bool HelloOnly { get; }

    bool EnrollSignIn(string clientId, string name, byte[] key);
}

/// <summary>
/// The PC's agent: pairing by code (/pair) and QR (/qr), signed commands (/command) and the discovery answer.
/// </summary>
public sealed class AgentService(
    string id,
    Func<string> name,
    Func<IReadOnlyList<string>> macs,
    PairedClientStore clients,
    PairingCodeManager pairing,
    IPowerActions power,
    TimeProvider? time,
    IGameHost games,
    QrPairingManager qr,
    IQrHost qrHost,
    Func<bool> onWifiOnly,
    Action onPhone)
{
    public static readonly IReadOnlyCollection<string> Paths = ["/pair", "/qr", "/command"];

    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly NonceCache _nonces = new(time ?? TimeProvider.System, Protocol.NonceLifetime);

    /// <summary>A phone was paired, by code or QR.</summary>
    public event EventHandler<PairedClient>? DevicePaired;

    /// <summary>The discovery answer; a phone looking the PC up may want its screen on.</summary>
    public byte[] Announce(int httpPort)
    {
        onPhone();
        return DiscoveryMessages.SerializeReply(new DiscoveryReply(1, id, name(), httpPort, macs()));
    }

    public AgentResult Handle(string path, string body) => path switch
    {
        "/pair" => Pair(ProtocolJson.Deserialize<PairRequest>(body)),
        "/qr" => PairQr(ProtocolJson.Deserialize<QrMessage>(body)),
        _ => Command(ProtocolJson.Deserialize<CommandRequest>(body)),
    };

    private AgentResult Pair(PairRequest? request)
    {
        if (request?.ClientName is null || !pairing.TryUse(request.Code)) return Refused();
        var (_, response) = AddClient(request.ClientName);
        return AgentResult.Ok(response);
    }

    private AgentResult PairQr(QrMessage? message)
    {
        if (message is null || qr.TryRedeem(message) is not var (secret, request)) return Refused();
        var (client, response) = AddClient(request.ClientName);
        var enrolled = qrHost.EnrollSignIn(client.Id, client.Name, QrCrypto.SignInKey(secret));
        return AgentResult.Ok(QrCrypto.Seal(secret, "answer", new QrAnswer(response, qrHost.Account, enrolled, qrHost.HelloOnly)));
    }

    private (PairedClient, PairResponse) AddClient(string clientName)
    {
        var client = new PairedClient(Guid.NewGuid().ToString(), clientName, _time.GetUtcNow(), CommandSigner.NewSecret());
        clients.Add(client);
        DevicePaired?.Invoke(this, client);
        return (client, new PairResponse(id, name(), macs(), client.Secret, client.Id));
    }

    private AgentResult Command(CommandRequest? request)
    {
        if (request?.Action is null || request.Nonce is null || clients.Find(request.ClientId) is not { } client
            || !CommandSigner.Verify(client.Secret, request.Action, request.Ts, request.Nonce, request.ClientId, request.Sig)
            || Math.Abs(_time.GetUtcNow().ToUnixTimeSeconds() - request.Ts) > (long)Protocol.MaxClockSkew.TotalSeconds
            || !_nonces.TryUse(request.Nonce))
            return Refused();

        Func<Task>? after = request.Action switch
        {
            PowerActions.Shutdown => power.ShutdownAsync,
            PowerActions.Restart => power.RestartAsync,
            PowerActions.Sleep => power.SleepAsync,
            PowerActions.Lock => power.LockAsync,
            _ => null,
        };
        if (request.Action == PowerActions.Status)
            return AgentResult.Ok(new CommandResponse(true, PowerActions.Status, Wifi: onWifiOnly()));
        if (after is not null)
            return new AgentResult(200, ProtocolJson.Serialize(new CommandResponse(true, request.Action)), after);
        return GameActions.IsValid(request.Action)
            ? GameActions.Handle(games, request.Action)
            : AgentResult.Error(400, "bad_request");
    }

    private static AgentResult Refused() => AgentResult.Error(401, "unauthorized");
}

/// <summary>The agent on the network: its HTTP server on TCP and its discovery answer on UDP, for LAN addresses only.</summary>
public sealed class AgentHost : IAsyncDisposable
{
    private readonly AgentHttpServer _http;
    private readonly DiscoveryResponder _discovery;

    /// <summary>Binds both ports; a taken one throws <see cref="System.Net.Sockets.SocketException"/>.</summary>
    public AgentHost(AgentService agent, int httpPort = Protocol.AgentPort, int discoveryPort = Protocol.DiscoveryPort)
    {
        _http = new AgentHttpServer(AgentService.Paths, agent.Handle, IPAddress.Any, httpPort, NetworkInfo.IsLanAddress);
        _http.Start();
        try
        {
            _discovery = new DiscoveryResponder(IPAddress.Any, discoveryPort, () => agent.Announce(HttpPort), NetworkInfo.IsLanAddress);
        }
        catch
        {
            _http.DisposeAsync().AsTask().Wait();
            throw;
        }
        _discovery.Start();
    }

    public int HttpPort => _http.Port;
    public int DiscoveryPort => _discovery.Port;

    public async ValueTask DisposeAsync()
    {
        await _discovery.DisposeAsync();
        await _http.DisposeAsync();
    }
}
