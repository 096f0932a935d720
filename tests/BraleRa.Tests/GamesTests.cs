using BraleRa.Games.Launching;
using BraleRa.Games.Models;
using BraleRa.Games.Parsing;
using BraleRa.Games.Platform;
using BraleRa.Games.Sources;
using BraleRa.Stubs;

namespace BraleRa.Tests;

public sealed class SteamSourceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, and Dispose deletes it, so files written by one test
    /// never reach another.
    /// </summary>
    private readonly TempFolder _folder = new();
    private readonly StandInFileSystem _fs;

    public SteamSourceTests() => _fs = new StandInFileSystem(_folder.Path);

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Creates the parent directories first because File.WriteAllText throws when the directory is
    /// missing; the file lands at _fs.Real(path), so the source reads it back through _fs under its
    /// Windows-style path.
    /// </summary>
    private void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_fs.Real(path))!);
        File.WriteAllText(_fs.Real(path), text);
    }

    /// <summary>
    /// Builds a minimal app manifest whose installdir equals the name; for example, Manifest("40",
    /// "Portal 2", 4) leads to the expected install path D:\SteamLibrary\steamapps\common\Portal 2.
    /// </summary>
    private static string Manifest(string id, string name, int flags) =>
        $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{id}\"\n\t\"name\"\t\t\"{name}\"\n\t\"StateFlags\"\t\t\"{flags}\"\n\t\"installdir\"\t\t\"{name}\"\n}}\n";

    [Fact]
    public async Task ScanAsync_FindsTheFullyInstalledGamesOfEveryLibrary()
    {
        // Lists two libraries, C:\Steam and D:\SteamLibrary, with backslashes doubled as the file
        // format escapes them; the second library's manifest is expected to be found too.
        Write(@"C:\Steam\steamapps\libraryfolders.vdf",
            "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"C:\\\\Steam\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"D:\\\\SteamLibrary\"\n\t\t\"apps\" { \"40\" \"1\" }\n\t}\n}\n");
        // The ™ in this name is expected to be dropped from the title.
        Write(@"C:\Steam\steamapps\appmanifest_10.acf", Manifest("10", "Counter-Strike™", 4));
        // A truncated manifest without name or flags, which the scan is expected to skip.
        Write(@"C:\Steam\steamapps\appmanifest_20.acf", "\"AppState\"\n{\n\t\"appid\"\t\"20\"\n");
        // Flags 1026 are expected to leave this game out, since only ids 10 and 40 come back.
        Write(@"C:\Steam\steamapps\appmanifest_30.acf", Manifest("30", "Updating", 1026));
        Write(@"D:\SteamLibrary\steamapps\appmanifest_40.acf", Manifest("40", "Portal 2", 4));
        // Game 10 has both a portrait and a header image, and the portrait is expected to win;
        // game 40 has only a header in a per-id subfolder, giving Landscape.
        Write(@"C:\Steam\appcache\librarycache\10_library_600x900.jpg", "x");
        Write(@"C:\Steam\appcache\librarycache\10_header.jpg", "x");
        Write(@"C:\Steam\appcache\librarycache\40\header.jpg", "x");
        // The registry gives the path with forward slashes, while every expected path uses
        // backslashes.
        var registry = new StandInRegistry().Set(RegistryRoot.CurrentUser, @"Software\Valve\Steam", "SteamPath", "C:/Steam");

        // Sorted by id so the assertions do not depend on scan order.
        var games = (await new SteamSource(_fs, registry).ScanAsync(CancellationToken.None)).OrderBy(g => g.Id).ToList();

        Assert.Equal(["steam:10", "steam:40"], games.Select(g => g.Id));
        Assert.Equal(["Counter-Strike", "Portal 2"], games.Select(g => g.Title));
        Assert.Equal(LaunchCommand.ForUri("steam://rungameid/10"), games[0].Launch);
        Assert.Equal((@"C:\Steam\appcache\librarycache\10_library_600x900.jpg", ArtShape.Portrait), (games[0].ArtPath, games[0].ArtShape));
        Assert.Equal((@"C:\Steam\appcache\librarycache\40\header.jpg", ArtShape.Landscape), (games[1].ArtPath, games[1].ArtShape));
        Assert.Equal(@"D:\SteamLibrary\steamapps\common\Portal 2", games[1].InstallPath);
        Assert.Equal("Steam", games[0].Store.DisplayName());
    }

    [Fact]
    public async Task ScanAsync_FallsBackToTheMachineKey_AndFindsNothingWithoutSteam()
    {
        // No libraryfolders.vdf is written here, yet the manifest under the install path's
        // steamapps is still expected to be found, with no art, so ArtShape is None.
        Write(@"E:\Valve\Steam\steamapps\appmanifest_70.acf", Manifest("70", "Half-Life", 4));
        var machine = new StandInRegistry().Set(RegistryRoot.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath", @"E:\Valve\Steam");

        var game = Assert.Single(await new SteamSource(_fs, machine).ScanAsync(CancellationToken.None));

        Assert.Equal(("steam:70", ArtShape.None), (game.Id, game.ArtShape));
        // With an empty registry, no Steam path is found and the result is empty.
        Assert.Empty(await new SteamSource(_fs, new StandInRegistry()).ScanAsync(CancellationToken.None));
    }
}

public sealed class XboxSourceTests : IDisposable
{
    /// <summary>
    /// Returns the given packages and derives one app id per package from the part of the full name
    /// before the first '_'; for example, "Halo_1.0_x64" gives "Halo_8wekyb3d8bbwe!Game".
    /// </summary>
    private sealed class Catalog(params InstalledPackage[] packages) : IPackageCatalog
    {
        public Task<IReadOnlyList<InstalledPackage>> GetPackagesAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<InstalledPackage>>(packages);

