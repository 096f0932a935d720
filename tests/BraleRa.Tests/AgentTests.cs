/*
 * Loopback tests that run the agent's host and drive it through the phone's classes. AgentFixture
 * builds an AgentService over a temp folder, a ManualTime clock for QR offers, recording power and
 * sign-in objects and a one-game host. It passes 0 for both ports and reads the real ones back
 * from HttpPort and DiscoveryPort. Tests first pair a phone, by code or by QR offer, then send
 * commands through RemoteControl. They check pairing, signed commands, game actions, and how
 * discovery updates a stored PC.
 */
using System.Net;
using BraleRa.Core;
using BraleRa.Stubs;

namespace BraleRa.Tests;

/// <summary>The PC's agent on loopback ports of its own, and a phone driving it through the phone's classes.</summary>
sealed class AgentFixture : IAsyncDisposable
{
    /// <summary>
    /// Only steam:10 exists, so Art and Launch succeed just for that id; any other id gets null or
    /// false, which the game test expects to surface as a BraleRaException.
    /// </summary>
    internal sealed class Games : IGameHost
    {
        public GamesResponse List() => new(true, [new GameInfo("steam:10", "Half-Life", "Steam", true)]);
        public byte[]? Art(string id) => id == "steam:10" ? [1, 2, 3] : null;
        public bool Launch(string id) => id == "steam:10";
        public PlayingResponse Playing() => new("steam:10", false);
    }

    public TempFolder Folder { get; } = new();
    public PairingCodeManager Pairing { get; } = new();
    /// <summary>
    /// A manual clock lets a test push QR offers past their lifetime without waiting.
    /// </summary>
    public ManualTime QrTime { get; } = new(DateTimeOffset.UtcNow);
    public QrPairingManager Qr { get; }
    public StandInPowerActions Power { get; } = new();
    public StandInSignInTarget SignInTarget { get; } = new("alice", "pw");
    public SignInService SignIn { get; }
    public PairedClientStore Clients { get; }
    public AgentService Agent { get; }
    public AgentHost Host { get; }
    /// <summary>
    /// Counts calls of the last callback given to AgentService; the discovery test expects exactly
    /// one by its end.
    /// </summary>
    public int Phoned { get; private set; }
    public BraleRaClient Client { get; } = new(null);
    public RemoteControl Phone { get; }

    public AgentFixture()
    {
        Qr = new QrPairingManager(QrTime);
        SignIn = new SignInService(Folder.File("phones.json"), SignInTarget);
        Clients = new PairedClientStore(Folder.File("clients.json"));
        // DESK and the single MAC are what pairing must hand back to the phone; StandInQrHost
        // supplies the machine's user name and enrols phone keys straight into SignIn.
        Agent = new AgentService("agent-1", () => "DESK", () => ["00:11:22:33:44:55"], Clients, Pairing, Power, null,
            new Games(), Qr, new StandInQrHost(SignIn), () => true, () => Phoned++);
        Host = new AgentHost(Agent, 0, 0);
        Phone = new RemoteControl(new KnownPcStore(Folder.File("pcs.json")), Client);
    }

    /// <summary>
    /// Each call creates a fresh pairing code and uses it at once, so a test gets a paired KnownPc
    /// in one step.
    /// </summary>
    public Task<KnownPc> PairAsync() => Phone.PairAsync("127.0.0.1", Host.HttpPort, "Pixel", Pairing.Create());

    public async ValueTask DisposeAsync()
    {
        await Host.DisposeAsync();
        Client.Dispose();
        Folder.Dispose();
    }
}

public class PairingTests
{
    [Fact]
    public async Task PairAsync_WithTheCodeSavesThePcAndThePcKeepsThePhone()
    {
        await using var pc = new AgentFixture();
        PairedClient? announced = null;
        pc.Agent.DevicePaired += (_, client) => announced = client;

        var known = await pc.PairAsync();

        Assert.Equal(("agent-1", "DESK", "127.0.0.1", pc.Host.HttpPort), (known.Id, known.Name, known.Address, known.Port));
        Assert.Equal(["00:11:22:33:44:55"], known.Macs);
        var client = Assert.Single(new PairedClientStore(pc.Folder.File("clients.json")).GetAll());
        Assert.Equal((known.ClientId, known.Secret, "Pixel"), (client.Id, client.Secret, client.Name));
        Assert.Equal(client, announced);
        // Assert.Same checks reference identity: the phone's store hands back the very secret
        // string from the pairing result.
        Assert.Same(known.Secret, pc.Phone.Store.Find("agent-1")!.Secret);
    }

