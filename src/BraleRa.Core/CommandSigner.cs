/*
 * Signs and checks command requests with HMAC-SHA256, keyed by a base64 secret, over the UTF-8
 * text action|ts|nonce|clientId. CreateRequest stamps the current Unix seconds and a fresh random
 * nonce, then signs. Verify recomputes the same MAC and compares it in constant time.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace BraleRa.Core;

public static class CommandSigner
{
    public static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    public static string NewNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// Throws FormatException if secret is not valid base64, whereas Verify returns false for the
    /// same input.
    /// </summary>
    public static string Sign(string secret, string action, long ts, string nonce, string clientId)
        => Convert.ToBase64String(ComputeMac(Convert.FromBase64String(secret), action, ts, nonce, clientId));

    public static bool Verify(string secret, string action, long ts, string nonce, string clientId, string sig)
    {
        // A malformed secret or signature counts as a failed check rather than an exception.
        if (!TryDecode(secret, out var key) || !TryDecode(sig, out var presented)) return false;
        return CryptographicOperations.FixedTimeEquals(ComputeMac(key, action, ts, nonce, clientId), presented);
    }

    public static CommandRequest CreateRequest(string clientId, string secret, string action, TimeProvider? time = null)
    {
        long ts = (time ?? TimeProvider.System).GetUtcNow().ToUnixTimeSeconds();
        string nonce = NewNonce();
        return new CommandRequest(clientId, action, ts, nonce, Sign(secret, action, ts, nonce, clientId));
    }

    private static byte[] ComputeMac(byte[] key, string action, long ts, string nonce, string clientId)
        => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes($"{action}|{ts}|{nonce}|{clientId}"));

    private static bool TryDecode(string value, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (string.IsNullOrEmpty(value)) return false;
        // Base64 decodes to at most three bytes per four characters, so a buffer of value.Length
        // bytes always fits the result.
        var buffer = new byte[value.Length];
        if (!Convert.TryFromBase64String(value, buffer, out int written)) return false;
        bytes = buffer[..written];
        return true;
    }
}
