// Stand-in for Windows' power and session calls (shutdown.exe, SetSuspendState, LockWorkStation) behind
// IPowerActions: nothing is powered off or locked. Each action is recorded and printed.
using BraleRa.Core;

namespace BraleRa.Stubs;

public sealed class StandInPowerActions : IPowerActions
{
    public List<string> Actions { get; } = [];

    public Task ShutdownAsync() => Record(PowerActions.Shutdown);
    public Task RestartAsync() => Record(PowerActions.Restart);
    public Task SleepAsync() => Record(PowerActions.Sleep);
    public Task LockAsync() => Record(PowerActions.Lock);

    private Task Record(string action)
    {
        lock (Actions) Actions.Add(action);
        Console.WriteLine($"[power] {action}");
        return Task.CompletedTask;
    }
}
