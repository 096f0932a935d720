/*
 * Runs five checks and returns them as SetupCheck cards. The checks cover whether the
 * BraleRaSignIn Windows service is running, whether Fast Startup is off in the registry, whether
 * the PC is on Wi-Fi only, and whether QrHost reports Hello-only sign-in, plus a fixed note about
 * firmware wake. Each card has a state (pass, fail, unknown or info), a detail and a fix. The Fast
 * Startup and password failures also carry a button label and an action that opens the matching
 * Windows settings through the shell.
 */
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;
using BraleRa.Core;

namespace BraleRa.Windows.Services;

/// <summary>One card on SetupPage: what was checked, how it stands, and how to fix it.</summary>
public sealed record SetupCheck(string Title, CheckState State, string Detail, string Fix,
                                string? ActionLabel = null, Action? Action = null);

/// <summary>Checks what Setup arranges and phones rely on.</summary>
public static class SetupChecks
{
    /// <summary>
    /// Task.Run keeps the service query, registry read and network lookup off the caller's thread;
    /// the list keeps this fixed order.
    /// </summary>
    public static Task<IReadOnlyList<SetupCheck>> RunAsync() =>
        Task.Run<IReadOnlyList<SetupCheck>>(() => [SignInService(), FastStartup(), WiredAdapter(), PasswordSignIn(), FirmwareWake()]);

    private static SetupCheck SignInService()
    {
        const string title = "Sign-in service";
        const string fix = "Run BraleRa Setup again to install and start it.";
        // ServiceController throws InvalidOperationException when Status is read for a service
        // that does not exist, so that case is reported as not installed.
        try
        {
            using var service = new ServiceController("BraleRaSignIn");
            return service.Status == ServiceControllerStatus.Running
                ? new(title, CheckState.Pass, "The BraleRa sign-in service is running.", fix)
                : new(title, CheckState.Fail, $"The BraleRa sign-in service is {service.Status}: phones cannot sign you in.", fix);
        }
        catch (InvalidOperationException)
        {
            return new(title, CheckState.Fail, "The BraleRa sign-in service is not installed: phones cannot sign you in.", fix);
        }
    }

    private static SetupCheck FastStartup()
    {
        const string title = "Fast Startup";
        const string fix = "Turn off \"Turn on fast startup\" under Choose what the power buttons do.";
        // With null as the default, GetValue returns null when the key or value is missing, and a
        // DWORD arrives as a boxed int. For example, HiberbootEnabled = 1 matches the int case and
        // fails.
        var value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled", null);
        // The 0 case must come before int, because the int pattern would also match 0; null or any
        // non-int value falls to Unknown.
        return value switch
        {
            0 => new(title, CheckState.Pass, "Fast Startup is off, so a phone can turn this PC on.", fix),
            int => new(title, CheckState.Fail, "Fast Startup is on: a PC that was shut down does not answer a phone's wake.", fix,
                "Power options", () => Open("control.exe", "/name Microsoft.PowerOptions /page pageGlobalSettings")),
            _ => new(title, CheckState.Unknown, "Windows did not say whether Fast Startup is on.", fix),
        };
    }

    private static SetupCheck WiredAdapter() => NetworkInfo.OnWifiOnly()
        ? new("Network cable", CheckState.Fail, "This PC is on Wi-Fi only: most PCs can be woken only through a cable.",
              "Connect the PC to the router with a network cable.")
        : new("Network cable", CheckState.Pass, "A wired network adapter is connected, so a phone can wake this PC.", "");

    private static SetupCheck PasswordSignIn() => new QrHost().HelloOnly
        ? new("Password sign-in", CheckState.Fail, "Windows allows only Windows Hello sign-in, so a phone cannot sign you in with your password.",
              "Turn off \"only allow Windows Hello sign-in\" in Sign-in options.", "Sign-in options", () => Open("ms-settings:signinoptions"))
        : new("Password sign-in", CheckState.Pass, "Your account can sign in with a password, so a phone can sign you in.", "");

    private static SetupCheck FirmwareWake() =>
        new("Wake on LAN in the firmware", CheckState.Info, "Windows cannot read the firmware's wake setting.",
            "In the PC's BIOS or UEFI setup, turn on Wake on LAN (sometimes \"Power on by PCI-E\") and turn off ErP or deep sleep.");

    /// <summary>
    /// UseShellExecute lets the shell open either an ms-settings URI or control.exe; the returned
    /// Process, if any, is disposed at once since nothing waits on it.
    /// </summary>
    private static void Open(string target, string arguments = "") =>
        Process.Start(new ProcessStartInfo(target, arguments) { UseShellExecute = true })?.Dispose();
}
