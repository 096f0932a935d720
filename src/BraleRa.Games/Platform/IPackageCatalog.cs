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
