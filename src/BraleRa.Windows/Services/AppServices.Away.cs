namespace BraleRa.Windows.Services;

public sealed partial class AppServices
{
    /// <summary>The relay's address for "away". Empty in this build: away is off, and ThisPcPage does not offer it.</summary>
    public static string RelayUrl { get; } = "";
}