    [Fact]
    public async Task PairAsync_RefusesAWrongOrUsedCodeAndDropsItAfterTooManyGuesses()
    {
        await using var pc = new AgentFixture();
        var code = pc.Pairing.Create();
        // The wrong code is 000000, unless that happens to be the real code, in which case 000001
        // is used.
        var wrong = code == "000000" ? "000001" : "000000";

        var error = await Assert.ThrowsAsync<BraleRaException>(() => pc.Phone.PairAsync("127.0.0.1", pc.Host.HttpPort, "Pixel", wrong));
        Assert.Equal("unauthorized", error.Error);
        await pc.Phone.PairAsync("127.0.0.1", pc.Host.HttpPort, "Pixel", code);
        // A code already used by a successful pairing is refused for a second phone.
        await Assert.ThrowsAsync<BraleRaException>(() => pc.Phone.PairAsync("127.0.0.1", pc.Host.HttpPort, "Other", code));

        var next = pc.Pairing.Create();
        var guess = next == "000000" ? "000001" : "000000";
        // After MaxAttempts wrong guesses, the new code is dropped, so even the correct code is
        // refused and only the first phone stays paired.
        for (var i = 0; i < PairingCodeManager.MaxAttempts; i++)
            await Assert.ThrowsAsync<BraleRaException>(() => pc.Phone.PairAsync("127.0.0.1", pc.Host.HttpPort, "Guess", guess));
        await Assert.ThrowsAsync<BraleRaException>(() => pc.Phone.PairAsync("127.0.0.1", pc.Host.HttpPort, "Other", next));
        Assert.Single(pc.Clients.GetAll());
    }

    [Fact]
    public async Task PairQrAsync_PairsAndEnrollsTheSignInKey()
    {
        await using var pc = new AgentFixture();
        // The offer goes through ToText and QrOffer.Parse before use, so pairing is tested from
        // its text form.
        var offer = QrOffer.Parse(pc.Qr.Create(pc.Host.HttpPort, ["127.0.0.1"]).ToText())!;

        var paired = await pc.Phone.PairQrAsync(offer, "Pixel");

        // Account and HelloOnly come from StandInQrHost: the machine's user name and false.
        Assert.Equal((Environment.UserName, true, false), (paired.Account, paired.SignIn, paired.HelloOnly));
        Assert.Equal("agent-1", paired.Pc.Id);
        var profile = new SignInProfile(paired.Pc.ClientId, paired.SignInKey, "alice", "pw");
        using var client = new BraleRaClient(null);
        // A separate sign-in server on a free loopback port, built on the fixture's SignInService,
        // proves the enrolled key works by checking alice/pw.
        await using var signIn = new AgentHttpServer(SignInService.Paths, pc.SignIn.Handle, IPAddress.Loopback, 0, _ => true);
        signIn.Start();
        Assert.Equal(CredentialCheck.Ok, await new SignInClient(client) { Port = signIn.Port }.CheckAsync("127.0.0.1", profile));
    }

    [Fact]
    public async Task PairQrAsync_RefusesAnExpiredOrUsedOffer()
    {
        await using var pc = new AgentFixture();
        var offer = pc.Qr.Create(pc.Host.HttpPort, ["127.0.0.1"]);
        await pc.Phone.PairQrAsync(offer, "Pixel");
        Assert.Equal("unauthorized", (await Assert.ThrowsAsync<BraleRaException>(() => pc.Phone.PairQrAsync(offer, "Again"))).Error);

        var late = pc.Qr.Create(pc.Host.HttpPort, ["127.0.0.1"]);
        // Advancing the clock by exactly Lifetime is enough to expire the later offer.
        pc.QrTime.Now += QrPairingManager.Lifetime;
        await Assert.ThrowsAsync<BraleRaException>(() => pc.Phone.PairQrAsync(late, "Late"));
        Assert.Single(pc.Clients.GetAll());
    }
}

public class CommandTests
{
    [Fact]
    public async Task Status_IsAnsweredWithWifi()
    {
        await using var pc = new AgentFixture();
        var known = await pc.PairAsync();

        var status = await pc.Phone.SendAsync(known, "status");

        Assert.Equal(new CommandResponse(true, "status", Wifi: true), status);
        Assert.True(await pc.Phone.IsOnWifiAsync(known));
        // Status only reports; it must not reach the power actions.
        Assert.Empty(pc.Power.Actions);
    }

    [Fact]
    public async Task Lock_ReachesThePowerActionsAfterTheReply()
    {
        await using var pc = new AgentFixture();
        var known = await pc.PairAsync();

        var reply = await pc.Phone.SendAsync(known, "lock");

        Assert.Equal(new CommandResponse(true, "lock"), reply);
        // The lock runs after the reply, so the test polls up to 50 times 20 ms (about one second)
        // before asserting.
        for (var i = 0; i < 50 && pc.Power.Actions.Count == 0; i++) await Task.Delay(20);
        Assert.Equal(["lock"], pc.Power.Actions);
    }

