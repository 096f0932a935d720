namespace BraleRa.Games.Platform;

/// <summary>The installed-package reach this library needs for Xbox titles, isolated behind its own
/// interface so the decision logic stays testable without a live package database.</summary>
public interface IPackageCatalog
{
    /// <summary>Every package the current user has installed (see <see cref="InstalledPackage"/>).</summary>
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<InstalledPackage>> GetPackagesAsync(
        System.Threading.CancellationToken cancellationToken);

    /// <summary>The AppUserModelIDs registered for one package, given its full name.</summary>
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>> GetAppUserModelIdsAsync(
        string packageFullName, System.Threading.CancellationToken cancellationToken);
}

public sealed class PhysicalFileSystem : IFileSystem
{
    public static PhysicalFileSystem Instance { get; } = new();
    public bool FileExists(string path) => File.Exists(path);
    public bool DirectoryExists(string path) => Directory.Exists(path);
    public string ReadAllText(string path) => File.ReadAllText(path);
    public long GetFileSize(string path) => new FileInfo(path).Length;
    public IEnumerable<string> EnumerateFiles(string directory, string searchPattern)
    {
        try { return Directory.EnumerateFiles(directory, searchPattern, SearchOption.TopDirectoryOnly).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }
    public IEnumerable<string> EnumerateDirectories(string directory)
    {
        try { return Directory.EnumerateDirectories(directory).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }
}
