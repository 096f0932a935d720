namespace BraleRa.Games.Models;

/// <summary>Windows path helpers that never touch <see cref="System.IO.Path"/> — that class's rules
/// depend on the host OS. Only what library discovery needs: normalizing, joining, taking apart,
/// rooting, and a case-insensitive key. Everything assumes backslash paths.</summary>
public static class WinPath
{
    private static readonly char[] Separators = ['\\', '/'];

    /// <summary>Slashes to backslashes. A bare drive root (<c>D:\</c>) keeps its trailing slash;
    /// anything else loses any trailing ones.</summary>
    public static string Normalize(string path)
    {
        var p = path.Replace('/', '\\');
        // Anything three characters or shorter keeps its trailing backslash, so "D:\" survives;
        // "C:\Games\" becomes "C:\Games".
        return p.Length <= 3 ? p : p.TrimEnd('\\');
    }

    /// <summary>Joins <paramref name="b"/> onto <paramref name="a"/> with one backslash between them;
    /// when <paramref name="a"/> is empty, <paramref name="b"/> is only normalized.</summary>
    public static string Combine(string a, string b)
        => string.IsNullOrEmpty(a)
            ? Normalize(b)
            : Normalize(a).TrimEnd('\\') + '\\' + b.Replace('/', '\\').TrimStart('\\');

    public static string Combine(string a, string b, string c) => Combine(Combine(a, b), c);

    public static string GetFileName(string path)
    {
        // Trailing separators go first so "C:\Games\" yields "Games", not an empty name.
        var p = path.TrimEnd(Separators);
        var i = p.LastIndexOfAny(Separators);
        return i < 0 ? p : p[(i + 1)..];
    }

    public static string GetFileNameWithoutExtension(string path)
    {
        var name = GetFileName(path);
        var dot = name.LastIndexOf('.');
        // dot <= 0 keeps a leading-dot name like ".config" whole, while GetExtension returns
        // ".config" for it.
        return dot <= 0 ? name : name[..dot];
    }

    /// <summary>Including the dot (<c>.exe</c>), or empty when there is none.</summary>
    public static string GetExtension(string path)
    {
        var name = GetFileName(path);
        var dot = name.LastIndexOf('.');
        return dot < 0 ? string.Empty : name[dot..];
    }

    /// <summary>The containing directory, or null when the path has none.</summary>
    public static string GetDirectoryName(string path)
    {
        var p = path.TrimEnd(Separators);
        var i = p.LastIndexOfAny(Separators);
        // i <= 0 covers no separator and a leading one, both giving null. For a parent that is a
        // drive ("C:\x", i == 2), the backslash is put back so the result is "C:\" rather than
        // "C:"; "C:\" itself has no parent.
        return i <= 0 ? null : Normalize(p[..i] + (i == 2 && p[1] == ':' ? "\\" : string.Empty));
    }

    /// <summary>Drive-rooted (<c>C:\</c> or <c>C:/</c>) or UNC.</summary>
    public static bool IsRooted(string path) =>
        (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] is '\\' or '/'))
        || path.StartsWith(@"\\", System.StringComparison.Ordinal);

    /// <summary>A case-insensitive comparison key: normalized and upper-cased.</summary>
    public static string Key(string path) => Normalize(path).ToUpperInvariant();
}
