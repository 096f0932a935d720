// Stand-in for the Windows file system behind IFileSystem: the root of every drive is one folder on this
// machine, so C:\Games\x.acf is Games/x.acf under it, and names match without regard to case in patterns.
using BraleRa.Games.Models;
using BraleRa.Games.Platform;

namespace BraleRa.Stubs;

public sealed class StandInFileSystem(string root) : IFileSystem
{
    private static readonly EnumerationOptions Windows = new() { MatchCasing = MatchCasing.CaseInsensitive };

    /// <summary>Where the Windows path is on this machine.</summary>
    public string Real(string path)
    {
        var normal = WinPath.Normalize(path);
        return Path.Combine(root, normal.Length > 3 ? normal[3..].Replace('\\', '/') : "");
    }

    public bool FileExists(string path) => File.Exists(Real(path));
    public bool DirectoryExists(string path) => Directory.Exists(Real(path));
    public string ReadAllText(string path) => File.ReadAllText(Real(path));
    public long GetFileSize(string path) => new FileInfo(Real(path)).Length;

    public IEnumerable<string> EnumerateFiles(string directory, string searchPattern) =>
        Directory.Exists(Real(directory))
            ? Directory.EnumerateFiles(Real(directory), searchPattern, Windows).Select(f => WinPath.Combine(directory, Path.GetFileName(f))).ToList()
            : [];

    public IEnumerable<string> EnumerateDirectories(string directory) =>
        Directory.Exists(Real(directory))
            ? Directory.EnumerateDirectories(Real(directory)).Select(d => WinPath.Combine(directory, Path.GetFileName(d))).ToList()
            : [];
}
