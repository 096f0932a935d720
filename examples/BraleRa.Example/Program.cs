// BraleRa's PC and phone on this machine, over loopback, with the stand-ins in stubs/ for what Windows does.
using System.Net;
using System.Net.Sockets;
using BraleRa.Core;
using BraleRa.Games.Models;
using BraleRa.Games.Platform;
using BraleRa.Games.Sources;
using BraleRa.Stubs;

// A list pattern takes exactly one argument. Any other count prints usage and exits with code 2.
if (args is not [var steamFolder])
{
    Console.Error.WriteLine("usage: dotnet run --project examples/BraleRa.Example -- <steam folder>");
    return 2;
}
// Every store file below is written into this new temporary folder, which is deleted recursively
// just before the program returns 0.
var data = Directory.CreateTempSubdirectory("bralera-example-").FullName;
string Stored(string name) => Path.Combine(data, name);
// Listening on port 0 makes the OS choose a free loopback port. The number is read and the
// listener stopped, so the relay at 46 can bind it.
int FreePort()
{
    var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    var port = ((IPEndPoint)listener.LocalEndpoint).Port;
    listener.Stop();
    return port;
}

// Games: the Steam folder stands in for C:\, where the registry says Steam is.
var registry = new StandInRegistry().Set(RegistryRoot.CurrentUser, @"Software\Valve\Steam", "SteamPath", @"C:\");
var games = await new SteamSource(new StandInFileSystem(steamFolder), registry).ScanAsync(CancellationToken.None);
Console.WriteLine($"Games: {games.Count} Steam game(s) in {steamFolder}");
foreach (var game in games)
    Console.WriteLine($"  {game.Id}  {game.Title}  {game.Launch.Target}  art: {game.ArtShape}");

// The PC: the agent, the sign-in service and the relay host.
var signInTarget = new StandInSignInTarget(Environment.UserName, "correct horse");
var signIn = new SignInService(Stored("phones.json"), signInTarget);
// Port 0 gives the sign-in server a system-chosen port, read back through Port at 52 and 78.
await using var signInServer = new AgentHttpServer(SignInService.Paths, signIn.Handle, IPAddress.Loopback, 0, NetworkInfo.IsLanAddress);
signInServer.Start();
var pairing = new PairingCodeManager();
var qr = new QrPairingManager();
// The same pairing and qr instances are used at 60 and 64 to create the code and the QR offer the
// phone pairs with.
var agent = new AgentService(Guid.NewGuid().ToString(), () => Environment.MachineName, NetworkInfo.GetPhysicalMacs,
    new PairedClientStore(Stored("paired-devices.json")), pairing, new StandInPowerActions(), null, new ScannedGames(games),
    qr, new StandInQrHost(signIn), NetworkInfo.OnWifiOnly, () => Console.WriteLine("PC: a phone looked this PC up"));
agent.DevicePaired += (_, client) => Console.WriteLine($"PC: paired with {client.Name}");
// Both ports are 0, and the chosen ones are read back as HttpPort and DiscoveryPort.
await using var host = new AgentHost(agent, 0, 0);
await using var relay = new StandInRelay(FreePort());
relay.Start();
var relayTarget = new StandInRelayTarget();
using var relayHost = new RelayHost(relay.Url, new RelayHandler(relayTarget), relayTarget);
// relayHost.Update is handed to the store, which is then started before any entry is added at 84.
var relayStore = new RelayStore(Stored("relay.json"), relayHost.Update);
relayStore.Start();
Console.WriteLine($"PC: agent on TCP {host.HttpPort}, discovery on UDP {host.DiscoveryPort}, sign-in on TCP {signInServer.Port}, relay at {relay.Url}");

// The phone.
using var client = new BraleRaClient(null);
var phone = new RemoteControl(new KnownPcStore(Stored("known-pcs.json")), client);
var found = await BraleRaClient.DiscoverAsync(TimeSpan.FromSeconds(1), new IPEndPoint(IPAddress.Loopback, host.DiscoveryPort));
Console.WriteLine($"Phone: discovered {string.Join(", ", found.Select(f => $"{f.Info.Name} at {f.Address}:{f.Info.Port}"))}");

var code = pairing.Create();
var pc = await phone.PairAsync(found[0].Address.ToString(), found[0].Info.Port, "Example phone", code);
Console.WriteLine($"Phone: paired by code {code} with {pc.Name} ({pc.Id}), MACs {string.Join(", ", pc.Macs)}");

// The offer goes through ToText and back through Parse, as a scanned code would. The ! asserts
// that parsing gave a result.
var offer = QrOffer.Parse(qr.Create(host.HttpPort, ["127.0.0.1"]).ToText())!;
var paired = await phone.PairQrAsync(offer, "Example phone (QR)");
Console.WriteLine($"Phone: paired by QR as {paired.Account}, sign-in enrolled: {paired.SignIn}");

var status = await phone.SendAsync(pc, PowerActions.Status);
Console.WriteLine($"Phone: status ok={status.Ok}, on Wi-Fi only={status.Wifi}");
Console.WriteLine($"Phone: games through the agent: {(await phone.SendAsync<GamesResponse>(pc, GameActions.List)).Games.Count}");
// Lock goes to paired.Pc from the QR pairing, while 68 and 70 use pc from the code pairing.
Console.WriteLine($"Phone: lock ok={(await phone.SendAsync(paired.Pc, PowerActions.Lock)).Ok}");

using var wakeListener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
// WakeOnLan.Endpoint is static, so every later wake goes to this listener. Available counts bytes
// received but not yet read.
WakeOnLan.Endpoint = (IPEndPoint)wakeListener.Client.LocalEndPoint!;
await phone.WakeAsync(pc);
Console.WriteLine($"Phone: wake sent {wakeListener.Available} byte(s) of magic packets to {WakeOnLan.Endpoint}");

var signInClient = new SignInClient(client) { Port = signInServer.Port };
// Check compares user, a null character and the password, so the result depends on Account
// matching the user given at 35.
var profile = new SignInProfile(paired.Pc.ClientId, paired.SignInKey, paired.Account, "correct horse");
Console.WriteLine($"Phone: password check: {await signInClient.CheckAsync("127.0.0.1", profile)}");
await signInClient.SignInAsync("127.0.0.1", profile);
Console.WriteLine($"PC: credentials delivered to the sign-in screen: {signInTarget.Delivered.Count}");

relayStore.Add(paired.Pc.ClientId, RelayCrypto.Key(paired.Pc.Secret));
relayStore.SetEnabled(true);
var relayClient = new RelayClient(relay.Url);
RelayReply? away = null;
// This polls up to 50 times, 100 ms apart (about five seconds), until a reply arrives. If none
// comes, away stays null.
for (var i = 0; i < 50 && (away = await relayClient.SendAsync(paired.Pc.Secret, PowerActions.Status)) is null; i++)
    await Task.Delay(100);   // the PC joins its room in the background
Console.WriteLine($"Phone: through the relay: {RelayClient.Reading(away)} ({away?.Name})");

Directory.Delete(data, true);
return 0;

/// <summary>The scanned Steam games, as the Windows app's GameHost serves them to the agent.</summary>
sealed class ScannedGames(IReadOnlyList<Game> games) : IGameHost
{
    /// <summary>
    /// Each game is reported with its store's display name, and art is flagged whenever ArtPath is
    /// set. The other members return null, false or nothing playing.
    /// </summary>
    public GamesResponse List() => new(true, games.Select(g => new GameInfo(g.Id, g.Title, g.Store.DisplayName(), g.ArtPath is not null)).ToList());
    public byte[]? Art(string id) => null;
    public bool Launch(string id) => false;
    public PlayingResponse Playing() => new(null, false);
}
