namespace BraleRa.Core;

/// <summary>
/// Records compare by value, so requests with equal ClientIds are equal.
/// </summary>
public sealed record SignInClientRequest(string ClientId);

/// <summary>The sign-in state a device reports.</summary>
public sealed record SignInStateResponse(string State);

public sealed record SignInSubmitRequest(string ClientId, SealedSignIn Message);
