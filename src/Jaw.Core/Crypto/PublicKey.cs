/*
 * Wraps a 32-byte Ed25519 public key as a value with a private copy of its bytes. It provides
 * constant-time equality, a Base32 text form that Parse reads back, a short fingerprint and an
 * ordinal byte ordering.
 */
using System.Security.Cryptography;
using Jaw.Core.Encoding;

namespace Jaw.Core.Crypto;

public sealed class PublicKey : IEquatable<PublicKey>
{
    public const int Length = 32;
    private readonly byte[] _bytes;

    public PublicKey(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != Length)
        {
            throw new ArgumentException($"Ed25519 public keys are {Length} bytes.", nameof(bytes));
        }

        _bytes = bytes.ToArray();
    }

    public ReadOnlySpan<byte> Bytes => _bytes;

    public override string ToString() => Base32.Encode(_bytes);

    /// <summary>
    /// Hashes the key with SHA-256 and Base32-encodes only the first 5 bytes of the digest.
    /// </summary>
    public string Fingerprint() => Base32.Encode(SHA256.HashData(_bytes)[..5]);

    public static PublicKey Parse(string text) => new(Base32.Decode(text));

    public bool Equals(PublicKey? other) =>
        other is not null && CryptographicOperations.FixedTimeEquals(_bytes, other._bytes);

    public override bool Equals(object? obj) => Equals(obj as PublicKey);

    /// <summary>
    /// Uses the first four key bytes in machine byte order. Equal keys have equal bytes, so they
    /// always get equal hashes.
    /// </summary>
    public override int GetHashCode() => BitConverter.ToInt32(_bytes, 0);

    public static bool operator ==(PublicKey? left, PublicKey? right) => Equals(left, right);

    public static bool operator !=(PublicKey? left, PublicKey? right) => !Equals(left, right);

    public static int CompareOrdinal(PublicKey left, PublicKey right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        // Compares the bytes lexicographically and returns a negative, zero or positive value as
        // left sorts before, equal to or after right.
        return left.Bytes.SequenceCompareTo(right.Bytes);
    }
}
