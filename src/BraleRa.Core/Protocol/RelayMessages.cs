namespace BraleRa.Core;

/// <summary>The phone's account-signed request that asks the relay which PCs belong to it.</summary>
public sealed record RelayRequest(string Action, long Ts, string Nonce);

/// <summary>The relay's answer to naming a PC: the session to carry the encrypted exchange into, and who is there.</summary>
public sealed record RelayReply(bool Ok, string? Session, string? Name);
