namespace BraleRa.Games.Platform;

/// <summary>The one seam this library has against the filesystem, so tests never need to stand up a
/// real directory just to exercise a parse.</summary>
public interface IFileSystem
{
    bool FileExists(string path);
    bool DirectoryExists(string path);

    /// <summary>The whole file as text.</summary>
    string ReadAllText(string path);

    /// <summary>Bytes, for size estimation.</summary>
    long GetFileSize(string path);

    System.Collections.Generic.IEnumerable<string> EnumerateFiles(string directory, string searchPattern);

    System.Collections.Generic.IEnumerable<string> EnumerateDirectories(string directory);
}
