using System.Net;
using System.Net.Sockets;
using BraleRa.Core;
using BraleRa.Stubs;

namespace BraleRa.Tests;

public class RelayTests
{
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Asks until the answer is what the test waits for, as the phone would, for a few seconds at most.</summary>
    private static async Task<RelayReply?> AskUntil(RelayClient phone, string secret, string action, Func<RelayReply?, bool> done)
    {
        RelayReply? reply = null;
        // At most 50 tries 100 ms apart, about five seconds; the last reply is returned even when
        // done never held, so the caller's assertion catches it.
        for (var i = 0; i < 50 && !done(reply = await phone.SendAsync(secret, action)); i++)
            await Task.Delay(100);
        return reply;
    }

    [Fact]
    public async Task ThePhoneReachesThePcThroughTheRelay_OnlyWhileAwayIsOn()
    {
        await using var relay = new StandInRelay(FreePort());
        relay.Start();
        using var folder = new TempFolder();
        var target = new StandInRelayTarget { Session = "locked", Name = "DESK" };
        // Zero ActionDelay lets commands run at once, and the short RetryDelay lets the host
        // reconnect quickly.
        using var host = new RelayHost(relay.Url, new RelayHandler(target), target) { ActionDelay = TimeSpan.Zero, RetryDelay = TimeSpan.FromMilliseconds(100) };
        // The store pushes its changes to the host through host.Update.
        var store = new RelayStore(folder.File("relay.json"), host.Update);
        store.Start();
        var secret = CommandSigner.NewSecret();
        var phone = new RelayClient(relay.Url);

        Assert.True(store.Add(Guid.NewGuid().ToString(), RelayCrypto.Key(secret)));
        // Before Away is enabled, the relay gives no answer.
        Assert.Null(await phone.SendAsync(secret, "status"));
        store.SetEnabled(true);

        // Polled because the host connects in the background after SetEnabled.
        var status = await AskUntil(phone, secret, "status", r => r is not null);
        Assert.Equal(new RelayReply(true, "locked", "DESK"), status);
        Assert.Equal(PcReading.Locked, RelayClient.Reading(status));

        Assert.NotNull(await phone.SendAsync(secret, "lock"));
        // The command runs after the reply, so Runs is polled for up to a second.
        for (var i = 0; i < 50 && target.Runs.Count == 0; i++) await Task.Delay(20);
        Assert.Equal(["lock"], target.Runs);

        // A secret that was never added gets no answer.
        Assert.Null(await phone.SendAsync(CommandSigner.NewSecret(), "status"));

        store.SetEnabled(false);
        Assert.Null(await AskUntil(phone, secret, "status", r => r is null));
        Assert.Equal(PcReading.Off, RelayClient.Reading(null));
    }
}
