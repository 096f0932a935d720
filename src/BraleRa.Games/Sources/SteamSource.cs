using BraleRa.Games.Launching;
using BraleRa.Games.Models;
using BraleRa.Games.Parsing;
using BraleRa.Games.Platform;

namespace BraleRa.Games.Sources;

/// <summary>
/// Steam games: Steam's folder from the registry, its libraries from <c>steamapps\libraryfolders.vdf</c>,
/// and one game per fully installed <c>appmanifest_*.acf</c>, with its cover from Steam's library cache.
/// </summary>
public sealed class SteamSource(IFileSystem fileSystem, IRegistry registry) : ILibrarySource
{
    /// <summary>The <c>StateFlags</c> bit Steam sets once every file of the app is on disk.</summary>
    private const int FullyInstalled = 4;

    public StoreKind Store => StoreKind.Steam;

    public Task<IReadOnlyList<Game>> ScanAsync(CancellationToken cancellationToken)
    {
        List<Game> games = [];
        var steam = SteamPath();
        // No Steam folder, in the registry or on disk, means no games rather than an error.
        if (steam is null || !fileSystem.DirectoryExists(steam))
            return Task.FromResult<IReadOnlyList<Game>>(games);

        // An app installed in two libraries is listed once, from the first library scanned.
        // Steam's own folder is scanned first.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var library in Libraries(steam))
        {
            var steamapps = WinPath.Combine(library, "steamapps");
            foreach (var manifest in fileSystem.EnumerateFiles(steamapps, "appmanifest_*.acf"))
            {
                // Cancellation is checked once per manifest.
                cancellationToken.ThrowIfCancellationRequested();
                VdfObject? app;
                // A manifest that cannot be read or parsed is skipped, so one bad file never stops
                // the scan.
                try { app = Vdf.Parse(fileSystem.ReadAllText(manifest)).Object("AppState"); }
                catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException) { continue; }

                // Needs a non-empty appid and name, and the FullyInstalled bit in StateFlags:
                // flags 4 or 6 pass, 2 fails. seen.Add comes last, so a partial copy in one
                // library never hides a full copy in another.
                if (app?.String("appid") is not { Length: > 0 } appId || app.String("name") is not { Length: > 0 } name
                    || !int.TryParse(app.String("StateFlags"), out var flags) || (flags & FullyInstalled) == 0
                    || !seen.Add(appId))
                    continue;

                var (art, shape) = Art(steam, appId);
                games.Add(new Game
                {
                    Id = Game.MakeId(StoreKind.Steam, appId),
                    Title = TitleText.Clean(name),
                    Store = StoreKind.Steam,
                    Launch = LaunchCommands.Steam(appId),
                    InstallPath = app.String("installdir") is { Length: > 0 } folder
                        ? WinPath.Combine(steamapps, "common", folder) : null,
                    ArtPath = art,
                    ArtShape = shape,
                });
            }
        }
        return Task.FromResult<IReadOnlyList<Game>>(games);
    }

    private string? SteamPath()
    {
        // The per-user SteamPath wins. The machine-wide InstallPath, under each key SoftwareViews
        // yields, is only the fallback.
        var path = registry.GetString(RegistryRoot.CurrentUser, @"Software\Valve\Steam", "SteamPath");
        path ??= RegistryPaths.SoftwareViews(@"Valve\Steam")
            .Select(key => registry.GetString(RegistryRoot.LocalMachine, key, "InstallPath"))
            .FirstOrDefault(p => !string.IsNullOrEmpty(p));
        // Normalized as the library paths are, so DistinctBy can match Steam's folder against its
        // own entry in libraryfolders.vdf.
        return string.IsNullOrEmpty(path) ? null : WinPath.Normalize(path);
    }

    /// <summary>Steam's own folder, then each library that libraryfolders.vdf names, once each.</summary>
    private IEnumerable<string> Libraries(string steam)
    {
        // Steam's folder goes in first, so it is returned even when libraryfolders.vdf is missing
        // or broken.
        List<string> libraries = [steam];
        var file = WinPath.Combine(steam, "steamapps", "libraryfolders.vdf");
        // A file that fails to parse or read keeps the libraries added so far.
        try
        {
            var folders = fileSystem.FileExists(file) ? Vdf.Parse(fileSystem.ReadAllText(file)).Object("libraryfolders") : null;
            foreach (var (key, value) in folders ?? [])
            {
                // Older files map an index to the path; newer ones to an object holding it.
                var path = value is VdfObject entry ? entry.String("path") : int.TryParse(key, out _) ? value as string : null;
                if (!string.IsNullOrEmpty(path)) libraries.Add(WinPath.Normalize(path));
            }
        }
        catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException) { }
        // Duplicates are dropped by WinPath.Key, keeping the first occurrence.
        return libraries.DistinctBy(WinPath.Key);
    }

    /// <summary>The portrait cover first, else the landscape header, in the flat or the per-app cache layout.</summary>
    private (string?, ArtShape) Art(string steam, string appId)
    {
        var cache = WinPath.Combine(steam, "appcache", "librarycache");
        // Portrait beats landscape in either layout. For app 10 the order is
        // 10_library_600x900.jpg, 10\library_600x900.jpg, 10_header.jpg, then 10\header.jpg.
        foreach (var (name, shape) in new[] { ("library_600x900.jpg", ArtShape.Portrait), ("header.jpg", ArtShape.Landscape) })
            foreach (var path in new[] { WinPath.Combine(cache, $"{appId}_{name}"), WinPath.Combine(cache, appId, name) })
                if (fileSystem.FileExists(path))
                    return (path, shape);
        return (null, ArtShape.None);
    }
}
