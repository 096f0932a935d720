/*
 * Implements LAN discovery over UDP. The probe is the fixed ASCII text in RequestBytes, and
 * DiscoveryResponder answers matching datagrams from allowed senders with announcement bytes
 * fetched from its callback on every reply. TryParseReply validates such a JSON announcement on
 * the receiving side. Start must be called to begin receiving, and DisposeAsync cancels the loop,
 * closes the socket and waits for the loop to finish.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraleRa.Core;

public static class DiscoveryMessages
{
    public static byte[] RequestBytes { get; } = Encoding.ASCII.GetBytes("BRALERA/1 DISCOVER");

    public static bool IsDiscoverRequest(ReadOnlySpan<byte> payload)
        => payload.Length <= 64 && Encoding.ASCII.GetString(payload).Trim() == "BRALERA/1 DISCOVER";

    public static byte[] SerializeReply(DiscoveryReply reply)
        => Encoding.UTF8.GetBytes(ProtocolJson.Serialize(reply));

    /// <summary>Parses and sanitizes an announcement. Rejects malformed or off-protocol values.</summary>
    public static bool TryParseReply(ReadOnlySpan<byte> payload, out DiscoveryReply? reply)
    {
        reply = null;
        // Empty payloads and payloads over 8 KiB are refused before any JSON parsing.
        if (payload.Length == 0 || payload.Length > 8 * 1024) return false;
        var parsed = ProtocolJson.Deserialize<DiscoveryReply>(Encoding.UTF8.GetString(payload));
        if (parsed is null || parsed.V != 1 || string.IsNullOrWhiteSpace(parsed.Id)
            || parsed.Port is <= 0 or > 65535)
            return false;
        // A null Name becomes empty, and Macs keeps only entries that MacAddress.TryParse accepts,
        // so ["00:11:22:33:44:55", "bad"] yields just the first.
        reply = parsed with
        {
            Name = parsed.Name ?? "",
            Macs = (parsed.Macs ?? []).Where(m => MacAddress.TryParse(m, out _)).ToList()
        };
        return true;
    }
}

/// <summary>Answers <see cref="DiscoveryMessages.RequestBytes"/> probes with the PC's announcement.</summary>
public sealed class DiscoveryResponder : IAsyncDisposable
{
    private readonly System.Net.Sockets.UdpClient _udp;
    private readonly Func<byte[]> _reply;
    private readonly Func<IPAddress, bool> _allowRemote;
    private Task? _loop;
    private readonly CancellationTokenSource _cts = new();

    public DiscoveryResponder(IPAddress bindAddress, int port, Func<byte[]> reply, Func<IPAddress, bool> allowRemote)
    {
        _reply = reply;
        _allowRemote = allowRemote;
        _udp = new System.Net.Sockets.UdpClient(bindAddress.AddressFamily);
        UdpSockets.DisableConnectionReset(_udp);
        _udp.Client.Bind(new IPEndPoint(bindAddress, port));
    }

    /// <summary>
    /// Reads the port actually bound, which differs from the constructor argument when 0 was passed
    /// and the system chose one.
    /// </summary>
    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public void Start() => _loop = LoopAsync(_cts.Token);

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _udp.Dispose();
        if (_loop is not null)
        {
            try { await _loop; }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
        }
        _cts.Dispose();
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            System.Net.Sockets.UdpReceiveResult received;
            try { received = await _udp.ReceiveAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (System.Net.Sockets.SocketException) { continue; } // e.g. transient ICMP port-unreachable
            // The sender filter runs before the content check. A denied or non-probe datagram gets
            // no reply, and the loop keeps listening.
            if (!_allowRemote(received.RemoteEndPoint.Address)) continue;
            if (!DiscoveryMessages.IsDiscoverRequest(received.Buffer)) continue;
            // Send failures other than cancellation or disposal are ignored, so one bad peer does
            // not stop the responder.
            try { await _udp.SendAsync(_reply(), received.RemoteEndPoint, ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (System.Net.Sockets.SocketException) { }
        }
    }
}

internal static class UdpSockets
{
    private const int SioUdpConnReset = unchecked((int)0x9800000C);

    /// <summary>Windows reports ICMP port-unreachable as a receive error; disable that reporting.</summary>
    public static void DisableConnectionReset(System.Net.Sockets.UdpClient udp)
    {
        // On other systems the call is skipped. On Windows, the control code with input byte 0
        // turns the reporting off.
        if (OperatingSystem.IsWindows())
            udp.Client.IOControl(SioUdpConnReset, new byte[] { 0 }, null);
    }
}
