/*
 * Builds the app's single set of services on top of a per-user data folder and publishes it
 * through the static Current. Create makes the folder, loads the agent id and wires the pairing,
 * paired-client store, game host, QR parts and power actions into one AgentService. StartAgent
 * must come after Create: it starts the listener and, when RelayUrl is set, keeps the sign-in
 * service's away list in step with the paired clients. DisposeAsync stops the listener if one was
 * started and then releases the client.
 */
using System.Net.Sockets;
using BraleRa.Core;

namespace BraleRa.Windows.Services;

public sealed partial class AppServices : IAsyncDisposable
{
    /// <summary>
    /// Set only by Create, so it is null until then, and a second Create replaces it.
    /// </summary>
    public static AppServices? Current { get; private set; }

    public string AgentId { get; }
    public PairingCodeManager Pairing { get; }
    public PairedClientStore Clients { get; }
    public AgentService Agent { get; }
    public GameHost Games { get; } = new();
    public KnownPcStore KnownPcs { get; }
    public BraleRaClient Client { get; }
    public RemoteControl Remote { get; }
    public QrPairingManager Qr { get; } = new();
    public QrHost QrHost { get; } = new();

    public AgentHost? Host { get; private set; }
    /// <summary>
    /// Reset to null by a successful StartAgent and left untouched by the constructor.
    /// </summary>
    public string? AgentError { get; private set; }   // port conflict, or the socket error's message

    private AppServices(string folder)
    {
        // Games, Qr and QrHost already exist here because property initializers run before the
        // constructor body, so AgentService below receives live instances.
        AgentId = AgentIdentityStore.LoadOrCreateId(Path.Combine(folder, "agent.json"));
        Pairing = new PairingCodeManager();
        Clients = new PairedClientStore(Path.Combine(folder, "paired-devices.json"));
        // The machine name goes in as a delegate, so it is read on each use, not fixed at
        // construction.
        Agent = new AgentService(AgentId, () => Environment.MachineName, NetworkInfo.GetPhysicalMacs, Clients,
            Pairing, new WindowsPowerActions(), null, Games, Qr, QrHost, NetworkInfo.OnWifiOnly, Screen.OnPhone);
        KnownPcs = new KnownPcStore(Path.Combine(folder, "other-pcs.json"));
        Client = new BraleRaClient(null);
        Remote = new RemoteControl(KnownPcs, Client);
    }

    /// <summary>
    /// Each read creates the folder if needed; CreateDirectory does nothing when it already exists.
    /// </summary>
    private static string DataFolder
    {
        get
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraleRa");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    public static AppServices Create()
    {
        Current = new AppServices(DataFolder);
        return Current;
    }

    /// <summary>Starts the background listener.</summary>
    public void StartAgent()
    {
        try
        {
            // If this constructor throws, the game refresh and relay sharing below are skipped and
            // only AgentError is set.
            Host = new AgentHost(Agent);
            Games.Refresh();   // first scan happens in the background, away from the UI thread
            if (RelayUrl.Length > 0)
            {
                // Each change to the paired clients re-sends the whole list on a pool thread, so
                // pipe round-trips do not block the caller; the next line sends the current list
                // once at start.
                Clients.Changed += (_, _) => Task.Run(() => QrHost.ShareAway(Clients.GetAll()));
                Task.Run(() => QrHost.ShareAway(Clients.GetAll()));
            }
            AgentError = null;
        }
        catch (SocketException ex)
        {
            // AddressAlreadyInUse gets a fixed message, and any other socket error keeps the
            // exception's own text.
            AgentError = ex.SocketErrorCode == SocketError.AddressAlreadyInUse
                ? "Port 47391 or 47392 is already in use by another program."
                : ex.Message;
        }
    }

    /// <summary>Stops the listener and releases the client.</summary>
    public async ValueTask DisposeAsync()
    {
        // Host is null when StartAgent was never called or failed, but the client is disposed
        // either way.
        if (Host is not null) await Host.DisposeAsync();
        Client.Dispose();
    }
}
