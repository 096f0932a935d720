using System.Xml;
using System.Xml.Linq;

namespace BraleRa.Games.Parsing;

/// <summary>The title and logos of a package's <c>MicrosoftGame.config</c> (its <c>ShellVisuals</c> element).</summary>
public sealed record MicrosoftGameConfig(string? DisplayName, string? StoreLogo, string? Square150Logo, string? Square480Logo)
{
    public static MicrosoftGameConfig Parse(string xml)
    {
        XDocument document;
        // Malformed XML is rethrown as FormatException, the same type Vdf.Parse throws.
        try { document = XDocument.Parse(xml); }
        catch (XmlException e) { throw new FormatException("Invalid MicrosoftGame.config.", e); }

        // Matched by local name and without case, so a namespace or other casing on ShellVisuals
        // still matches. A missing element gives all four values as null.
        var visuals = document.Descendants()
            .FirstOrDefault(e => e.Name.LocalName.Equals("ShellVisuals", StringComparison.OrdinalIgnoreCase));
        // An empty attribute counts as absent and becomes null.
        string? Get(string name) => visuals?.Attributes()
            .FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value is { Length: > 0 } value
            ? value : null;
        return new(Get("DefaultDisplayName"), Get("StoreLogo"), Get("Square150x150Logo"), Get("Square480x480Logo"));
    }
}
