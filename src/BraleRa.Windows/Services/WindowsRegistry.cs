/*
 * Reads registry strings and subkey names from the 64-bit view of HKCU or HKLM. Each call opens
 * the key afresh and disposes it, and a missing key or a security, access or I/O error yields null
 * or an empty list instead of an exception.
 */
using Microsoft.Win32;
using BraleRa.Games.Platform;

namespace BraleRa.Windows.Services;

public sealed class WindowsRegistry : IRegistry
{
    public string GetString(RegistryRoot root, string keyPath, string valueName)
    {
        try
        {
            using var key = Open(root, keyPath);
            // DWORD and QWORD values arrive as int and long and are formatted with the invariant
            // culture, so -5 reads as "-5" whatever the current culture; binary, multi-string and
            // missing values yield null.
            return key?.GetValue(valueName) switch
            {
                string text => text,
                int number => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                long number => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ => null
            };
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    public IReadOnlyList<string> GetSubKeyNames(RegistryRoot root, string keyPath)
    {
        try
        {
            using var key = Open(root, keyPath);
            return key?.GetSubKeyNames() ?? Array.Empty<string>();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return Array.Empty<string>();
        }
    }

    private static RegistryKey? Open(RegistryRoot root, string keyPath)
    {
        var hive = root == RegistryRoot.CurrentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
        using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        return baseKey.OpenSubKey(keyPath);
    }
}
