/*
 * Device side of sign-in: keeps the enrolled phones and their keys in a JSON file and answers the
 * five sign-in paths. Handle looks up the caller's enrolled key, hands out challenges through
 * SignInChallenges, and opens sealed credentials. It passes an opened credential to
 * ISignInTarget.Check or Deliver according to the path. Every lookup, parse or unsealing failure
 * gets the same 401.
 */
namespace BraleRa.Core;

public interface ISignInTarget
{
    /// <summary>
    /// Gates /signin/challenge; check and open work while not ready.
    /// </summary>
    bool Ready { get; }
    /// <summary>
    /// False makes the submit path answer 409 not_at_sign_in, which the client retries.
    /// </summary>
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

/// <summary>What the PC says of a credential: the service's verdict from an interactive logon.</summary>
public enum CredentialCheck { Ok, WrongPassword, Unavailable }

/// <summary>
/// The sign-in paths: enrolled phones ask for a challenge and hand over a sealed credential, which only
/// this service can open and only the sign-in target receives.
/// </summary>
public sealed class SignInService
{
    public static readonly IReadOnlyCollection<string> Paths =
        ["/signin/open", "/signin/check", "/signin/state", "/signin/challenge", "/signin/submit"];

    private const int KeyLength = 32;
    private readonly string _path;
    private readonly ISignInTarget _target;
    private readonly SignInChallenges _challenges;
    private readonly object _lock = new();
    private readonly List<SignInPhone> _phones;

    public SignInService(string path, ISignInTarget target, TimeProvider? time = null)
    {
        _path = path;
        _target = target;
        _challenges = new SignInChallenges(time);
        _phones = JsonFile.Read<List<SignInPhone>>(path) ?? [];
    }

    /// <summary>The challenge scope for checking a credential, apart from the one that delivers it.</summary>
    public static string CheckScope(string clientId) => "check|" + clientId;

    public bool Enroll(string id, string name, byte[] key)
    {
        // Ids must parse as GUIDs and keys must be exactly 32 bytes; an existing phone with the
        // same id is replaced, and the whole list is rewritten under the lock.
        if (!Guid.TryParse(id, out _) || key.Length != KeyLength) return false;
        lock (_lock)
        {
            _phones.RemoveAll(p => p.Id == id);
            _phones.Add(new SignInPhone { Id = id, Name = name, Key = key });
            JsonFile.Write(_path, _phones);
        }
        return true;
    }

    public bool Remove(string id)
    {
        lock (_lock)
        {
            if (_phones.RemoveAll(p => p.Id == id) == 0) return false;
            JsonFile.Write(_path, _phones);
        }
        return true;
    }

    public AgentResult Handle(string path, string body)
    {
        if (path is "/signin/check" or "/signin/submit")
        {
            var submit = ProtocolJson.Deserialize<SignInSubmitRequest>(body);
            // The enrolled key is looked up by the id the message claims; with no such phone the
            // answer matches a failed unseal.
            if (submit?.Message is null || Key(submit.ClientId) is not { } key) return Unknown();
            var check = path == "/signin/check";
            // Check uses the check scope, so a challenge issued for delivery cannot be used to
            // check a password, or the other way round.
            var credential = _challenges.Open(check ? CheckScope(submit.ClientId) : submit.ClientId, key, submit.Message);
            if (credential is null) return Unknown();
            try
            {
                if (check)
                    return AgentResult.Ok(new SignInStateResponse(_target.Check(credential) switch
                    {
                        CredentialCheck.Ok => "correct",
                        CredentialCheck.WrongPassword => "wrong",
                        _ => "unknown",
                    }));
                return _target.Deliver(credential)
                    ? AgentResult.Ok(new SignInStateResponse(_target.Session))
                    : AgentResult.Error(409, "not_at_sign_in");
            }
            finally { Array.Clear(credential); }
        }

        var request = ProtocolJson.Deserialize<SignInClientRequest>(body);
        if (request is null || Key(request.ClientId) is null) return Unknown();
        return path switch
        {
            "/signin/open" => Challenge(CheckScope(request.ClientId)),
            "/signin/state" => AgentResult.Ok(new SignInStateResponse(_target.Session)),
            _ when !_target.Ready => AgentResult.Error(409, "not_at_sign_in"),
            _ => Challenge(request.ClientId),
        };
    }

    private AgentResult Challenge(string scope) =>
        _challenges.Create(scope) is { } challenge ? AgentResult.Ok(challenge) : AgentResult.Error(503, "busy");

    private byte[]? Key(string? clientId)
    {
        lock (_lock) return _phones.FirstOrDefault(p => p.Id == clientId)?.Key;
    }

    private static AgentResult Unknown() => AgentResult.Error(401, "unauthorized");
}
