/*
 * Reads one Epic launcher item file as JSON into an immutable record, accepting comments and
 * trailing commas, and decides from its incomplete flag, main-game link and categories whether it
 * counts as a game. Parse needs a JSON object with a non-blank AppName. Other string fields become
 * null when absent or not strings.
 */
using System.Text.Json;

namespace BraleRa.Games.Parsing;

/// <summary>The interesting fields of an Epic Games Launcher <c>*.item</c> file.</summary>
/// <remarks>
/// <c>CatalogNamespace</c>/<c>CatalogItemId</c> together identify the catalog item and
/// <c>InstallLocation</c> is the install root directory.
/// </remarks>
public sealed record EpicManifest(
    string AppName,
    string DisplayName,
    string? CatalogNamespace,
    string? CatalogItemId,
    string? InstallLocation,
    string? LaunchExecutable,
    string? MainGameAppName,
    bool IsIncompleteInstall,
    IReadOnlyList<string> AppCategories)
{
    /// <summary>
    /// False for incomplete installs, for manifests whose <see cref="MainGameAppName"/> names another
    /// app, and for manifests with a non-empty <see cref="AppCategories"/> that lacks "games".
    /// </summary>
    public bool IsGame => !IsIncompleteInstall
        && (string.IsNullOrEmpty(MainGameAppName) || MainGameAppName.Equals(AppName, StringComparison.OrdinalIgnoreCase))
        && (AppCategories.Count == 0 || AppCategories.Contains("games", StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Throws FormatException for a non-object root or a blank AppName; malformed JSON surfaces as
    /// JsonException from JsonDocument.Parse instead.
    /// </summary>
    public static EpicManifest Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip
        });

        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new FormatException("Epic manifest is not a JSON object.");

        string? appName = GetString(root, "AppName");
        if (string.IsNullOrWhiteSpace(appName))
            throw new FormatException("Epic manifest has no AppName.");

        var categories = new List<string>();
        // A missing or non-array AppCategories leaves the list empty, which IsGame accepts as a
        // game.
        if (root.TryGetProperty("AppCategories", out JsonElement array) && array.ValueKind == JsonValueKind.Array)
        {
            // Non-string and null entries are dropped, so ["games", 3] yields only "games".
            foreach (JsonElement item in array.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String && item.GetString() is { } category)
                    categories.Add(category);
        }

        // An empty or missing DisplayName falls back to appName, but a whitespace-only one has
        // length above zero and is kept.
        return new EpicManifest(
            AppName: appName,
            DisplayName: GetString(root, "DisplayName") is { Length: > 0 } display ? display : appName,
            CatalogNamespace: GetString(root, "CatalogNamespace"),
            CatalogItemId: GetString(root, "CatalogItemId"),
            InstallLocation: GetString(root, "InstallLocation"),
            LaunchExecutable: GetString(root, "LaunchExecutable"),
            MainGameAppName: GetString(root, "MainGameAppName"),
            IsIncompleteInstall: root.TryGetProperty("bIsIncompleteInstall", out JsonElement incomplete)
                && incomplete.ValueKind == JsonValueKind.True,
            AppCategories: categories);
    }

    /// <summary>
    /// A number or boolean under the name reads as null, the same as absence.
    /// </summary>
    private static string? GetString(JsonElement root, string name)
        => root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
}
