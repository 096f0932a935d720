// Stand-in for Windows' logon and the BraleRa credential provider behind ISignInTarget: it signs nobody
// in. It says whether the "sign-in screen" is up, records each credential delivered to it, and checks a
// credential against the one user and password it is given, as LogonUser would.
using System.Text;
using BraleRa.Core;

namespace BraleRa.Stubs;

public sealed class StandInSignInTarget(string user, string password) : ISignInTarget
{
    public bool Ready { get; set; } = true;
    public string Session { get; set; } = "signed_out";
    public List<string> Delivered { get; } = [];

    public bool Deliver(byte[] credential)
    {
        if (!Ready) return false;
        Delivered.Add(Encoding.Unicode.GetString(credential));
        return true;
    }

    public CredentialCheck Check(byte[] credential) =>
        Encoding.Unicode.GetString(credential) == user + "\0" + password ? CredentialCheck.Ok : CredentialCheck.WrongPassword;
}
