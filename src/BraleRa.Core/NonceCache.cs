namespace BraleRa.Core;

/// <summary>Remembers used nonces for a lifetime, so that a captured request cannot be sent again.</summary>
public sealed class NonceCache(TimeProvider time, TimeSpan lifetime)
{
    private readonly object _lock = new();
    private readonly Dictionary<string, DateTimeOffset> _used = new(StringComparer.Ordinal);

    /// <summary>True the first time a nonce is seen within the lifetime.</summary>
    public bool TryUse(string nonce)
    {
        var now = time.GetUtcNow();
        lock (_lock)
        {
            foreach (var expired in _used.Where(u => u.Value <= now).Select(u => u.Key).ToList())
                _used.Remove(expired);
            return _used.TryAdd(nonce, now + lifetime);
        }
    }
}
