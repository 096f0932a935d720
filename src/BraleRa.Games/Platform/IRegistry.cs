namespace BraleRa.Games.Platform;

/// <summary>Windows registry reads only.</summary>
public interface IRegistry
{
    /// <summary>Returns null when the key or value does not exist.</summary>
    string GetString(RegistryRoot root, string keyPath, string valueName);

    System.Collections.Generic.IReadOnlyList<string> GetSubKeyNames(RegistryRoot root, string keyPath);
}

/// <summary>
/// Only the two hives read here; CurrentUser is the default value.
/// </summary>
public enum RegistryRoot
{
    CurrentUser,
    LocalMachine
}
