using System.Net;

namespace BraleRa.Core;

/// <summary>A PC this phone has paired with, and how to reach and wake it.</summary>
public sealed class KnownPc
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public int Port { get; set; }
    public List<string> Macs { get; set; } = [];
    public string ClientId { get; set; } = "";
    public string Secret { get; set; } = "";

    /// <summary>The name was chosen in this app, so an announced name does not replace it.</summary>
    public bool Renamed { get; set; }
}

/// <summary>A PC that answered discovery, at the address it answered from.</summary>
public sealed record DiscoveredPc(IPAddress Address, DiscoveryReply Info);

/// <summary>The paired PCs, kept in one file.</summary>
public sealed class KnownPcStore(string path)
{
    private readonly object _lock = new();
    private readonly List<KnownPc> _pcs = JsonFile.Read<List<KnownPc>>(path) ?? [];

    public KnownPc? Find(string id)
    {
        lock (_lock) return _pcs.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>Adds the PC, or replaces the one with its id.</summary>
    public void Upsert(KnownPc pc)
    {
        lock (_lock)
        {
            _pcs.RemoveAll(p => p.Id == pc.Id);
            _pcs.Add(pc);
            JsonFile.Write(path, _pcs);
        }
    }
}
