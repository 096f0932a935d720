namespace BraleRa.Core;

/// <summary>The commands a phone may send about the PC's power and session.</summary>
public static class PowerActions
{
    public const string Status = "status";
    public const string Shutdown = "shutdown";
    public const string Restart = "restart";
    public const string Sleep = "sleep";
    public const string Lock = "lock";

    public static bool IsValid(string? action) => action is Status or Shutdown or Restart or Sleep or Lock;
}

/// <summary>What the PC does when a phone asks it to power off, restart, sleep or lock.</summary>
public interface IPowerActions
{
    Task ShutdownAsync();
    Task RestartAsync();
    Task SleepAsync();
    Task LockAsync();
}
