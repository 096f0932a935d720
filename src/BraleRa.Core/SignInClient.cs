/*
 * Client half of sign-in: each call asks the device at its sign-in port for a challenge, seals the
 * user and password to it with the profile's enrolled key, and posts the sealed message.
 * CheckAsync uses the check scope and the /signin/open and /signin/check paths, so the device only
 * verifies. SignInAsync uses the plain client id for a real delivery.
 */
using System.Security.Cryptography;
using System.Text;

namespace BraleRa.Core;

/// <summary>Sends a sealed sign-in credential to a device that waits at its sign-in screen.</summary>
public sealed class SignInClient(BraleRaClient client)
{
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(1.5);
    public int Port { get; init; } = Protocol.SignInPort;

    /// <summary>Ask the device whether the stored credential is still correct.</summary>
    public async Task<CredentialCheck> CheckAsync(string address, SignInProfile profile, CancellationToken token = default)
    {
        var challenge = await PostAsync<SignInChallenge, SignInClientRequest>(
            address, "/signin/open", new(profile.ClientId), token);
        var response = await SendAsync(address, "/signin/check", profile,
                                       SignInService.CheckScope(profile.ClientId), challenge, token);
        // The device answers correct, wrong or unknown; anything else, unknown included, counts as
        // Unavailable.
        return response.State switch { "correct" => CredentialCheck.Ok, "wrong" => CredentialCheck.WrongPassword, _ => CredentialCheck.Unavailable };
    }

    /// <summary>The device's reported sign-in state, or null when it refuses to answer.</summary>
    public async Task<string?> StateAsync(string address, string clientId, CancellationToken token = default)
    {
        try { return (await PostAsync<SignInStateResponse, SignInClientRequest>(address, "/signin/state", new(clientId), token)).State; }
        catch (BraleRaException) { return null; }
    }

    /// <summary>True when the device hands out a sign-in challenge for this client.</summary>
    public async Task<bool> IsWaitingAsync(string address, string clientId, CancellationToken token = default)
    {
        // Asking for a challenge leaves one pending on the device, replacing any earlier one for
        // this client.
        try { await ChallengeAsync(address, clientId, token); return true; }
        catch (BraleRaException) { return false; }
    }

    public async Task SignInAsync(string address, SignInProfile profile, CancellationToken token = default)
    {
        // Up to five attempts: after tries 1 to 4 it waits RetryDelay and starts over with a new
        // challenge, and a fifth not_at_sign_in error is thrown to the caller; other errors are
        // thrown at once.
        var tries = 1;
        while (true)
        {
            try
            {
                var challenge = await ChallengeAsync(address, profile.ClientId, token);
                await SendAsync(address, "/signin/submit", profile, profile.ClientId, challenge, token);
                return;
            }
            catch (BraleRaException e) when (e.Error == "not_at_sign_in" && tries < 5)
            {
                await Task.Delay(RetryDelay, token);
                tries++;
            }
        }
    }

    private async Task<SignInStateResponse> SendAsync(
        string address, string path, SignInProfile profile, string scope,
        SignInChallenge challenge, CancellationToken token)
    {
        // UTF-16 user and password split by a NUL character; the buffer is zeroed whether sealing
        // and posting succeed or not.
        var credential = Encoding.Unicode.GetBytes(profile.User + "\0" + profile.Password);
        try
        {
            var message = SignInCrypto.Seal(profile.Key, scope, challenge, credential);
            var request = new SignInSubmitRequest(profile.ClientId, message);
            return await PostAsync<SignInStateResponse, SignInSubmitRequest>(address, path, request, token);
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException)
        {
            // Crypto or argument errors, such as a challenge key that won't import, surface as
            // invalid_response like other protocol errors.
            throw new BraleRaException("invalid_response", null, e);
        }
        finally { CryptographicOperations.ZeroMemory(credential); }
    }

    private async Task<SignInChallenge> ChallengeAsync(string address, string clientId, CancellationToken token)
        => await PostAsync<SignInChallenge, SignInClientRequest>(
            address, "/signin/challenge", new(clientId), token);

    private Task<TResponse> PostAsync<TResponse, TRequest>(string address, string path, TRequest request,
                                                           CancellationToken token) where TResponse : class
        => client.PostAsync<TResponse>(address, Port, path, ProtocolJson.Serialize<TRequest>(request), token);
}
