using BraleRa.Games.Models;

namespace BraleRa.Games.Platform;

/// <summary>Starts a <see cref="LaunchCommand"/> and returns whether it began.</summary>
public interface IGameLauncher
{
    /// <summary>True when the launch was, to the extent this seam can say, successful.</summary>
    bool Launch(LaunchCommand command);
}
