using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Jaw.Core.Identity;

/// <summary>
/// The number two users compare to verify each other's keys (CORE.md §2.4,
/// §11.4). Each side's key and stable id go through 5200 SHA-512 rounds
/// into 30 decimal digits; the two halves are ordered so that both sides
/// compute the same string.
/// </summary>
public static class SafetyNumber
{
    /// <summary>SHA-512 rounds per fingerprint.</summary>
    public const int Iterations = 5200;

    /// <summary>60 decimal digits, 30 per side; equal on both sides.</summary>
    public static string For(UserId local, UserId remote)
    {
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remote);
        return Compute(
            local.Key.Bytes, System.Text.Encoding.UTF8.GetBytes(local.ToString()),
            remote.Key.Bytes, System.Text.Encoding.UTF8.GetBytes(remote.ToString()),
            Iterations);
    }

    /// <summary>The digits as groups of five.</summary>
    public static string Format(string safetyNumber)
    {
        ArgumentNullException.ThrowIfNull(safetyNumber);
        return string.Join(' ',
            safetyNumber.Chunk(5)
                .Select(c => new string(c)));
    }

    internal static string Compute(
        ReadOnlySpan<byte> localKey, ReadOnlySpan<byte> localId,
        ReadOnlySpan<byte> remoteKey, ReadOnlySpan<byte> remoteId,
        int iterations)
    {
        // Each side is fingerprinted alone, so the pair's digits do not depend on who computes.
        var a = Encode(Fingerprint(localKey, localId, iterations));
        var b = Encode(Fingerprint(remoteKey, remoteId, iterations));
        // Ordinal order of the two halves makes both sides concatenate them the same way.
        return string.CompareOrdinal(a, b) < 0 ? a + b : b + a;
    }

    private static byte[] Fingerprint(
        ReadOnlySpan<byte> key, ReadOnlySpan<byte> stableId, int iterations)
    {
        // version, then key, identity, key again (§11.4).
        var input = new List<byte> { 0, 0 };
        foreach (var b in key) input.Add(b);
        foreach (var b in stableId) input.Add(b);
        foreach (var b in key) input.Add(b);
        var digest = SHA512.HashData(input.ToArray());
        // Starts at 1 because the hash above is the first of the iterations rounds.
        for (var i = 1; i < iterations; i++)
        {
            // digest ‖ key, then SHA-512 (§11.4).
            var message = new byte[digest.Length + key.Length];
            digest.AsSpan().CopyTo(message);
            // The key is appended again on every round, not the stable id.
            key.CopyTo(message.AsSpan(digest.Length));
            digest = SHA512.HashData(message);
        }
        return digest;
    }

    private static string Encode(byte[] fingerprint)
    {
        var digits = new StringBuilder(30);
        // Uses the first 30 of 64 digest bytes: six 5-byte (40-bit) chunks.
        for (var chunk = 0; chunk < 6; chunk++)
        {
            ulong value = 0;
            for (var i = 0; i < 5; i++)
                value = (value << 8) | fingerprint[chunk * 5 + i];
            digits.Append(
                (value % 100000)
                    .ToString("D5", CultureInfo.InvariantCulture));
        }
        return digits.ToString();
    }
}
