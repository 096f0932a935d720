/*
 * Installs and removes the BraleRa program on this machine, either from the setup window or from
 * the command line. Install stops running copies and the old service, wipes the Program Files
 * folder and unpacks the embedded payload.zip into it. It then registers a Windows service, three
 * firewall rules, a COM class listed as a credential provider, Run and Uninstall entries, a Start
 * menu shortcut and wake-on-LAN settings, and finally starts the service. Uninstall reverses these
 * steps and schedules deletion of a folder it cannot clear. External commands go through Run,
 * which waits up to a minute and returns the exit code.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace BraleRa.Setup;

internal static class Installer
{
    private const string ServiceName = "BraleRaSignIn";
    private const string Clsid = "{6F0B7C52-3F0E-4D58-9A61-2C84D715E3B9}";
    private const string ProviderKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\" + Clsid;
    private const string ClassKey = @"SOFTWARE\Classes\CLSID\" + Clsid;
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BraleRa";

    /// <summary>
    /// Install root under Program Files; App, Service, Provider and the setup copy are built from
    /// it, and Extract checks every entry against it.
    /// </summary>
    private static readonly string Target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BraleRa");
    private static readonly string App = Path.Combine(Target, "app", "BraleRa.Windows.exe");
    private static readonly string Service = Path.Combine(Target, "signin", "BraleRa.SignIn.Service.exe");
    private static readonly string Provider = Path.Combine(Target, "signin", "BraleRa.SignIn.Provider.dll");
    private static readonly string Shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "BraleRa.lnk");

    public static void Install()
    {
        // App processes and the service are stopped before Clear, since their open executables
        // could not be deleted or overwritten.
        StopAll();
        DeleteService();
        Clear(Target);
        Directory.CreateDirectory(Target);

        // Without the embedded payload.zip the install aborts before any service or registry
        // change, though the old folder has already been cleared by then.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")
            ?? throw new InvalidOperationException("This installer is incomplete."))
        using (var zip = new ZipArchive(stream))
            Extract(zip);

        // The setup exe copies itself into the install folder so the UninstallString below can
        // launch it with /uninstall after the downloaded installer is gone.
        var setupCopy = Path.Combine(Target, "BraleRaSetup.exe");
        File.Copy(Assembly.GetExecutingAssembly().Location, setupCopy, true);

        // The escaped inner quotes keep the service path, which contains spaces under Program
        // Files, quoted inside the binPath value; sc exit codes are ignored.
        Run("sc.exe", $"create {ServiceName} binPath= \"\\\"{Service}\\\"\" start= auto DisplayName= \"BraleRa sign-in\"");
        // Restarts the service 5 seconds after the first and second failures and 30 seconds after
        // later ones; the failure count resets after 86400 seconds.
        Run("sc.exe", $"failure {ServiceName} reset= 86400 actions= restart/5000/restart/5000/restart/30000");
        Rule("BraleRa", "TCP", "47391", App);
        Rule("BraleRa search", "UDP", "47392", App);
        Rule("BraleRa sign-in", "TCP", "47393", Service);

        // Registers the provider DLL as an in-process COM server under the CLSID; the Credential
        // Providers key below lists that same CLSID.
        using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(ClassKey + @"\InprocServer32"))
        {
            key.SetValue("", Provider);
            key.SetValue("ThreadingModel", "Apartment");
        }
        using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(ProviderKey))
            key.SetValue("", "BraleRa");
        using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RunKey))
            key.SetValue("BraleRa", $"\"{App}\" --background");
        using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", "BraleRa");
            key.SetValue("Publisher", "Caldatia");
            key.SetValue("DisplayVersion", "1.0.0");
            key.SetValue("DisplayIcon", App);
            key.SetValue("UninstallString", $"\"{setupCopy}\" /uninstall");
            key.SetValue("NoModify", 1);
            key.SetValue("NoRepair", 1);
        }
        // HiberbootEnabled set to 0 turns off Windows Fast Startup, which the setup window's text
        // tells the user about.
        using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Power"))
            key.SetValue("HiberbootEnabled", 0, Microsoft.Win32.RegistryValueKind.DWord);

        AllowWake();
        MakeShortcut();

        // WaitForStatus throws if the service is not running within 20 seconds, so the caller
        // reports the install as failed.
        Run("sc.exe", $"start {ServiceName}");
        using var controller = new ServiceController(ServiceName);
        controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
    }

    public static void Uninstall()
    {
        // The false argument makes each DeleteSubKeyTree call in Uninstall a no-op when the key is
        // already absent.
        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(ProviderKey, false);
        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(ClassKey, false);

        StopAll();
        DeleteService();

        foreach (var name in new[] { "BraleRa", "BraleRa search", "BraleRa sign-in" })
            Run("netsh.exe", $"advfirewall firewall delete rule name=\"{name}\"");

        using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RunKey, true))
            key?.DeleteValue("BraleRa", false);
        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);

        if (File.Exists(Shortcut))
            File.Delete(Shortcut);

        Clear(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ServiceName));
        Clear(Target);

        // Clear ignores errors, so locked files, such as this setup copy when uninstall was
        // started from it, can leave the folder behind; a detached cmd waits about three seconds
        // (four pings) and then removes it.
        if (Directory.Exists(Target))
        {
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping -n 4 127.0.0.1 >nul & rd /s /q \"{Target}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            });
        }
    }

    public static void Launch()
    {
        Process.Start("explorer.exe", $"\"{App}\"");
    }

    private static void Extract(ZipArchive zip)
    {
        // The trailing separator keeps a sibling such as Program Files\BraleRaOld from passing the
        // prefix check.
        var root = Path.GetFullPath(Target + Path.DirectorySeparatorChar);
        foreach (var entry in zip.Entries)
        {
            var path = Path.GetFullPath(Path.Combine(Target, entry.FullName));
            // Entries whose resolved path leaves the install root, for example ..\x.dll, are
            // skipped rather than written.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                continue;

            // An empty Name marks a directory entry, which only creates the folder.
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(path);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            MoveAside(path);
            entry.ExtractToFile(path, true);
        }
    }

    /// <summary>
    /// A file that cannot be deleted because it is in use or protected is renamed to its name plus
    /// .old and a random GUID, freeing the original path for the new file; if the rename fails too,
    /// the exception ends the install.
    /// </summary>
    private static void MoveAside(string path)
    {
        if (!File.Exists(path))
            return;

        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            File.Move(path, path + ".old" + Guid.NewGuid().ToString("N"));
        }
    }

    /// <summary>
    /// Best-effort removal: files go one by one so a single locked file does not stop the rest, and
    /// IO and access errors are ignored, so the folder may still exist afterwards.
    /// </summary>
    private static void Clear(string folder)
    {
        if (!Directory.Exists(folder))
            return;

        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            try { File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        try { Directory.Delete(folder, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void StopAll()
    {
        // Only the desktop app is killed here; the sign-in service process is stopped by
        // DeleteService. Processes that already exited or refuse to die are ignored.
        foreach (var process in Process.GetProcessesByName("BraleRa.Windows"))
        {
            try { process.Kill(); process.WaitForExit(5000); }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception) { }
        }
    }

    private static void DeleteService()
    {
        // Returns early when no service by this name exists, which also skips the firewall rule
        // removal at the end.
        if (ServiceController.GetServices().All(item => item.ServiceName != ServiceName))
            return;

        using (var controller = new ServiceController(ServiceName))
        {
            try
            {
                if (controller.Status != ServiceControllerStatus.Stopped)
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.ServiceProcess.TimeoutException) { }
        }

        // sc delete can leave the service only marked for deletion; the two loops poll every 500
        // ms, up to 10 seconds each, until it leaves the service list and its process exits, so a
        // following sc create does not collide with it.
        Run("sc.exe", $"delete {ServiceName}");
        for (var attempt = 0; attempt < 20 && ServiceController.GetServices().Any(item => item.ServiceName == ServiceName); attempt++)
            Thread.Sleep(500);
        for (var attempt = 0; attempt < 20 && Process.GetProcessesByName("BraleRa.SignIn.Service").Length > 0; attempt++)
            Thread.Sleep(500);

        Run("netsh.exe", "advfirewall firewall delete rule name=\"BraleRa sign-in\"");
    }

    private static void Rule(string name, string protocol, string port, string program)
    {
        // Deleting the same-named rule first keeps reinstalls from stacking duplicates; the new
        // rule admits one inbound port, only from the local subnet and only to the given program.
        Run("netsh.exe", $"advfirewall firewall delete rule name=\"{name}\"");
        Run("netsh.exe", $"advfirewall firewall add rule name=\"{name}\" dir=in action=allow protocol={protocol} localport={port} remoteip=localsubnet program=\"{program}\"");
    }

    private static void AllowWake()
    {
        // For each physical wired or Wi-Fi adapter, tries to enable magic-packet wake and the
        // S5WakeOnLan keyword, disables pattern wake on non-wired adapters and lets the device
        // wake the system; each step's errors are swallowed so unsupported adapters are passed
        // over.
        Run("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"Get-NetAdapter -Physical | Where-Object { $_.MediaType -in '802.3', 'Native 802.11' } | ForEach-Object { try { Set-NetAdapterPowerManagement -Name $_.Name -WakeOnMagicPacket Enabled -NoRestart -ErrorAction Stop } catch {}; try { Set-NetAdapterAdvancedProperty -Name $_.Name -RegistryKeyword 'S5WakeOnLan' -RegistryValue 1 -NoRestart -ErrorAction Stop } catch {}; if ($_.MediaType -ne '802.3') { try { Set-NetAdapterPowerManagement -Name $_.Name -WakeOnPattern Disabled -NoRestart -ErrorAction Stop } catch {} }; powercfg /deviceenablewake $_.InterfaceDescription | Out-Null }\"");
    }

    private static void MakeShortcut()
    {
        // Creates the all-users Start menu shortcut through the WScript.Shell COM object using
        // late binding.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        var link = shell.CreateShortcut(Shortcut);
        link.TargetPath = App;
        link.Save();
    }

    private static int Run(string file, string arguments)
    {
        // Tools are resolved in the system directory rather than by PATH search; PowerShell sits
        // in its own subfolder there.
        var start = new ProcessStartInfo(
            file == "powershell.exe"
                ? Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe")
                : Path.Combine(Environment.SystemDirectory, file),
            arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false
        };

        using var process = Process.Start(start)!;
        process.WaitForExit(60_000);
        // Returns -1 when the process is still running after 60 seconds; it is left running.
        return process.HasExited ? process.ExitCode : -1;
    }
}
