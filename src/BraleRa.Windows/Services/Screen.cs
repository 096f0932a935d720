using System.Runtime.InteropServices;

namespace BraleRa.Windows.Services;

/// <summary>"Turning the computer on" turns the screen on — and a bare DISPLAY state is not enough.</summary>
public static class Screen
{
    private const uint ES_SYSTEM_REQUIRED = 0x1;
    private const uint ES_DISPLAY_REQUIRED = 0x2;
    private const uint INPUT_MOUSE = 0;
    private const uint MOUSEEVENTF_MOVE = 0x1;

    private static readonly TimeSpan Hold = TimeSpan.FromMinutes(10);
    /// <summary>
    /// MinValue means no resume since start, so OnPhone returns at once.
    /// </summary>
    private static long _resumedAt = long.MinValue;

    private static int _waiting;

    /// <summary>The machine resumed: keep it awake and let the next phone request nudge the screen.</summary>
    public static void OnResume()
    {
        // TickCount64 counts milliseconds and ignores changes to the wall clock.
        Interlocked.Exchange(ref _resumedAt, Environment.TickCount64);
        Interlocked.Exchange(ref _waiting, 1);
        KeepAwake();
    }

    /// <summary>A phone asked for the look-up. Within the hold after a resume, keep the machine awake and nudge the screen.</summary>
    public static void OnPhone()
    {
        var at = Interlocked.Read(ref _resumedAt);
        // Example: resumed at tick 1,000,000 and asked at 1,700,000 gives 700,000 ms, beyond the
        // 600,000 ms hold, so the request is ignored.
        if (at == long.MinValue || Environment.TickCount64 - at > Hold.TotalMilliseconds) return;

        KeepAwake();
        // Exchange lets only one of several concurrent requests see 1.
        if (Interlocked.Exchange(ref _waiting, 0) == 1) Nudge();   // once per resume, not per request
    }

    /// <summary>Keeps the machine awake and nudges the screen on.</summary>
    public static void TurnOn()
    {
        KeepAwake();
        Nudge();
    }

    /// <summary>
    /// Without ES_CONTINUOUS this resets the idle timers once rather than holding the state.
    /// </summary>
    private static void KeepAwake() => SetThreadExecutionState(ES_DISPLAY_REQUIRED | ES_SYSTEM_REQUIRED);

    private static void Nudge()
    {
        Input[] pair = { Move(1), Move(-1) };   // away AND back, so the cursor does not move
        // SendInput rejects a size that differs from its own INPUT size. Marshal.SizeOf gives 40
        // here.
        SendInput((uint)pair.Length, pair, Marshal.SizeOf<Input>());
    }

    /// <summary>
    /// No ABSOLUTE flag, so X is a relative move of one pixel.
    /// </summary>
    private static Input Move(int x) => new() { Type = INPUT_MOUSE, X = x, Flags = MOUSEEVENTF_MOVE };

    [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint state);

    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);

    /// <summary>
    /// Offsets follow the 64-bit INPUT layout: the mouse data at 8, dwFlags at 20, 40 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct Input
    {
        [FieldOffset(0)] public uint Type;
        [FieldOffset(8)] public int X;
        [FieldOffset(12)] public int Y;
        [FieldOffset(20)] public uint Flags;
    }
}
