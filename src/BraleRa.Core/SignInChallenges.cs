/*
 * Seals a credential against a device's one-time challenge and keeps those challenges on the
 * device. The device's SignInChallenges.Create makes a P-256 key and a random id. The phone's
 * SignInCrypto.Seal combines that key with its own throwaway key pair and the enrolled key it
 * shares with the device. SignInChallenges.Open consumes the entry and, unless it has expired,
 * SignInCrypto.Open derives the same session key and decrypts.
 */
using System.Security.Cryptography;
using System.Text;

namespace BraleRa.Core;

public sealed record SignInChallenge(string Id, byte[] PublicKey);

/// <summary>
/// PublicKey is the phone's one-time key, which Open uses both as the agreement peer and in the
/// context hash; Nonce and Tag are the AES-GCM ones.
/// </summary>
public sealed record SealedSignIn(string ChallengeId, byte[] PublicKey, byte[] Nonce, byte[] Tag, byte[] Data);

public static class SignInCrypto
{
    /// <summary>
    /// Sizes in bytes: a 256-bit AES key, the full 128-bit GCM tag and the usual 96-bit GCM nonce.
    /// </summary>
    private const int KeySize = 32;
    private const int TagSize = 16;
    private const int GcmNonceSize = 12;

    public static ECDiffieHellman NewKey() => ECDiffieHellman.Create(
        ECCurve.NamedCurves.nistP256);

    public static byte[] PublicKey(ECDiffieHellman key) => key.ExportSubjectPublicKeyInfo();

    public static SealedSignIn Seal(byte[] enrolledKey, string clientId, SignInChallenge challenge, byte[] credential)
    {
        // A new key pair per message, so each sealed credential gets its own agreement even
        // against the same challenge.
        using var phone = NewKey();
        var phoneKey = PublicKey(phone);
        var sessionKey = SessionKey(phone, challenge.PublicKey, enrolledKey, clientId, challenge, phoneKey);
        try
        {
            var nonce = RandomNumberGenerator.GetBytes(GcmNonceSize);
            var tag = new byte[TagSize];
            var data = new byte[credential.Length];
            using var aes = new AesGcm(sessionKey, TagSize);
            aes.Encrypt(nonce, credential, data, tag);
            return new(challenge.Id, phoneKey, nonce, tag, data);
        }
        finally { CryptographicOperations.ZeroMemory(sessionKey); }
    }

    /// <summary>
    /// Mirrors Seal with the roles swapped: own is the device's challenge key, and the phone key in
    /// the message serves as peer and also as phoneKey, so the context hash matches Seal's.
    /// </summary>
    internal static byte[]? Open(byte[] enrolledKey, string clientId, SignInChallenge challenge,
                                 ECDiffieHellman own, SealedSignIn message)
    {
        byte[]? key = null;
        try
        {
            key = SessionKey(own, message.PublicKey, enrolledKey, clientId, challenge, message.PublicKey);
            var credential = new byte[message.Data.Length];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(message.Nonce, message.Data, message.Tag, credential);
            return credential;
        }
        // Wrong enrolled key, wrong challenge, edited blob: all the same answer, none, so failures can't be told
        // apart into an oracle.
        catch (Exception e) when (e is CryptographicException or ArgumentException) { return null; }
        finally { if (key is not null) CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// The ECDH secret and the enrolled key, length-prefixed, form the HKDF input key. A SHA-256 of
    /// challenge id, device key, phone key and scope is the salt and a fixed label is the info, so
    /// any mismatch gives another key and GCM decryption fails.
    /// </summary>
    private static byte[] SessionKey(ECDiffieHellman own, byte[] peer, byte[] enrolledKey,
                                     string clientId, SignInChallenge challenge, byte[] phoneKey)
    {
        var shared = Agree(own, peer);
        var ikm = Join(shared, enrolledKey);
        try
        {
            var context = SHA256.HashData(Join(Encoding.UTF8.GetBytes(challenge.Id),
                                               challenge.PublicKey, phoneKey,
                                               Encoding.UTF8.GetBytes(clientId)));
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, KeySize, context, "bralera signin session"u8.ToArray());
        }
        finally { CryptographicOperations.ZeroMemory(shared); CryptographicOperations.ZeroMemory(ikm); }
    }

    private static byte[] Agree(ECDiffieHellman own, byte[] peerKey)
    {
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(peerKey, out _);
        using var publicKey = peer.PublicKey;
        return own.DeriveRawSecretAgreement(publicKey);
    }

    /// <summary>
    /// Writes each part as a 4-byte big-endian length followed by its bytes, so different splits
    /// never give the same output: parts of 2 and 3 bytes make 4+2+4+3 = 13 bytes.
    /// </summary>
    private static byte[] Join(params byte[][] parts)
    {
        var buffer = new byte[parts.Sum(p => 4 + p.Length)];
        var at = 0;
        foreach (var part in parts)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(at), part.Length);
            part.CopyTo(buffer, at + 4);
            at += 4 + part.Length;
        }
        return buffer;
    }
}

/// <summary>Live, single-use challenges for a sealed password. Only one unsealing context per client: sending
/// for a new challenge discards whatever was pending for it.</summary>
public sealed class SignInChallenges(TimeProvider? time = null)
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Cap on live challenges across all scopes; once it is reached, Create returns null until
    /// entries expire or are consumed.
    /// </summary>
    private const int MaxPending = 32;

    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly object _lock = new();
    private readonly Dictionary<string, Pending> _pending = [];

    public SignInChallenge? Create(string clientId)
    {
        lock (_lock)
        {
            var now = _time.GetUtcNow();
            // Drops expired entries and any earlier one with the same scope, disposing their keys.
            // The check scope and the plain client id are different strings, so a check challenge
            // and a submit challenge for one phone can be pending at once.
            foreach (var stale in _pending.Values.Where(p => p.Expires <= now || p.ClientId == clientId).ToList())
            {
                _pending.Remove(stale.Challenge.Id);
                stale.Key.Dispose();
            }

            if (_pending.Count >= MaxPending) return null;

            var key = SignInCrypto.NewKey();
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var challenge = new SignInChallenge(id, SignInCrypto.PublicKey(key));
            _pending[id] = new(clientId, key, challenge, now + Lifetime);
            return challenge;
        }
    }

    /// <summary>Unseals and consumes a challenge. Null for another client's id, an expired one, or a message
    /// that does not unseal: every failure looks like the unknown-challenge one.</summary>
    public byte[]? Open(string clientId, byte[] enrolledKey, SealedSignIn message)
    {
        Pending? found;
        lock (_lock)
        {
            if (!_pending.TryGetValue(message.ChallengeId, out found) || found.ClientId != clientId)
                return null;
            // Removed before the expiry check and decryption, so a challenge is used once even
            // when opening fails.
            _pending.Remove(message.ChallengeId);
        }
        using (found.Key)
            return found.Expires <= _time.GetUtcNow()
                 ? null
                 : SignInCrypto.Open(enrolledKey, clientId, found.Challenge, found.Key, message);
    }

    private sealed record Pending(string ClientId, ECDiffieHellman Key, SignInChallenge Challenge, DateTimeOffset Expires);
}
