/*
 * Identifies an image by its SHA-256 hash and byte length. For computes both values from raw
 * bytes, and Matches recomputes them to check bytes received later. Name renders the hash as
 * lowercase hex.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Jaw.Core.Timelines;

// A post's picture, identified by the SHA-256 of its bytes.
public sealed record TimelineImageRef(byte[] Hash, int Length)
{
    /// <summary>
    /// This compares hash contents instead of array references, which the default record equality
    /// would use for byte[].
    /// </summary>
    public bool Equals(TimelineImageRef? other)
        => other is not null && Length == other.Length && Hash.AsSpan().SequenceEqual(other.Hash);

    public override int GetHashCode()
        => HashCode.Combine(Length, BinaryPrimitives.ReadInt32LittleEndian(Hash));

    // 64 hex characters, never a user-chosen path.
    public string Name => Convert.ToHexString(Hash).ToLowerInvariant();

    public bool Matches(ReadOnlySpan<byte> image)
        => image.Length == Length && CryptographicOperations.FixedTimeEquals(SHA256.HashData(image), Hash);

    public static TimelineImageRef For(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        return new TimelineImageRef(SHA256.HashData(image), image.Length);
    }
}