    [Fact]
    public async Task ABadSignatureAReplayedNonceAnOldTimestampAndAnUnknownActionAreRefused()
    {
        await using var pc = new AgentFixture();
        var known = await pc.PairAsync();
        var port = pc.Host.HttpPort;
        Task<CommandResponse> Post(CommandRequest request) =>
            pc.Client.PostAsync<CommandResponse>("127.0.0.1", port, "/command", ProtocolJson.Serialize(request));

        // A real client id with a fresh random secret fails the signature check.
        var forged = CommandSigner.CreateRequest(known.ClientId, CommandSigner.NewSecret(), "shutdown");
        Assert.Equal("unauthorized", (await Assert.ThrowsAsync<BraleRaException>(() => Post(forged))).Error);

        var once = CommandSigner.CreateRequest(known.ClientId, known.Secret, "restart");
        await Post(once);
        // Posting the identical signed request again is refused, since its nonce was already used.
        await Assert.ThrowsAsync<BraleRaException>(() => Post(once));

        // Stamping the request with a clock ten minutes in the past makes it too old.
        var old = CommandSigner.CreateRequest(known.ClientId, known.Secret, "sleep", new ManualTime(DateTimeOffset.UtcNow.AddMinutes(-10)));
        await Assert.ThrowsAsync<BraleRaException>(() => Post(old));

        var unknown = await Assert.ThrowsAsync<BraleRaException>(() => Post(CommandSigner.CreateRequest(known.ClientId, known.Secret, "format")));
        Assert.Equal("bad_request", unknown.Error);
        // The pause lets any accepted action land before asserting that only restart ran.
        await Task.Delay(100);
        Assert.Equal(["restart"], pc.Power.Actions);
    }

    [Fact]
    public async Task GameActions_ListArtAndNotFound()
    {
        await using var pc = new AgentFixture();
        var known = await pc.PairAsync();

        var games = await pc.Phone.SendAsync<GamesResponse>(known, GameActions.List);
        Assert.Equal("Half-Life", Assert.Single(games.Games).Title);
        Assert.Equal([1, 2, 3], (await pc.Phone.SendAsync<ArtResponse>(known, GameActions.Art + "steam:10")).Data);
        Assert.Equal("steam:10", (await pc.Phone.SendAsync<PlayingResponse>(known, GameActions.Playing)).Id);
        Assert.True((await pc.Phone.SendAsync<GamesResponse>(known, GameActions.Launch + "steam:10")).Ready);
        var missing = await Assert.ThrowsAsync<BraleRaException>(() => pc.Phone.SendAsync<ArtResponse>(known, GameActions.Art + "steam:20"));
        Assert.Equal("not_found", missing.Error);
        await Assert.ThrowsAsync<BraleRaException>(() => pc.Phone.SendAsync<GamesResponse>(known, GameActions.Launch + "steam:20"));
    }
}

public class UpdateFromDiscoveryTests
{
    [Fact]
    public async Task APcThatMovedIsFollowed_KeepingItsSecretAndAChosenName()
    {
        await using var pc = new AgentFixture();
        var known = await pc.PairAsync();
        var store = pc.Phone.Store;
        // The stored entry gets a stale address and port, a chosen name marked Renamed, and an
        // extra MAC, so the test shows which fields discovery replaces and which it keeps.
        store.Upsert(new KnownPc
        {
            Id = known.Id, Name = "Living room", Renamed = true, Address = "192.0.2.1", Port = 1,
            Macs = ["AA:BB:CC:DD:EE:FF"], ClientId = known.ClientId, Secret = known.Secret,
        });

        var found = await BraleRaClient.DiscoverAsync(TimeSpan.FromSeconds(1), new IPEndPoint(IPAddress.Loopback, pc.Host.DiscoveryPort));
        pc.Phone.UpdateFromDiscovery(found);

        var moved = store.Find(known.Id)!;
        // Address and port follow the agent, while the chosen name and the secret stay.
        Assert.Equal(("127.0.0.1", pc.Host.HttpPort, "Living room", known.Secret), (moved.Address, moved.Port, moved.Name, moved.Secret));
        // The MACs become the agent's list followed by the old extra one.
        Assert.Equal(["00:11:22:33:44:55", "AA:BB:CC:DD:EE:FF"], moved.Macs);
        Assert.Equal(1, pc.Phoned);
        Assert.Equal("status", (await pc.Phone.SendAsync(moved, "status")).Action);
    }
}
