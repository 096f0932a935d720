using System.Text.Json.Serialization;

namespace BraleRa.Core;

// Discovery -----------------------------------------------------------------

public sealed record DiscoveryReply(string Id, string Name, int Port, string Product, int Version);

// Pairing & commands --------------------------------------------------------

public sealed record PairRequest(string DeviceId, string DeviceName, string PublicKey, string Proof);
public sealed record PairResponse(bool Ok);

public sealed record CommandRequest(
    [property: JsonPropertyName("clientId")] string ClientId,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("ts")] long Ts,
    [property: JsonPropertyName("nonce")] string Nonce,
    [property: JsonPropertyName("sig")] string Sig);
public sealed record CommandResponse(bool Ok, string Action, string? Detail = null);
public sealed record ErrorResponse(bool Ok, string Error);

// QR handoff ----------------------------------------------------------------

public sealed class AgentIdentity
{
    public string Id { get; set; }
}

public sealed record QrMessage(string T, string Product, int Version, string? Host, int Port, string DeviceId, string DeviceName);

// Relay rendezvous ----------------------------------------------------------

public sealed record RelayRequest(string InstallId, string? PcId, string? AgentId, string? ClientId);
public sealed record RelayReply(bool Ok, string? InstallId, RelaySettings Settings);
public sealed record RelayFrame(string Type);

public sealed record RelaySettings(int MianW = 1, int MianH = 1);

public sealed record PairedClient(string Id, string Name, DateTimeOffset PairedAt);

public sealed record QrRequest(string? Host);
public sealed record QrAnswer(string Mode, byte[] Png, string Data);
public sealed record GameInfo(long Id, long ProcessId, string DisplayName, string ProcessName, bool IsActive);
public sealed record GamesResponse(IReadOnlyList<GameInfo> Games);
public sealed record ArtResponse(byte[] Data);
public sealed record PlayingResponse(IReadOnlyList<string> Names);

// Trust sync -----------------------------------------------------------------

public sealed record SignInClientRequest(string ClientId, string? Name, string? PublicKey, bool Remove);
public sealed record SignInSubmitRequest(string Proof);
public sealed record SignInPhone(string ClientId, string Name, string PublicKey, long At);
public sealed record SignInChallenge(string Nonce, long Ts);
public sealed record SignInStateResponse(
    SignInChallenge? Desktop,
    List<SignInPhone> Phones,
    string? PublicKey,
    long Version,
    int? SecondsRemaining,

    [property: JsonPropertyName("Friends")]
    List<KnownPc>? KnownPcs = null);

public sealed record RelayKey(string ClientId, string PublicKey, string Name);
public sealed record SealedSignIn(string Nonce, string Blob);

public sealed record KnownPc(string ClientId, string Name, long? LastSeen, bool? Present);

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
