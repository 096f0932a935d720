/*
 * Yields the WOW6432Node path first, then the plain SOFTWARE path.
 */
namespace BraleRa.Games.Platform;

public static class RegistryPaths
{
    public static IEnumerable<string> SoftwareViews(string relative)
    {
        yield return @"SOFTWARE\WOW6432Node\" + relative;
        yield return @"SOFTWARE\" + relative;
    }
}
