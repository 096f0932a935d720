using System.Text.Json.Serialization;

namespace BraleRa.Core;

/// <summary>The ports and time windows both ends of the wire agree on.</summary>
public static class Protocol
{
    public const int AgentPort = 47391;
    public const int DiscoveryPort = 47392;
    public const int SignInPort = 47393;

    /// <summary>How far a signed request's timestamp may stray from this clock.</summary>
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromSeconds(90);

    /// <summary>How long a used nonce is remembered: longer than any timestamp still accepted.</summary>
    public static readonly TimeSpan NonceLifetime = TimeSpan.FromMinutes(5);
}

// Pairing & commands --------------------------------------------------------

public sealed record CommandRequest(
    [property: JsonPropertyName("clientId")] string ClientId,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("ts")] long Ts,
    [property: JsonPropertyName("nonce")] string Nonce,
    [property: JsonPropertyName("sig")] string Sig);
public sealed record CommandResponse(bool Ok, string Action, string? Detail = null, bool? Wifi = null);

// Stored records ------------------------------------------------------------

public sealed class AgentIdentity
{
    public string Id { get; set; }
}

public sealed record PairedClient(string Id, string Name, DateTimeOffset PairedAt, string Secret);
