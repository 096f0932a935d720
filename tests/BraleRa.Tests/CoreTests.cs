/*
 * Tests for the core pieces: UDP discovery, the sign-in service behind its HTTP server, relay
 * message handling, the phone's PC store, client error mapping and Wake-on-LAN. Servers bind to
 * port 0 on loopback, so the system picks a free port, which is then read back. xUnit makes a new
 * SignInTests instance per test, so each test gets its own folder, enrolled key, server and client
 * through InitializeAsync, all torn down in DisposeAsync.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using BraleRa.Core;
using BraleRa.Stubs;

namespace BraleRa.Tests;

public class DiscoveryTests
{
    [Fact]
    public async Task DiscoverAsync_FindsTheResponderOnLoopback()
    {
        // The MAC list mixes a valid entry with junk; the test expects only the parseable MAC to
        // reach the phone.
        var reply = new DiscoveryReply(1, "pc-1", "DESK", 47391, ["00-11-22-33-44-55", "not a mac"]);
        await using var responder = new DiscoveryResponder(IPAddress.Loopback, 0,
            () => DiscoveryMessages.SerializeReply(reply), _ => true);
        responder.Start();

        var found = await BraleRaClient.DiscoverAsync(TimeSpan.FromSeconds(1),
            new IPEndPoint(IPAddress.Loopback, responder.Port));

        var pc = Assert.Single(found);
        Assert.Equal(IPAddress.Loopback, pc.Address);
        Assert.Equal(("pc-1", "DESK", 47391), (pc.Info.Id, pc.Info.Name, pc.Info.Port));
        Assert.Equal(["00-11-22-33-44-55"], pc.Info.Macs);
    }

    [Fact]
    public async Task DiscoverAsync_IgnoresARefusedRemoteAndAnOffProtocolReply()
    {
        // This responder's filter returns false, so it answers nobody.
        await using var refusing = new DiscoveryResponder(IPAddress.Loopback, 0,
            () => DiscoveryMessages.SerializeReply(new DiscoveryReply(1, "pc", "", 1, [])), _ => false);
        // This one answers, but with 2 instead of 1 as the reply's first field; the client is
        // expected to drop it, so both searches find nothing within 300 ms.
        await using var foreign = new DiscoveryResponder(IPAddress.Loopback, 0,
            () => DiscoveryMessages.SerializeReply(new DiscoveryReply(2, "pc", "", 1, [])), _ => true);
        refusing.Start();
        foreign.Start();

        Assert.Empty(await BraleRaClient.DiscoverAsync(TimeSpan.FromMilliseconds(300), new IPEndPoint(IPAddress.Loopback, refusing.Port)));
        Assert.Empty(await BraleRaClient.DiscoverAsync(TimeSpan.FromMilliseconds(300), new IPEndPoint(IPAddress.Loopback, foreign.Port)));
    }
}

public class SignInTests : IAsyncLifetime
{
    private readonly TempFolder _folder = new();
    /// <summary>
    /// Session starts as locked, which StateAsync later reports. Delivered credentials read
    /// .\alice, a NUL, then the password, as StandInSignInTarget joins them.
    /// </summary>
    private readonly StandInSignInTarget _target = new(@".\alice", "secret") { Session = "locked" };
    private readonly string _clientId = Guid.NewGuid().ToString();
    /// <summary>
    /// A random 32-byte key serves as the phone's enrolled sign-in key for this test instance.
    /// </summary>
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    private SignInService _service = null!;
    private AgentHttpServer _server = null!;
    private SignInClient _client = null!;
    private readonly BraleRaClient _http = new(null);

    public Task InitializeAsync()
    {
        _service = new SignInService(_folder.File("phones.json"), _target);
        // Enroll accepts this GUID client id; the restart test shows a non-GUID id is refused.
        Assert.True(_service.Enroll(_clientId, "Phone", _key));
        _server = new AgentHttpServer(SignInService.Paths, _service.Handle, IPAddress.Loopback, 0, _ => true);
        _server.Start();
        // A zero RetryDelay removes any wait between attempts made by the client.
        _client = new SignInClient(_http) { Port = _server.Port, RetryDelay = TimeSpan.Zero };
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _http.Dispose();
        _folder.Dispose();
    }

    /// <summary>
    /// Builds a profile for .\alice with the enrolled key, optionally for another client id.
    /// </summary>
    private SignInProfile Profile(string password, string? clientId = null) =>
        new(clientId ?? _clientId, _key, @".\alice", password);

    [Fact]
    public async Task SignInAsync_DeliversTheCredentialToTheTarget()
    {
        await _client.SignInAsync("127.0.0.1", Profile("secret"));

        Assert.Equal([".\\alice\0secret"], _target.Delivered);
    }

    [Fact]
    public async Task CheckAsync_TellsACorrectFromAWrongPassword()
    {
        Assert.Equal(CredentialCheck.Ok, await _client.CheckAsync("127.0.0.1", Profile("secret")));
        Assert.Equal(CredentialCheck.WrongPassword, await _client.CheckAsync("127.0.0.1", Profile("guess")));
        // CheckAsync only tests the password, so nothing is delivered to the target.
        Assert.Empty(_target.Delivered);
    }

    [Fact]
    public async Task StateAsync_ReadsTheSession_AndAnUnknownClientIsRefusedEverywhere()
    {
        Assert.Equal("locked", await _client.StateAsync("127.0.0.1", _clientId));

        var stranger = Guid.NewGuid().ToString();
        // An unknown client gets a null state and false for waiting rather than an exception, yet
        // SignInAsync throws unauthorized.
        Assert.Null(await _client.StateAsync("127.0.0.1", stranger));
        Assert.False(await _client.IsWaitingAsync("127.0.0.1", stranger));
        var error = await Assert.ThrowsAsync<BraleRaException>(() => _client.SignInAsync("127.0.0.1", Profile("secret", stranger)));
        Assert.Equal("unauthorized", error.Error);
    }

    [Fact]
    public async Task SignInAsync_IsRefusedWhileThePcIsNotAtItsSignInScreen()
    {
        // With Ready false, the service answers not_at_sign_in and the credential never reaches
        // Deliver's list.
        _target.Ready = false;

        Assert.False(await _client.IsWaitingAsync("127.0.0.1", _clientId));
        var error = await Assert.ThrowsAsync<BraleRaException>(() => _client.SignInAsync("127.0.0.1", Profile("secret")));
        Assert.Equal("not_at_sign_in", error.Error);
        Assert.Empty(_target.Delivered);
    }

    [Fact]
    public async Task AMessageSealedUnderAnotherKeyOrForTheCheckScopeIsNotDelivered()
    {
        var challenge = await _http.PostAsync<SignInChallenge>("127.0.0.1", _server.Port, "/signin/challenge",
            ProtocolJson.Serialize(new SignInClientRequest(_clientId)));
        // Sealed under a random key for the right client and a real challenge: the service cannot
        // open it and answers unauthorized.
        var wrongKey = SignInCrypto.Seal(RandomNumberGenerator.GetBytes(32), _clientId, challenge, [1, 2]);
        var error = await Assert.ThrowsAsync<BraleRaException>(() => _http.PostAsync<SignInStateResponse>("127.0.0.1",
            _server.Port, "/signin/submit", ProtocolJson.Serialize(new SignInSubmitRequest(_clientId, wrongKey))));
        Assert.Equal("unauthorized", error.Error);

        var check = await _http.PostAsync<SignInChallenge>("127.0.0.1", _server.Port, "/signin/open",
            ProtocolJson.Serialize(new SignInClientRequest(_clientId)));
        // Right key, but sealed under CheckScope for a challenge from /signin/open; /signin/submit
        // refuses it, so a check message cannot be reused as a sign-in.
        var sealedForCheck = SignInCrypto.Seal(_key, SignInService.CheckScope(_clientId), check, [1, 2]);
        await Assert.ThrowsAsync<BraleRaException>(() => _http.PostAsync<SignInStateResponse>("127.0.0.1",
            _server.Port, "/signin/submit", ProtocolJson.Serialize(new SignInSubmitRequest(_clientId, sealedForCheck))));
        Assert.Empty(_target.Delivered);
    }

    [Fact]
    public void EnrolledPhonesSurviveARestart_AndRemoveForgetsThem()
    {
        // A second service on the same phones.json sees the enrolment made in InitializeAsync. It
        // answers state with 200, then with 401 once Remove has dropped the phone.
        var reloaded = new SignInService(_folder.File("phones.json"), _target);
        Assert.Equal(200, reloaded.Handle("/signin/state", ProtocolJson.Serialize(new SignInClientRequest(_clientId))).Status);

        Assert.True(reloaded.Remove(_clientId));
        Assert.Equal(401, reloaded.Handle("/signin/state", ProtocolJson.Serialize(new SignInClientRequest(_clientId))).Status);
        Assert.False(reloaded.Enroll("not-a-guid", "Phone", _key));
    }
}

public class RelayHandlerTests
{
    private sealed class Target : IRelayTarget
    {
        public string Session => "signed_in";
        public string Name => "DESK";
        public void Run(string action) { }
    }

    /// <summary>
    /// A fixed clock at Unix time 1,800,000,000 keeps the timestamps deterministic.
    /// </summary>
    private readonly ManualTime _time = new(DateTimeOffset.FromUnixTimeSeconds(1_800_000_000));
    private readonly byte[] _key = RelayCrypto.Key(CommandSigner.NewSecret());

    private QrMessage Request(string action, long ts, string nonce, byte[]? key = null) =>
        RelayCrypto.Seal(key ?? _key, RelayHandler.RequestScope, new RelayRequest(action, ts, nonce));

    [Fact]
    public void ASealedRequestIsAnswered_WithTheActionToRunAfterwards()
    {
        var handler = new RelayHandler(new Target(), _time);
        var now = _time.Now.ToUnixTimeSeconds();

        // Handle returns null on refusal; otherwise it returns the sealed reply and the action to
        // run afterwards, which is null for status.
        var (reply, action) = handler.Handle(_key, Request("lock", now, "n1"))!.Value;

        // The reply is sealed under ReplyScope of the request's nonce, so it opens only with n1.
        var opened = RelayCrypto.Open<RelayReply>(_key, RelayCrypto.ReplyScope("n1"), reply);
        Assert.Equal(new RelayReply(true, "signed_in", "DESK"), opened);
        Assert.Equal("lock", action);
        Assert.Null(handler.Handle(_key, Request("status", now, "n2"))!.Value.Action);
    }

    [Fact]
    public void AReplayedNonceAnOldTimestampAWrongKeyAndAnUnknownActionAreRefused()
    {
        var handler = new RelayHandler(new Target(), _time);
        var now = _time.Now.ToUnixTimeSeconds();
        Assert.NotNull(handler.Handle(_key, Request("status", now, "once")));

        Assert.Null(handler.Handle(_key, Request("status", now, "once")));
        _time.Now += TimeSpan.FromMinutes(10);
        // Ten minutes later, a request stamped with the old time is refused even with a new nonce.
        Assert.Null(handler.Handle(_key, Request("status", now, "old")));
        var later = _time.Now.ToUnixTimeSeconds();
        Assert.Null(handler.Handle(RelayCrypto.Key(CommandSigner.NewSecret()), Request("status", later, "k")));
        Assert.Null(handler.Handle(_key, Request("format", later, "f")));
        // A fresh nonce at the current time still succeeds, so the refusals left the handler
        // usable.
        Assert.NotNull(handler.Handle(_key, Request("status", later, "fresh")));
    }
}

public class KnownPcStoreTests
{
    [Fact]
    public void UpsertedPcsAreFoundAfterAReload_AndReplacedById()
    {
        using var folder = new TempFolder();
        var store = new KnownPcStore(folder.File("pcs.json"));
        store.Upsert(new KnownPc { Id = "a", Name = "DESK", Address = "10.0.0.2", Port = 47391, Macs = ["AA:BB:CC:DD:EE:FF"], ClientId = "c", Secret = "s" });
        // Same Id, so this replaces the first entry; it carries no Macs.
        store.Upsert(new KnownPc { Id = "a", Name = "DESK 2", Address = "10.0.0.3", Port = 47391, ClientId = "c", Secret = "s", Renamed = true });

        // A new store on the same file proves the change reached disk.
        var pc = new KnownPcStore(folder.File("pcs.json")).Find("a");

        Assert.NotNull(pc);
        Assert.Equal(("DESK 2", "10.0.0.3", true), (pc.Name, pc.Address, pc.Renamed));
        // A store over a file that does not exist finds nothing rather than throwing.
        Assert.Null(new KnownPcStore(folder.File("none.json")).Find("a"));
    }
}

public class ClientErrorTests
{
    [Fact]
    public async Task ANothingListeningPortIsUnreachable()
    {
        // The listener binds port 0, reads the assigned port and stops, leaving a loopback port
        // with most likely no listener.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var client = new BraleRaClient(null);

        var error = await Assert.ThrowsAsync<BraleRaException>(() => client.SendAsync("127.0.0.1", port, "c", CommandSigner.NewSecret(), "status"));

        Assert.Equal("unreachable", error.Error);
    }

    [Fact]
    public async Task TheServerRefusesUnknownPathsAndRemotes_AndOutlivesAFailingHandler()
    {
        var calls = 0;
        // The first call throws, and the server must map that to failed and keep running. Later
        // calls echo the body back in ErrorResponse.Error.
        AgentResult Handler(string path, string body) =>
            ++calls == 1 ? throw new InvalidOperationException() : AgentResult.Ok(new ErrorResponse(body));
        await using var server = new AgentHttpServer(["/x"], Handler, IPAddress.Loopback, 0, _ => true);
        await using var closed = new AgentHttpServer(["/x"], Handler, IPAddress.Loopback, 0, _ => false);
        server.Start();
        closed.Start();
        using var client = new BraleRaClient(null);

        Assert.Equal("failed", (await Assert.ThrowsAsync<BraleRaException>(() => client.PostAsync<ErrorResponse>("127.0.0.1", server.Port, "/x", "a"))).Error);
        Assert.Equal("b", (await client.PostAsync<ErrorResponse>("127.0.0.1", server.Port, "/x", "b")).Error);
        // An unlisted path is answered not_found without calling the handler.
        Assert.Equal("not_found", (await Assert.ThrowsAsync<BraleRaException>(() => client.PostAsync<ErrorResponse>("127.0.0.1", server.Port, "/y", "c"))).Error);
        // The closed server's filter refuses loopback, which the client sees as unreachable.
        Assert.Equal("unreachable", (await Assert.ThrowsAsync<BraleRaException>(() => client.PostAsync<ErrorResponse>("127.0.0.1", closed.Port, "/x", "d"))).Error);
        // Exactly two calls: the unknown path and the refused remote never reached the handler.
        Assert.Equal(2, calls);
    }
}

public class WakeTests
{
    [Fact]
    public async Task WakeAsync_SendsAMagicPacketForEachMacThatParses()
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Endpoint is static, so this loopback target stays set for any later code in the same
        // process.
        WakeOnLan.Endpoint = (IPEndPoint)listener.Client.LocalEndPoint!;
        using var folder = new TempFolder();
        var phone = new RemoteControl(new KnownPcStore(folder.File("pcs.json")), new BraleRaClient(null));

        await phone.WakeAsync(new KnownPc { Macs = ["not a mac", "00-11-22-33-44-55"] });

        var packet = (await listener.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;
        Assert.Equal(MagicPacket.Build("00:11:22:33:44:55"), packet);
        // Nothing else is waiting in the socket, so the unparsable MAC produced no packet.
        Assert.Equal(0, listener.Available);
    }
}
