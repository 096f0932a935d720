using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BraleRa.Core {
    // Compile-time serializer context for the discovery / pairing wire protocol: keeps JSON work
    // trimmer- and Native-AOT-friendly (no reflection serializer).
    [JsonSourceGenerationOptions(WriteIndented = false,
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    // Wire messages.
    [JsonSerializable(typeof(DiscoveryReply))]
    [JsonSerializable(typeof(PairRequest))]
    [JsonSerializable(typeof(PairResponse))]
    [JsonSerializable(typeof(CommandRequest))]
    [JsonSerializable(typeof(CommandResponse))]
    [JsonSerializable(typeof(ErrorResponse))]
    // Stored records.
    [JsonSerializable(typeof(List<PairedClient>))]
    [JsonSerializable(typeof(List<KnownPc>))]
    [JsonSerializable(typeof(AgentIdentity))]
    // QR-pairing messages.
    [JsonSerializable(typeof(QrMessage))]
    [JsonSerializable(typeof(RelayRequest))]
    [JsonSerializable(typeof(RelayReply))]
    [JsonSerializable(typeof(RelayFrame))]
    [JsonSerializable(typeof(RelaySettings))]
    [JsonSerializable(typeof(QrRequest))]
    [JsonSerializable(typeof(QrAnswer))]
    // Game library responses.
    [JsonSerializable(typeof(GamesResponse))]
    [JsonSerializable(typeof(ArtResponse))]
    [JsonSerializable(typeof(PlayingResponse))]
    // Sign-in messages.
    [JsonSerializable(typeof(SignInClientRequest))]
    [JsonSerializable(typeof(SignInStateResponse))]
    [JsonSerializable(typeof(SignInSubmitRequest))]
    [JsonSerializable(typeof(SignInChallenge))]
    [JsonSerializable(typeof(List<SignInPhone>))]
    public sealed partial class ProtocolJsonContext : JsonSerializerContext {
    }
}
