namespace BraleRa.Games.Models;

/// <summary>One installed game, as a store reports it.</summary>
public sealed class Game
{
    /// <summary>
    /// Built by MakeId, so the same key in two stores, as in steam:10 and epic:10, gives two
    /// different ids.
    /// </summary>
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required StoreKind Store { get; init; }
    public required LaunchCommand Launch { get; init; }
    /// <summary>
    /// Null when the store names no install folder.
    /// </summary>
    public string? InstallPath { get; init; }
    public string? ArtPath { get; init; }
    /// <summary>
    /// Steam sets None exactly when it found no art and ArtPath is null.
    /// </summary>
    public ArtShape ArtShape { get; init; }

    /// <summary>The order on the shelf: by title, whatever its case.</summary>
    public string SortKey => Title.ToUpperInvariant();

    /// <summary>An id unique across stores: the store's name and its own key, as in <c>steam:10</c>.</summary>
    public static string MakeId(StoreKind store, string key) => $"{store.ToString().ToLowerInvariant()}:{key}";
}

/// <summary>What starts a game: a URI the shell opens, or a program.</summary>
public sealed record LaunchCommand(LaunchKind Kind, string Target, string? Arguments, string? WorkingDirectory)
{
    /// <summary>
    /// A URI carries no arguments or working directory of its own, so both stay null.
    /// </summary>
    public static LaunchCommand ForUri(string uri) => new(LaunchKind.Uri, uri, null, null);

    public static LaunchCommand ForExecutable(string path, string? arguments = null, string? workingDirectory = null) =>
        new(LaunchKind.Executable, path, arguments, workingDirectory);
}

/// <summary>Titles as stores write them, made fit to show.</summary>
public static class TitleText
{
    /// <summary>Without trademark signs, and with runs of white space made one space.</summary>
    public static string Clean(string title) =>
        string.Join(' ', title.Replace("™", "").Replace("®", "").Replace("©", "")
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
