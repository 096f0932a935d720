namespace BraleRa.Core;

public interface ISignInTarget
{
    bool Ready { get; }
    bool Deliver(byte[] credential);

    CredentialCheck Check(byte[] credential);

    string Session => "unknown";
}

/// <summary>A paired phone and its key.</summary>
public sealed class SignInPhone
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public byte[] Key { get; set; } = [];
}
