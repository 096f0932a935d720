namespace BraleRa.Games.Platform;

/// <summary>One package as reported by the shell.</summary>
/// <param name="DisplayName">
/// May be an unresolved <c>ms-resource:</c> reference — callers that want a title must fall back
/// to the family name or consult the package's <c>MicrosoftGame.config</c>.
/// </param>
public sealed record InstalledPackage(
    string FullName,
    string FamilyName,
    string DisplayName,
    string InstallPath,
    string? LogoPath,
    bool IsFramework,
    bool IsResource,
    bool IsStoreSigned);
