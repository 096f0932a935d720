/*
 * Implements IFileSystem by passing each call to System.IO on the real disk, with Instance as one
 * shared object for callers to use.
 */
namespace BraleRa.Games.Platform;

public sealed class PhysicalFileSystem : IFileSystem
{
    public static PhysicalFileSystem Instance { get; } = new();
    public bool FileExists(string path) => File.Exists(path);
    public bool DirectoryExists(string path) => Directory.Exists(path);
    public string ReadAllText(string path) => File.ReadAllText(path);
    public long GetFileSize(string path) => new FileInfo(path).Length;
    public IEnumerable<string> EnumerateFiles(string directory, string searchPattern)
    {
        // ToList runs the enumeration inside the try, so an IO or access error while listing gives
        // an empty list instead of escaping later when the caller iterates.
        try { return Directory.EnumerateFiles(directory, searchPattern, SearchOption.TopDirectoryOnly).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }
    public IEnumerable<string> EnumerateDirectories(string directory)
    {
        try { return Directory.EnumerateDirectories(directory).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }
}
