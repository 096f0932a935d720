using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BraleRa.Core;

/// <summary>Everything a QR code has to carry for a PC to be paired with <em>now</em>.</summary>
/// <remarks>Unlike the discovery beacon this announces the TCP listener itself, so pairing works even
/// when UDP — and therefore discovery — is blocked or answered by something that is not BraleRa.</remarks>
public sealed record QrOffer(byte[] Secret, int Port, IReadOnlyList<string> Addresses)
{
    public const int SecretLength = 32;
    const string Prefix = "BRALERA1";

    /// <summary>The text the code encodes: prefix, base64 secret, port and comma-separated addresses.</summary>
    public string ToText() =>
        $"{Prefix}|{Convert.ToBase64String(Secret)}|{Port}|{string.Join(',', Addresses)}";

    /// <summary>The offer inside <paramref name="text"/>, or <c>null</c> when it is not one of ours.</summary>
    public static QrOffer? Parse(string? text)
    {
        var parts = text?.Trim().Split('|');
        // Exactly four '|'-separated fields with our prefix are required. Null text gives null
        // parts and fails here too.
        if (parts is not [Prefix, var secret, var portText, var addresses] ||
            !int.TryParse(portText, out var port) || port is < 1 or > 65535)
            return null;
        try
        {
            // Bad base64 throws FormatException, which the catch below turns into null.
            var bytes = Convert.FromBase64String(secret);
            if (bytes.Length != SecretLength) return null;
            // Only the first eight entries are considered, and unparseable ones among them are
            // dropped. If none of them parse, there is no offer.
            var reachable = addresses.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                     .Take(8).Where(a => System.Net.IPAddress.TryParse(a, out _)).ToList();
            return reachable.Count == 0 ? null : new QrOffer(bytes, port, reachable);
        }
        catch (FormatException) { return null; }
    }
}

/// <summary>An authenticated-encryption envelope.</summary>
public sealed record QrMessage(byte[] Nonce, byte[] Tag, byte[] Data);

/// <summary>The phone's half: who it is.</summary>
public sealed record QrRequest(string ClientName);

/// <summary>The PC's half: enough to complete a normal pairing.</summary>
public sealed record QrAnswer(PairResponse Pair, string Account, bool SignIn, bool HelloOnly);

/// <summary>What both sides keep: the paired PC plus how the phone may end a session there.</summary>
public sealed record QrPaired(KnownPc Pc, byte[] SignInKey, string Account, bool SignIn, bool HelloOnly);

/// <summary>Encryption for the offline channel.</summary>
public static class QrCrypto
{
    const int NonceSize = 12, TagSize = 16;

    /// <summary>
    /// The key sign-in messages are MAC'd with, on both ends.
    /// </summary>
    /// <remarks>
    /// Derived from the code rather than sent on it, so any holder of the code can recompute it.
    /// </remarks>
    public static byte[] SignInKey(byte[] secret) => Derive(secret, "bralera qr signin");

    public static QrMessage Seal<T>(byte[] secret, string direction, T value)
    {
        var plain = Encoding.UTF8.GetBytes(ProtocolJson.Serialize(value));
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var data = new byte[plain.Length];
        // Each direction gets its own HKDF-derived key, so a request and an answer sealed with the
        // same secret never share a key.
        using var aes = new AesGcm(Derive(secret, "bralera qr " + direction), TagSize);
        aes.Encrypt(nonce, plain, data, tag);
        return new QrMessage(nonce, tag, data);
    }

    public static T? Open<T>(byte[] secret, string direction, QrMessage message) where T : class
    {
        try
        {
            var plain = new byte[message.Data.Length];
            using var aes = new AesGcm(Derive(secret, "bralera qr " + direction), TagSize);
            // A wrong tag, key or tampered data throws CryptographicException; wrong nonce or tag
            // sizes throw ArgumentException; null fields throw NullReferenceException. All of
            // these end up as null.
            aes.Decrypt(message.Nonce, message.Data, message.Tag, plain);
            return ProtocolJson.Deserialize<T>(Encoding.UTF8.GetString(plain));
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException or NullReferenceException) { return null; }
    }

    /// <summary>
    /// 32 bytes gives an AES-256 key. With no salt, the same secret and info always give the same
    /// key.
    /// </summary>
    static byte[] Derive(byte[] secret, string info) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt: null, info: Encoding.UTF8.GetBytes(info));
}

/// <summary>Holds the one pending offline pairing, with a lifetime and single use.</summary>
/// <remarks>
/// One at a time is deliberate: generating another code invalidates a photographed one, and there is
/// only ever one screen on which to pair. Thread-safe.
/// </remarks>
public sealed class QrPairingManager
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    readonly TimeProvider _time;
    readonly object _lock = new();
    byte[]? _secret;
    DateTimeOffset _expires;

    public QrPairingManager(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    public QrOffer Create(int port, IReadOnlyList<string> addresses)
    {
        lock (_lock)
        {
            // This replaces any pending secret, so an earlier code stops opening anything.
            _secret = RandomNumberGenerator.GetBytes(QrOffer.SecretLength);
            _expires = _time.GetUtcNow() + Lifetime;
            return new QrOffer(_secret, port, addresses);
        }
    }

    /// <summary>No-op when nothing is pending; the window is shut by the caretaker or by a good redeem.</summary>
    public void Cancel() { lock (_lock) _secret = null; }

    /// <summary>If <paramref name="message"/> opens under a live code, hand over the request and forget the code.</summary>
    internal (byte[] Secret, QrRequest Request)? TryRedeem(QrMessage message)
    {
        lock (_lock)
        {
            // The check uses >=, so a code is already dead at the exact instant of expiry.
            if (_secret is null || _time.GetUtcNow() >= _expires) return null;
            // A message that fails to open leaves the code pending, so a garbled or foreign
            // message cannot use it up.
            if (QrCrypto.Open<QrRequest>(_secret, "request", message) is not { } request) return null;
            // The code is cleared inside the lock before returning, so only one message can ever
            // redeem it.
            var secret = _secret;
            _secret = null;
            return (secret, request);
        }
    }
}
