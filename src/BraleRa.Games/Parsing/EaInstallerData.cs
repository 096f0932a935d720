using System.Xml;
using System.Xml.Linq;

namespace BraleRa.Games.Parsing;

/// <summary>Parses EA app installer data.</summary>
public static class EaInstallerData
{
    /// <summary>
    /// Returns the distinct, non-empty <c>contentID</c> values, matched by local name regardless
    /// of namespace or case.
    /// </summary>
    public static IReadOnlyList<string> ParseContentIds(string xml)
    {
        XDocument document;
        // Malformed XML is rethrown as FormatException, keeping the XmlException as the inner
        // exception.
        try { document = XDocument.Parse(xml); }
        catch (XmlException e) { throw new FormatException("Invalid EA installer data.", e); }

        // Descendants searches every depth, so nested contentID elements count too; Distinct keeps
        // the first occurrence of each value.
        return document.Descendants()
            .Where(e => e.Name.LocalName.Equals("contentID", StringComparison.OrdinalIgnoreCase))
            .Select(e => e.Value.Trim())
            .Where(v => v.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }
}
