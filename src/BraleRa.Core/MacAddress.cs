/*
 * Converts MAC addresses between text and six raw bytes.
 */
namespace BraleRa.Core;

public static class MacAddress
{
    /// <summary>Parses textual 12-hex-digit MACs in any common separator style, including none.</summary>
    public static bool TryParse(string text, out byte[] mac)
    {
        mac = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Only colons, hyphens and dots are removed, so "00-1A-2B-3C-4D-5E" and "001A.2B3C.4D5E"
        // both reduce to 12 hex digits. Any other character makes parsing fail.
        var hex = text.Trim().Replace(":", "").Replace("-", "").Replace(".", "");
        if (hex.Length != 12) return false;
        try
        {
            mac = Convert.FromHexString(hex);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static string Format(ReadOnlySpan<byte> mac) => string.Join(":", mac.ToArray().Select(b => b.ToString("X2")));
}
