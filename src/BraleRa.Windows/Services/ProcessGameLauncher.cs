using System.Diagnostics;
using BraleRa.Games.Models;
using BraleRa.Games.Platform;

namespace BraleRa.Windows.Services;

/// <summary>Opens the URL, and starts the program. A bad launch option must not crash the agent.</summary>
/// <remarks>ComponentModel is the .NET namespace, not the WinUI one</remarks>
public sealed class ProcessGameLauncher : IGameLauncher
{
    public bool Launch(LaunchCommand command)
    {
        // A URI uses only Target. Arguments and working directory apply only to programs, and an
        // empty directory means the current one.
        var start = command.Kind != LaunchKind.Uri
            ? new ProcessStartInfo(command.Target, command.Arguments ?? string.Empty) { WorkingDirectory = command.WorkingDirectory ?? string.Empty }
            : new ProcessStartInfo(command.Target);
        // Needed so a URI opens through its registered handler. .NET defaults this to false.
        start.UseShellExecute = true;
        try
        {
            // Start can return null for a shell launch; disposing only releases the handle, and
            // the game keeps running.
            using var process = Process.Start(start);
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            return false;
        }
    }
}
