using System.Linq;

namespace BraleRa.Games.Models;

/// <summary>The synthetic shelf tile for a game with no usable art — initials over a stable
/// background drawn from a fixed palette.</summary>
/// <remarks>Everything here is pure: the colours are hex strings, and turning them into a brush is
/// left to the frontend.</remarks>
public sealed record TitleTile(string Initials, string BackgroundHex)
{
    private static readonly string[] Palette =
    [
        "#2E4A7D", "#7D2E4A", "#2E7D5B", "#7D5B2E", "#5B2E7D",
        "#2E6E7D", "#7D3B2E", "#4A7D2E", "#3B2E7D", "#7D2E6E"
    ];

    /// <summary>The first letters of the first two words, or the first two characters of a
    /// single-word title, over one FNV-1a-hashed palette slot, so the same title always draws the
    /// same tile.</summary>
    public static TitleTile For(string title)
    {
        // Splits on space, hyphen, colon and underscore, then drops words not starting with a
        // letter or digit; w[0] cannot fail because empty entries are removed.
        var segments = TitleText.Clean(title)
            .Split([' ', '-', ':', '_'], System.StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetterOrDigit(w[0])).ToList();
        // A leading "The" never contributes an initial when more words follow.
        var effective = segments.Count > 1
            && segments[0].Equals("the", System.StringComparison.OrdinalIgnoreCase)
            ? segments.Skip(1).ToList()
            : segments;
        // "The Legend of Zelda" gives "LO", "Doom" gives "DO", and a title with no usable words
        // gives "?".
        var initials = effective.Count switch
        {
            0 => "?",
            1 => effective[0].Substring(0, System.Math.Min(2, effective[0].Length)),
            _ => $"{effective[0][0]}{effective[1][0]}"
        };
        // The hash runs over the raw title, not the cleaned one, so the colour follows the exact
        // string.
        return new(initials.ToUpperInvariant(), Palette[StableHash(title) % Palette.Length]);
    }

    private static int StableHash(string s)
    {
        unchecked
        {
            // 32-bit FNV-1a offset basis and prime; unchecked lets the multiply wrap instead of
            // throwing.
            uint h = 2166136261;
            foreach (var c in s) h = (h ^ c) * 16777619;
            // Clearing the sign bit keeps the value non-negative, so the palette index is always
            // in range.
            return (int)(h & 0x7fffffff);
        }
    }
}
