namespace BraleRa.Core;

/// <summary>
/// The sign-in account saved for a PC.
/// </summary>
public sealed record SignInProfile(string ClientId, byte[] Key, string User, string Password)
{
    /// <summary>The bare account name as the QR code carries it.</summary>
    public static string Plain(string account) =>
        account.StartsWith("MicrosoftAccount\\", StringComparison.OrdinalIgnoreCase)
            ? account["MicrosoftAccount\\".Length..]
            : account.StartsWith(".\\", StringComparison.Ordinal)
                ? account[2..]
                : account;

    /// <summary>The qualified account name.</summary>
    public static string Account(string input)
    {
        var value = input.Trim();
        // A name with a backslash is already qualified and is kept, trimmed, as given.
        if (value.Contains('\\'))
            return value;
        return value.Contains('@')
            ? "MicrosoftAccount\\" + value
            : ".\\" + value;
    }
}
