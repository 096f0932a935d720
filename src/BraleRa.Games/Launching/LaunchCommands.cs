using System;
using BraleRa.Games.Models;

namespace BraleRa.Games.Launching;

/// <summary>Builds the <see cref="LaunchCommand"/> for each store's well-known launch handle.</summary>
public static class LaunchCommands
{
    public static LaunchCommand Steam(string appId) => LaunchCommand.ForUri($"steam://rungameid/{appId}");

    /// <summary>Epic's launcher needs only the app name; namespace and catalog item are added in
    /// front of it when both are present.</summary>
    public static LaunchCommand Epic(string appName, string catalogNamespace, string catalogItemId)
    {
        // Either catalog part null or empty falls back to the bare app name. Otherwise the parts
        // join with an escaped colon (%3A), and each part is escaped first, so a colon inside one
        // cannot pose as a separator: "ns", "item", "App" gives "ns%3Aitem%3AApp".
        var join = string.IsNullOrEmpty(catalogNamespace) || string.IsNullOrEmpty(catalogItemId)
            ? Uri.EscapeDataString(appName)
            : $"{Uri.EscapeDataString(catalogNamespace)}%3A{Uri.EscapeDataString(catalogItemId)}%3A{Uri.EscapeDataString(appName)}";
        // The join is already escaped, so it goes in as is; the launch and silent flags are fixed
        // for every Epic title.
        return LaunchCommand.ForUri($"com.epicgames.launcher://apps/{join}?action=launch&silent=true");
    }

    /// <summary>Xbox titles are started through Explorer's AppsFolder handle, which the shell
    /// resolves to the package's entry point. The AppUserModelID is passed on unchanged.</summary>
    public static LaunchCommand Xbox(string appUserModelId) => new(LaunchKind.Executable,
        "explorer.exe", $"shell:AppsFolder\\{appUserModelId}", null);

    /// <summary>Ubisoft Connect's desktop protocol (<c>uplay://launch/&lt;id&gt;/0</c>), with the id
    /// escaped.</summary>
    public static LaunchCommand Ubisoft(string gameId) =>
        LaunchCommand.ForUri($"uplay://launch/{Uri.EscapeDataString(gameId)}/0");

    /// <summary>EA's desktop protocol (<c>origin2://game/launch</c>): one or more offer ids
    /// comma-joined inside a single query value. Each id is escaped individually, then the commas
    /// between them are real delimiters.</summary>
    public static LaunchCommand Ea(System.Collections.Generic.IEnumerable<string> contentIds) =>
        LaunchCommand.ForUri(
            "origin2://game/launch?offerIds="
            + string.Join(",", System.Linq.Enumerable.Select(contentIds, Uri.EscapeDataString))
            + "&autoDownload=1");

    /// <summary>A plain executable with optional arguments and working directory.</summary>
    public static LaunchCommand Executable(string path, string arguments = null, string workingDirectory = null) =>
        LaunchCommand.ForExecutable(path, arguments, workingDirectory);
}
