// Stand-in for the Windows app's QrHost behind IQrHost: the account is this machine's user, the password
// sign-in is available, and a phone's sign-in key goes straight to a SignInService, as the enrol pipe
// hands it to the sign-in service on Windows.
using BraleRa.Core;

namespace BraleRa.Stubs;

public sealed class StandInQrHost(SignInService signIn) : IQrHost
{
    public string Account => Environment.UserName;
    /// <summary>
    /// Always false here, unlike QrHost, which reads the registry.
    /// </summary>
    public bool HelloOnly => false;

    public bool EnrollSignIn(string clientId, string name, byte[] key) => signIn.Enroll(clientId, name, key);
}
