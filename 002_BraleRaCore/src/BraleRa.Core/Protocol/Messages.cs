using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BraleRa.Core;

public sealed record PairRequest(string ClientName, string Code);

public sealed record PairResponse(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("macs")] IReadOnlyList<string> Macs,
    [property: JsonPropertyName("secret")] string Secret,
    [property: JsonPropertyName("clientId")] string ClientId);

public sealed record CommandRequest(string Id, string Cmd);

public sealed record CommandResponse(string Id, string Result);

public sealed record ErrorResponse(string Error);

public sealed record PlayingResponse(string? Id, bool Updating);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = false)]
[JsonSerializable(typeof(DiscoveryReply))]
[JsonSerializable(typeof(PairRequest))]
[JsonSerializable(typeof(PairResponse))]
[JsonSerializable(typeof(CommandRequest))]
[JsonSerializable(typeof(CommandResponse))]
[JsonSerializable(typeof(ErrorResponse))]
[JsonSerializable(typeof(List<PairedClient>))]
[JsonSerializable(typeof(List<KnownPc>))]
[JsonSerializable(typeof(AgentIdentity))]
[JsonSerializable(typeof(QrMessage))]
[JsonSerializable(typeof(RelayRequest))]
[JsonSerializable(typeof(RelayReply))]
[JsonSerializable(typeof(RelayFrame))]
[JsonSerializable(typeof(RelaySettings))]
[JsonSerializable(typeof(QrRequest))]
[JsonSerializable(typeof(QrAnswer))]
[JsonSerializable(typeof(GamesResponse))]
[JsonSerializable(typeof(ArtResponse))]
[JsonSerializable(typeof(PlayingResponse))]
[JsonSerializable(typeof(SignInClientRequest))]
[JsonSerializable(typeof(SignInStateResponse))]
[JsonSerializable(typeof(SignInSubmitRequest))]
[JsonSerializable(typeof(SignInChallenge))]
[JsonSerializable(typeof(List<SignInPhone>))]
public sealed partial class ProtocolJsonContext : JsonSerializerContext;
