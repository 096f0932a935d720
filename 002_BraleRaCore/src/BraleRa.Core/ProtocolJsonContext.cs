using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BraleRa.Core;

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
