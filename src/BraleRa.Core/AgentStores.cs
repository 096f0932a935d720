using System.Security.Cryptography;
using System.Text;

namespace BraleRa.Core;

/// <summary>The PC's id: made once, then kept.</summary>
public static class AgentIdentityStore
{
    public static string LoadOrCreateId(string path)
    {
        if (JsonFile.Read<AgentIdentity>(path)?.Id is { Length: > 0 } id) return id;
        var identity = new AgentIdentity { Id = Guid.NewGuid().ToString() };
        JsonFile.Write(path, identity);
        return identity.Id;
    }
}

/// <summary>The phones paired with this PC and their command secrets, kept in one file.</summary>
public sealed class PairedClientStore(string path)
{
    private readonly object _lock = new();
    private readonly List<PairedClient> _clients = JsonFile.Read<List<PairedClient>>(path) ?? [];

    public event EventHandler? Changed;

    public IReadOnlyList<PairedClient> GetAll()
    {
        lock (_lock) return _clients.ToList();
    }

    public PairedClient? Find(string id)
    {
        lock (_lock) return _clients.FirstOrDefault(c => c.Id == id);
    }

    public void Add(PairedClient client) => Change(list => { list.Add(client); return true; });

    public bool Remove(string id) => Change(list => list.RemoveAll(c => c.Id == id) > 0);

    private bool Change(Func<List<PairedClient>, bool> change)
    {
        lock (_lock)
        {
            if (!change(_clients)) return false;
            JsonFile.Write(path, _clients);
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }
}

/// <summary>The one pairing code on offer: six digits, for a lifetime, used once, dropped after a few wrong guesses.</summary>
public sealed class PairingCodeManager(TimeProvider? time = null)
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);
    public const int MaxAttempts = 5;

    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly object _lock = new();
    private string? _code;
    private DateTimeOffset _expires;
    private int _attempts;

    /// <summary>A new code, which replaces any code shown before.</summary>
    public string Create()
    {
        lock (_lock)
        {
            _code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            _expires = _time.GetUtcNow() + Lifetime;
            _attempts = 0;
            return _code;
        }
    }

    /// <summary>True when <paramref name="code"/> is the live code; it is then used up, as it is after <see cref="MaxAttempts"/> wrong ones.</summary>
    public bool TryUse(string? code)
    {
        lock (_lock)
        {
            if (_code is null || code is null || _time.GetUtcNow() >= _expires
                || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(_code), Encoding.ASCII.GetBytes(code)))
            {
                if (_code is not null && ++_attempts >= MaxAttempts) _code = null;
                return false;
            }
            _code = null;
            return true;
        }
    }
}
