/*
 * Keeps one cached scan of installed games and reuses it for up to five minutes. List, Art and
 * Launch read the cache under _lock. Refresh starts ScanAsync on the thread pool only when no scan
 * is running and the cache is missing or stale. ScanAsync fills a new dictionary and swaps it in
 * under the lock, so readers see either the old set or the new one. Playing skips the cache and
 * asks Steam's registry keys directly, and Launch turns the screen on before it starts a game.
 */
using Microsoft.Win32;
using BraleRa.Core;
using BraleRa.Games;
using BraleRa.Games.Models;
using BraleRa.Games.Platform;
using BraleRa.Games.Sources;

namespace BraleRa.Windows.Services;

/// <summary>Holds the scan, because scanning costs seconds and each request asks in turn.</summary>
public sealed class GameHost : IGameHost
{
    /// <summary>
    /// A scan that finished 4 minutes ago is reused, and at 6 minutes the next Refresh starts a new
    /// one.
    /// </summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(5);

    private readonly ProcessGameLauncher _launcher = new();
    private readonly object _lock = new();
    /// <summary>
    /// Null until the first scan finishes, then replaced whole and never changed in place.
    /// </summary>
    private Dictionary<string, Game>? _games;
    private DateTime _scannedAt;
    private Task? _scan;

    public GamesResponse List()
    {
        // List never waits for a scan: before the first one finishes it returns false with an
        // empty list, and after that it serves the old set while a new scan runs.
        Refresh();
        lock (_lock)
        {
            if (_games is null) return new GamesResponse(false, Array.Empty<GameInfo>());
            // The ordinal sort on SortKey gives a stable order. The art flag only means ArtPath is
            // set, and Art can still return null for that game.
            return new GamesResponse(true,
                _games.Values.OrderBy(g => g.SortKey, StringComparer.Ordinal)
                             .Select(g => new GameInfo(g.Id, g.Title, g.Store.DisplayName(), g.ArtPath is not null))
                             .ToList());
        }
    }

    public byte[]? Art(string id)
    {
        var path = Find(id)?.ArtPath;
        if (path is null) return null;
        try
        {
            var file = new FileInfo(path);
            // A missing file, a file larger than GameActions.MaxArtBytes, or a read error gives
            // null.
            return file.Exists && file.Length <= GameActions.MaxArtBytes ? File.ReadAllBytes(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public bool Launch(string id)
    {
        var game = Find(id);
        if (game is null) return false;
        // The screen is woken even when the launch then fails.
        Screen.TurnOn();
        return _launcher.Launch(game.Launch);
    }

    /// <summary>Asks Steam's registry keys whether a game is running or updating right now.</summary>
    public PlayingResponse Playing()
    {
        try
        {
            using var steam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            // A positive DWORD means a game is running, so RunningAppID 440 yields the Steam id
            // made from "440" with updating false. Zero or a missing value falls through to the
            // update check.
            if (steam?.GetValue("RunningAppID") is int running && running > 0)
                return new PlayingResponse(Game.MakeId(StoreKind.Steam, running.ToString()), false);

            using var apps = steam?.OpenSubKey("Apps");
            // The first app, in subkey order, with a nonzero Updating value wins.
            foreach (var name in apps?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var app = apps!.OpenSubKey(name);
                if (app?.GetValue("Updating") is int and not 0)
                    return new PlayingResponse(Game.MakeId(StoreKind.Steam, name), true);
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException) { }
        // A missing Steam key, nothing running or updating, or a registry access error all give
        // (null, false).
        return new PlayingResponse(null, false);
    }

    /// <summary>Starts a scan when none is running and the last one is stale. The first asker receives the old answer; the next one has it done.</summary>
    public void Refresh()
    {
        lock (_lock)
        {
            // The check and the assignment to _scan sit under one lock, so two callers cannot
            // start two scans.
            if (_scan is { IsCompleted: false } || (_games is not null && DateTime.UtcNow - _scannedAt < MaxAge)) return;
            _scan = Task.Run(ScanAsync);
        }
    }

    private Game? Find(string id)
    {
        lock (_lock) return _games?.GetValueOrDefault(id);
    }

    private async Task ScanAsync()
    {
        var sources = new ILibrarySource[] { new SteamSource(PhysicalFileSystem.Instance, new WindowsRegistry()) };

        // Keys compare ordinally, and TryAdd keeps the first game when two sources report the same
        // id.
        var found = new Dictionary<string, Game>(StringComparer.Ordinal);
        foreach (var source in sources)
        {
            try
            {
                foreach (var game in await source.ScanAsync(CancellationToken.None))
                    found.TryAdd(game.Id, game);
            }
            catch (Exception) { }   // one store failing does not hide the others'
        }

        lock (_lock)
        {
            // If every source failed, found is empty, but it still replaces the old set and counts
            // as fresh for MaxAge.
            _games = found;
            _scannedAt = DateTime.UtcNow;
        }
    }
}
