/*
 * Defines the JSON message shapes for discovery announcements and pairing requests, using
 * lowercase wire property names.
 */
using System.Text.Json.Serialization;

namespace BraleRa.Core;

public sealed record DiscoveryReply(
    [property: JsonPropertyName("v")] int V,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("macs")] IReadOnlyList<string> Macs);

/// <summary>
/// Carries the client's name and the pairing code it submits.
/// </summary>
public sealed record PairRequest(
    [property: JsonPropertyName("clientName")] string ClientName,
    [property: JsonPropertyName("code")] string Code);
