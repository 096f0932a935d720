namespace BraleRa.Games.Models;

/// <summary>How a <see cref="LaunchCommand"/> must be started.</summary>
public enum LaunchKind
{
    /// <summary>
    /// As the first member, Uri is the default value of an unset LaunchKind.
    /// </summary>
    Uri,
    Executable
}
