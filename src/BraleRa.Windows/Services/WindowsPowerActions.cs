/*
 * Carries out power actions on Windows. Shutdown and restart launch the system's shutdown.exe and
 * return as soon as it starts, without waiting for it to exit. Sleep tries to enable the shutdown
 * privilege on the process token before calling SetSuspendState. Sleep and lock throw a
 * Win32Exception built from the last Win32 error when their native call fails.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using BraleRa.Core;

namespace BraleRa.Windows.Services;

public sealed class WindowsPowerActions : IPowerActions
{
    private const uint TokenAdjustPrivileges = 0x0020;
    private const uint TokenQuery = 0x0008;
    private const uint SePrivilegeEnabled = 0x00000002;

    [DllImport("powrprof.dll", SetLastError = true)]
    private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool LockWorkStation();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? systemName, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(
        nint tokenHandle,
        bool disableAllPrivileges,
        ref TokenPrivileges newState,
        uint bufferLength,
        nint previousState,
        nint returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Mirrors the native TOKEN_PRIVILEGES holding a single LUID-and-attributes entry; Pack = 4
    /// puts the 8-byte Luid at offset 4, right after the count, as the native layout does, so
    /// PrivilegeCount must stay 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint PrivilegeCount;
        public long Luid;
        public uint Attributes;
    }

    public Task ShutdownAsync()
    {
        // /s shuts down, /f closes running applications without prompting, and /t 0 removes the
        // delay.
        return RunShutdown("/s /f /t 0");
    }

    public Task RestartAsync()
    {
        return RunShutdown("/r /f /t 0");
    }

    public Task SleepAsync()
    {
        // SetSuspendState needs the shutdown privilege enabled in the token; enabling it is best
        // effort here, and any failure surfaces only through the call below.
        EnableShutdownPrivilege();

        if (!SetSuspendState(hibernate: false, forceCritical: false, disableWakeEvent: false))
        {
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }

        return Task.CompletedTask;
    }

    public Task LockAsync()
    {
        if (!LockWorkStation())
        {
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }

        return Task.CompletedTask;
    }

    private static Task RunShutdown(string arguments)
    {
        var startInfo = new ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "shutdown.exe"),
            arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false
        };

        using var process = Process.Start(startInfo);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns silently if the token cannot be opened or the privilege cannot be looked up, and the
    /// AdjustTokenPrivileges result is not checked, so this method never throws; once opened, the
    /// token handle is closed on every path.
    /// </summary>
    private static void EnableShutdownPrivilege()
    {
        if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TokenAdjustPrivileges | TokenQuery, out var tokenHandle))
        {
            return;
        }

        try
        {
            if (!LookupPrivilegeValue(null, "SeShutdownPrivilege", out var luid))
            {
                return;
            }

            var tokenPrivileges = new TokenPrivileges
            {
                PrivilegeCount = 1,
                Luid = luid,
                Attributes = SePrivilegeEnabled
            };

            AdjustTokenPrivileges(tokenHandle, false, ref tokenPrivileges, 0, IntPtr.Zero, IntPtr.Zero);
        }
        finally
        {
            _ = CloseHandle(tokenHandle);
        }
    }
}
