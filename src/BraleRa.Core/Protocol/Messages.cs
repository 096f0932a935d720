/*
 * Immutable records for protocol replies, serialized with System.Text.Json; only PairResponse pins
 * its JSON property names with attributes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BraleRa.Core;

/// <summary>
/// Macs is exposed as a read-only list, deserialized from the "macs" JSON array.
/// </summary>
public sealed record PairResponse(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("macs")] IReadOnlyList<string> Macs,
    [property: JsonPropertyName("secret")] string Secret,
    [property: JsonPropertyName("clientId")] string ClientId);

/// <summary>
/// With no JsonPropertyName, the JSON key for Error follows the serializer's naming policy.
/// </summary>
public sealed record ErrorResponse(string Error);

/// <summary>Response to <see cref="GameActions.Playing"/>: the running game's id.</summary>
public sealed record PlayingResponse(string? Id, bool Updating);
