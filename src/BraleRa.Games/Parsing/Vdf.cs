using System.Text;

namespace BraleRa.Games.Parsing;

/// <summary>One object of Valve's KeyValues text (<c>.vdf</c>, <c>.acf</c>): keys, case-insensitive, to
/// strings or objects.</summary>
public sealed class VdfObject : Dictionary<string, object>
{
    public VdfObject() : base(StringComparer.OrdinalIgnoreCase) { }

    /// <summary>
    /// Null both when the key is missing and when it holds an object.
    /// </summary>
    public string? String(string key) => TryGetValue(key, out var value) ? value as string : null;

    public VdfObject? Object(string key) => TryGetValue(key, out var value) ? value as VdfObject : null;
}

/// <summary>Parses Valve's KeyValues text: quoted keys, each followed by a quoted value or a braced object.</summary>
public static class Vdf
{
    /// <exception cref="FormatException">The text is not well-formed KeyValues.</exception>
    public static VdfObject Parse(string text)
    {
        var at = 0;
        // Only the top level may end at the end of the text. Nested objects need their closing
        // brace.
        return ReadObject(text, ref at, top: true);
    }

    private static VdfObject ReadObject(string text, ref int at, bool top)
    {
        var result = new VdfObject();
        while (true)
        {
            SkipSpace(text, ref at);
            if (at >= text.Length)
                return top ? result : throw new FormatException("An object is not closed.");
            if (text[at] == '}')
            {
                // At the top level a closing brace has no opening one to match.
                if (top) throw new FormatException("A brace closes nothing.");
                at++;
                return result;
            }
            var key = ReadString(text, ref at);
            SkipSpace(text, ref at);
            // A brace after the key opens a nested object. Anything else must be a quoted value.
            if (at < text.Length && text[at] == '{')
            {
                at++;
                // A key repeated in one object keeps its last value, matched without case.
                result[key] = ReadObject(text, ref at, top: false);
            }
            else
                result[key] = ReadString(text, ref at);
        }
    }

    private static string ReadString(string text, ref int at)
    {
        if (at >= text.Length || text[at] != '"') throw new FormatException($"A quoted string is expected at {at}.");
        var value = new StringBuilder();
        for (at++; at < text.Length && text[at] != '"'; at++)
        {
            // A backslash takes the next char: n and t become newline and tab, and any other char,
            // such as a quote, stands for itself.
            if (text[at] == '\\' && at + 1 < text.Length)
                value.Append(text[++at] switch { 'n' => '\n', 't' => '\t', var c => c });
            else
                value.Append(text[at]);
        }
        if (at >= text.Length) throw new FormatException("A string is not closed.");
        at++;
        return value.ToString();
    }

    private static void SkipSpace(string text, ref int at)
    {
        while (at < text.Length)
        {
            // A comment runs to the end of its line. A lone slash is not space and ends the skip.
            if (char.IsWhiteSpace(text[at])) at++;
            else if (text.AsSpan(at).StartsWith("//")) while (at < text.Length && text[at] != '\n') at++;
            else return;
        }
    }
}
