namespace BraleRa.Core;

/// <summary>A room key: the id the phone shows, and the shared secret.</summary>
public sealed class RelayKey
{
    public string Id { get; set; } = "";
    public byte[] Key { get; set; } = Array.Empty<byte>();
}

/// <summary>The relay setting and the keys a user has read off the phone.</summary>
public sealed class RelaySettings
{
    public bool Enabled { get; set; }
    public List<RelayKey> Keys { get; set; } = new();
}

/// <summary>
/// The relay keys a user has read off a phone, and whether the feature is on.
/// Changes are pushed to the relay host so it joins or leaves rooms at once.
/// </summary>
public sealed class RelayStore
{
    private readonly string _path;
    private readonly Action<RelaySettings> _changed;
    private readonly RelaySettings _settings;
    private readonly object _lock = new();

    public RelayStore(string path, Action<RelaySettings> changed)
    {
        _path = path;
        _changed = changed;
        _settings = JsonFile.Read<RelaySettings>(path) ?? new RelaySettings();
    }

    /// <summary>
    /// This pushes the loaded settings once, so the host joins rooms for keys that were saved
    /// before the start.
    /// </summary>
    public void Start() => _changed(Copy());

    public bool Enabled { get { lock (_lock) return _settings.Enabled; } }

    public void SetEnabled(bool enabled) => Change(s => s.Enabled = enabled);

    public const int MaxKeys = 10;

    public bool Add(string id, byte[] key)
    {
        // Ids must parse as a GUID, and keys must be exactly the relay key length of 32 bytes.
        if (!Guid.TryParse(id, out _) || key.Length != RelayCrypto.KeyLength)
            return false;
        lock (_lock)
        {
            // Re-adding an identical key succeeds without writing anything.
            if (_settings.Keys.Any(k => k.Id == id && k.Key.AsSpan().SequenceEqual(key)))
                return true;
            // Replacing the key of an existing id does not count against the cap of 10.
            if (_settings.Keys.Count(k => k.Id != id) >= MaxKeys)
                return false;
            Change(s =>
            {
                s.Keys.RemoveAll(k => k.Id == id);
                s.Keys.Add(new RelayKey { Id = id, Key = key });
            });
        }
        return true;
    }

    public bool Remove(string id)
    {
        lock (_lock)
            if (_settings.Keys.All(k => k.Id != id))
                return false;
        Change(s => s.Keys.RemoveAll(k => k.Id == id));
        return true;
    }

    private void Change(Action<RelaySettings> change)
    {
        lock (_lock)
        {
            change(_settings);
            JsonFile.Write(_path, _settings);
            // This is called under the lock, so the host receives pushes in the order the changes
            // were made.
            _changed(Copy());
        }
    }

    private RelaySettings Copy()
    {
        lock (_lock)
            return new RelaySettings { Enabled = _settings.Enabled, Keys = _settings.Keys.ToList() };
    }
}
