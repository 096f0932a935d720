/*
 * Reads the signed-in account and the passwordless setting from the registry, and drives a
 * separate sign-in service through one-line text commands on a local named pipe. Each command
 * opens a new connection, writes one line and reads one reply line. A reply of "ok" means success,
 * and a timeout, IO or access error becomes null, which callers see as false. Names and keys are
 * sent as base64 so each command stays one space-separated line.
 */
using System.Security.Principal;
using Microsoft.Win32;
using BraleRa.Core;

namespace BraleRa.Windows.Services;

/// <summary>Reads the user's sign-in facts and sends enrolment commands over a named pipe.</summary>
public sealed class QrHost : IQrHost
{
    public string Account
    {
        get
        {
            // BraleRa records nothing the OS does not keep for itself: the profile key's name IS the account.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\IdentityCRL\UserExtendedProperties");
            // The first subkey name containing '@' is used. With no key or no such name, it falls
            // back to Environment.UserName.
            return key?.GetSubKeyNames().FirstOrDefault(n => n.Contains('@')) ?? Environment.UserName;
        }
    }

    public bool HelloOnly
    {
        get
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\PasswordLess\Device");
            // True only for a nonzero DWORD, while a missing key, a missing value or another type
            // gives false.
            return key?.GetValue("DevicePasswordLessBuildVersion") is int v && v != 0;
        }
    }

    public bool EnrollSignIn(string clientId, string name, byte[] key)
    {
        // Base64 keeps spaces out of the name token, so "My Phone" stays a single field.
        return Ask($"add {clientId} {Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(name))} {Convert.ToBase64String(key)}");
    }

    public bool Remove(string clientId) => Ask($"remove {clientId}");

    /// <summary>
    /// "on" and "off" map to true and false, and any other reply or a failed connection gives null.
    /// </summary>
    public bool? Away => Answer("away") switch { "on" => true, "off" => false, _ => null };

    public bool SetAway(bool on) => Ask(on ? "away-set on" : "away-set off");

    public void ShareAway(IEnumerable<PairedClient> clients)
    {
        foreach (var client in clients)
        {
            // Each client is its own round-trip and the results are ignored, so one failure does
            // not stop the rest.
            Ask($"away-add {client.Id} {Convert.ToBase64String(RelayCrypto.Key(client.Secret))}");
        }
    }

    private static bool Ask(string line) => Answer(line) == "ok";

    private static string? Answer(string line)
    {
        try
        {
            using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "BraleRaSignInEnroll",
                System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.None, TokenImpersonationLevel.Identification);
            // Waits at most 1000 ms for the server, and the TimeoutException is caught below.
            pipe.Connect(1000);
            // AutoFlush sends the line before ReadLine blocks, so neither side is left waiting.
            // leaveOpen stops the writer and reader from closing the pipe, which its own using
            // closes.
            using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, leaveOpen: true);
            writer.WriteLine(line);
            // Null if the server closes the pipe without replying.
            return reader.ReadLine();
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException) { return null; }
    }
}
