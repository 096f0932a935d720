// Stand-in for the Windows registry behind IRegistry: it holds only the values it is given, and
// answers reads of them as the registry would (keys and value names without regard to case).
using BraleRa.Games.Platform;

namespace BraleRa.Stubs;

public sealed class StandInRegistry : IRegistry
{
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    public StandInRegistry Set(RegistryRoot root, string keyPath, string valueName, string value)
    {
        _values[$"{root}\\{keyPath}\0{valueName}"] = value;
        return this;
    }

    public string GetString(RegistryRoot root, string keyPath, string valueName) =>
        _values.GetValueOrDefault($"{root}\\{keyPath}\0{valueName}")!;

    public IReadOnlyList<string> GetSubKeyNames(RegistryRoot root, string keyPath)
    {
        var prefix = $"{root}\\{keyPath}\\";
        return _values.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(k => k[prefix.Length..].Split('\\', '\0')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
