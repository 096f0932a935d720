using BraleRa.Games.Launching;
using BraleRa.Games.Models;
using BraleRa.Games.Parsing;
using BraleRa.Games.Platform;

namespace BraleRa.Games.Sources;

/// <summary>
/// Xbox / Microsoft Store games. These are store-signed Windows packages that ship a
/// <c>MicrosoftGame.config</c>; packages without one are not treated as games.
///
/// The display name comes from <c>MicrosoftGame.config</c> when the manifest's <c>DisplayName</c>
/// is empty or an unresolved <c>ms-resource:</c> reference.
///
/// Framework/Resource/unsigned packages are skipped before the config is read.
///
/// One package, one entry, identified by its family name and launched through its first AUMID.
/// </summary>
public sealed class XboxSource : ILibrarySource
{
    private IFileSystem FileSystem;
    private IPackageCatalog Catalog;

    public XboxSource(IFileSystem fileSystem, IPackageCatalog catalog)
    {
        FileSystem = fileSystem;
        Catalog = catalog;
    }

    public StoreKind Store => StoreKind.Xbox;

    public async Task<IReadOnlyList<Game>> ScanAsync(CancellationToken cancellationToken)
    {
        List<Game> games = [];

        foreach (InstalledPackage package in await Catalog.GetPackagesAsync(cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // These cheap flag checks run first, so framework, resource and unsigned packages
            // never touch the file system.
            if (package.IsFramework || package.IsResource || !package.IsStoreSigned || string.IsNullOrWhiteSpace(package.InstallPath))
                continue;

            string configPath = WinPath.Combine(package.InstallPath, "MicrosoftGame.config");
            if (!FileSystem.FileExists(configPath))
                continue;

            MicrosoftGameConfig config;
            try { config = MicrosoftGameConfig.Parse(FileSystem.ReadAllText(configPath)); }
            catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException)
            {
                // An unreadable or malformed config still yields a game; only the config title and
                // logos are lost.
                config = new MicrosoftGameConfig(null, null, null, null);
            }

            IReadOnlyList<string> aumids;
            // A failure to list AUMIDs skips just this package, but cancellation still propagates.
            try { aumids = await Catalog.GetAppUserModelIdsAsync(package.FullName, cancellationToken).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                continue;
            }

            // A package without applications has nothing to launch.
            if (aumids.Count == 0)
                continue;

            // Title precedence is manifest name, then config name, then family name. For example,
            // "ms-resource:AppName" with no config title gives the family name.
            string title = string.IsNullOrWhiteSpace(package.DisplayName) || package.DisplayName.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase)
                ? config.DisplayName ?? package.FamilyName
                : package.DisplayName;

            // Art prefers the larger square logos, 480 before 150, then the shell logo, with the
            // store logo last.
            string? art = ResolveAsset(package.InstallPath, config.Square480Logo)
                      ?? ResolveAsset(package.InstallPath, config.Square150Logo)
                      ?? ResolveAbsoluteAsset(package.LogoPath)
                      ?? ResolveAsset(package.InstallPath, config.StoreLogo);

            // The Id is keyed on the family name, not the full name, so every package in one
            // family maps to the same Id.
            games.Add(new Game
            {
                Id = Game.MakeId(StoreKind.Xbox, package.FamilyName),
                Title = TitleText.Clean(title),
                Store = StoreKind.Xbox,
                Launch = LaunchCommands.Xbox(aumids[0]),
                InstallPath = package.InstallPath,
                ArtPath = art,
                ArtShape = art is null ? ArtShape.None : ArtShape.Square
            });
        }

        return games;
    }

    private string? ResolveAsset(string installPath, string? relative)
        => string.IsNullOrWhiteSpace(relative) ? null : ResolveAbsoluteAsset(WinPath.Combine(installPath, relative));

    /// <summary>
    /// Returns the path itself when the file exists; otherwise the resource-qualified sibling
    /// (<c>name.qualifiers.ext</c>) in the same directory with the highest <c>scale-</c> value,
    /// then the largest size. Filename matching is case-insensitive.
    /// </summary>
    internal string? ResolveAbsoluteAsset(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (FileSystem.FileExists(path)) return path;

        string? directory = WinPath.GetDirectoryName(path);
        if (directory is null || !FileSystem.DirectoryExists(directory)) return null;

        // For Logo.png, Logo.scale-200.png beats Logo.scale-100.png; siblings without a scale rank
        // as 0 and are ordered by size.
        string stem = WinPath.GetFileNameWithoutExtension(path);
        string extension = WinPath.GetExtension(path);

        // `Square44x44Logo` must not match `Square44x44LogoLargeTile.png` — hence `stem + "."`.
        return FileSystem.EnumerateFiles(directory, stem + ".*" + extension)
            .Where(f => WinPath.GetFileName(f).StartsWith(stem + ".", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(ScaleOf)
            .ThenByDescending(f => SafeSize(f))
            .FirstOrDefault();
    }

    /// <summary>
    /// Digits after "scale-" are read up to the first non-digit, so "Logo.scale-200_contrast-black"
    /// gives 200. No digits or an overflowing number gives 0.
    /// </summary>
    private static int ScaleOf(string file)
    {
        string name = WinPath.GetFileNameWithoutExtension(file);
        int at = name.IndexOf("scale-", StringComparison.OrdinalIgnoreCase);
        if (at < 0) return 0;
        return int.TryParse(new string(name.Substring(at + 6).TakeWhile(char.IsDigit).ToArray()), out int scale) ? scale : 0;
    }

    /// <summary>
    /// An unreadable size counts as 0, so that file sorts last among equal scales instead of
    /// aborting the scan.
    /// </summary>
    private long SafeSize(string file)
    {
        try { return FileSystem.GetFileSize(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }
}
