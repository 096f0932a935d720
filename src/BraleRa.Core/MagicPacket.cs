/*
 * Builds Wake-on-LAN magic packets from a MAC given as bytes or as text.
 */
namespace BraleRa.Core;

public static class MagicPacket
{
    public const int Length = 102; // 6 x 0xFF + 16 repetitions of the 6-byte MAC

    public static byte[] Build(ReadOnlySpan<byte> mac)
    {
        if (mac.Length != 6) throw new ArgumentException("MAC address must be 6 bytes.", nameof(mac));
        var packet = new byte[Length];
        packet.AsSpan(0, 6).Fill(0xFF);
        // Copy i lands at offset 6 + 6i, so the sixteenth copy ends at 6 + 96 = 102 and fills the
        // packet exactly.
        for (int i = 0; i < 16; i++) mac.CopyTo(packet.AsSpan(6 + (i * 6), 6));
        return packet;
    }

    public static byte[] Build(string mac)
    {
        if (!MacAddress.TryParse(mac, out var bytes)) throw new FormatException("Invalid MAC address: " + mac);
        return Build(bytes);
    }
}