        public Task<IReadOnlyList<string>> GetAppUserModelIdsAsync(string packageFullName, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<string>>([packageFullName.Split('_')[0] + "_8wekyb3d8bbwe!Game"]);
    }

    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task ScanAsync_TitlesFromTheConfig_SkipsFrameworkAndUnsigned_AndPicksTheLargestScale()
    {
        var fs = new StandInFileSystem(_folder.Path);
        // All three packages get a config, so only the framework and signed flags separate the one
        // kept from the two skipped.
        foreach (var name in new[] { "Halo", "Framework", "Sideloaded" })
        {
            Directory.CreateDirectory(fs.Real($@"C:\XboxGames\{name}\Assets"));
            File.WriteAllText(fs.Real($@"C:\XboxGames\{name}\MicrosoftGame.config"),
                $"<Game><ShellVisuals DefaultDisplayName=\"{name} Infinite\" Square480x480Logo=\"Assets\\Logo480.png\" /></Game>");
        }
        // Scales are written out of order; scale-400 is expected as the largest.
        foreach (var scale in new[] { "scale-100", "scale-400", "scale-200" })
            File.WriteAllText(fs.Real($@"C:\XboxGames\Halo\Assets\Logo480.{scale}.png"), "x");
        // The display name is only a resource reference, so the expected title "Halo Infinite" has
        // to come from MicrosoftGame.config.
        InstalledPackage Package(string name, bool framework = false, bool signed = true) =>
            new($"{name}_1.0_x64", $"{name}_8wekyb3d8bbwe", "ms-resource:Title", $@"C:\XboxGames\{name}", null, framework, false, signed);

        var games = await new XboxSource(fs, new Catalog(Package("Halo"), Package("Framework", framework: true), Package("Sideloaded", signed: false)))
            .ScanAsync(CancellationToken.None);

        var game = Assert.Single(games);
        Assert.Equal(("xbox:Halo_8wekyb3d8bbwe", "Halo Infinite"), (game.Id, game.Title));
        Assert.Equal(@"C:\XboxGames\Halo\Assets\Logo480.scale-400.png", game.ArtPath);
        Assert.Equal(new LaunchCommand(LaunchKind.Executable, "explorer.exe", @"shell:AppsFolder\Halo_8wekyb3d8bbwe!Game", null), game.Launch);
        // An unclosed document is expected to raise FormatException.
        Assert.Throws<FormatException>(() => MicrosoftGameConfig.Parse("<Game>"));
    }
}

public class GameParsingTests
{
    [Fact]
    public void EpicManifest_IsGame_LeavesOutIncompleteInstallsAddOnsAndNonGames()
    {
        Assert.True(EpicManifest.Parse("""{"AppName":"Fortnite","AppCategories":["public","games"]}""").IsGame);
        Assert.False(EpicManifest.Parse("""{"AppName":"Fortnite","bIsIncompleteInstall":true}""").IsGame);
        // A manifest naming a MainGameAppName is treated as an add-on, not a game.
        Assert.False(EpicManifest.Parse("""{"AppName":"Skins","MainGameAppName":"Fortnite"}""").IsGame);
        Assert.False(EpicManifest.Parse("""{"AppName":"Engine","AppCategories":["engines"]}""").IsGame);
        // A manifest without AppName is expected to be rejected.
        Assert.Throws<FormatException>(() => EpicManifest.Parse("""{"DisplayName":"x"}"""));
    }

    [Fact]
    public void EaInstallerData_ReadsDistinctContentIdsInAnyNamespaceOrCase()
    {
        // Expects matching regardless of namespace and case, trimming of " 1002 ", removal of the
        // repeated 1001 and skipping of the empty element.
        var ids = EaInstallerData.ParseContentIds(
            """<DiPManifest xmlns="urn:x"><contentIDs><contentID>1001</contentID><ContentId> 1002 </ContentId><contentID>1001</contentID><contentID/></contentIDs></DiPManifest>""");

        Assert.Equal(["1001", "1002"], ids);
        Assert.Throws<FormatException>(() => EaInstallerData.ParseContentIds("<DiPManifest>"));
    }

    [Fact]
    public void LaunchCommands_EscapeEachPartOfTheStoresUris()
    {
        // Namespace, item and app name are joined with colons, and the colons and spaces end up
        // escaped.
        Assert.Equal("com.epicgames.launcher://apps/ns%3Aitem%201%3AMy%20Game?action=launch&silent=true", LaunchCommands.Epic("My Game", "ns", "item 1").Target);
        // With an empty namespace, only the escaped app name is expected and the item is left out.
        Assert.Equal("com.epicgames.launcher://apps/a%2Fb?action=launch&silent=true", LaunchCommands.Epic("a/b", "", "item").Target);
        // Each offer id is escaped on its own, then joined with a literal comma.
        Assert.Equal("origin2://game/launch?offerIds=OFB%3A1,OFB%262&autoDownload=1", LaunchCommands.Ea(["OFB:1", "OFB&2"]).Target);
        Assert.Equal("uplay://launch/5%2061/0", LaunchCommands.Ubisoft("5 61").Target);
    }

    [Fact]
    public void TitleTile_TakesInitialsPastALeadingThe_AndAStableColour()
    {
        // A leading "The" is skipped, so "The Witcher 3" gives "W3"; an empty title gives "?".
        Assert.Equal("W3", TitleTile.For("The Witcher 3").Initials);
        Assert.Equal("HA", TitleTile.For("halo™").Initials);
        Assert.Equal("?", TitleTile.For("").Initials);
        // The same title must give equal tiles, so the colour does not vary between calls.
        Assert.Equal(TitleTile.For("Portal 2"), TitleTile.For("Portal 2"));
    }
}
