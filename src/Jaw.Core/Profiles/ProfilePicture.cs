using System.Buffers.Binary;

namespace Jaw.Core.Profiles;

/// <summary>
/// A reference to the exact bytes of an avatar: the SHA-256 digest of the bytes together
/// with their length.
/// </summary>
public sealed record PictureRef(byte[] Hash, int Length)
{
    /// <summary>
    /// Whether <paramref name="image"/> is the very bytes this refers to. The comparison
    /// is constant-time over the digests, so the time a candidate takes to accept or
    /// refuse cannot be used to guess a picture whose reference, but not whose bytes,
    /// is known.
    /// </summary>
    public bool Matches(ReadOnlySpan<byte> image) =>
        image.Length == Length && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Security.Cryptography.SHA256.HashData(image), Hash);

    /// <summary>The reference as its conventional spelling: the lowercase hex of the digest.</summary>
    public string Name => Convert.ToHexString(Hash).ToLowerInvariant();

    /// <summary>Refers to <paramref name="image"/>, which it therefore is.</summary>
    public static PictureRef For(byte[] image)
    {
        // Length and digest are taken from the same array, so the reference matches these bytes
        // while they stay unchanged.
        ArgumentNullException.ThrowIfNull(image);
        return new PictureRef(System.Security.Cryptography.SHA256.HashData(image), image.Length);
    }

    /// <summary>
    /// Compares digest contents rather than array identity, which the record's default equality
    /// would otherwise use.
    /// </summary>
    public bool Equals(PictureRef? other) =>
        other is not null && Length == other.Length && Hash.AsSpan().SequenceEqual(other.Hash);

    /// <summary>
    /// Uses the first four digest bytes as the spread; records with equal digests and lengths, and
    /// so equal under Equals, always hash alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Length, Hash.Length >= 4 ? BinaryPrimitives.ReadInt32LittleEndian(Hash) : 0);

    internal void Write(System.Formats.Cbor.CborWriter w)
    {
        // Two-element array: digest bytes, then length; ReadOptional expects this order.
        w.WriteStartArray(2);
        w.WriteByteString(Hash);
        w.WriteInt32(Length);
        w.WriteEndArray();
    }

    internal static PictureRef? ReadOptional(System.Formats.Cbor.CborReader r)
    {
        // A stored null stands for no picture, as written by WriteOptional.
        if (r.PeekState() == System.Formats.Cbor.CborReaderState.Null)
        {
            r.ReadNull();
            return null;
        }
        r.ReadStartArray();
        var hash = r.ReadByteString();
        var length = r.ReadInt32();
        r.ReadEndArray();
        // A reference is a SHA-256 digest and a length within the profile picture's ceiling.
        if (hash.Length != System.Security.Cryptography.SHA256.HashSizeInBytes || length is <= 0 or > ProfilePicture.MaxBytes)
            throw new FormatException("Bad picture reference.");
        return new PictureRef(hash, length);
    }

    internal static void WriteOptional(System.Formats.Cbor.CborWriter w, PictureRef? picture)
    {
        if (picture is null) w.WriteNull(); else picture.Write(w);
    }
}

/// <summary>The shape of an avatar, as far as it can be told without decoding the pixels.</summary>
public sealed record PictureInfo(string MediaType, int Width, int Height);

/// <summary>
/// The profile picture: a square 128×128 PNG, not animated, at most 72 KiB.
/// </summary>
public static class ProfilePicture
{
    /// <summary>The required side, in pixels; the picture must be square.</summary>
    public const int Side = 128;

    /// <summary>The only format accepted, and the one announced.</summary>
    public const string MediaType = "image/png";

    /// <summary>The largest accepted file.</summary>
    public const int MaxBytes = 73_728;

    private const int MaxChunks = 512;

    /// <summary>
    /// The shape of <paramref name="image"/> if it qualifies as a profile picture;
    /// otherwise null.
    /// </summary>
    public static PictureInfo? Inspect(ReadOnlySpan<byte> image) =>
        Inspect(image, Side, MaxBytes);

    /// <summary>
    /// The general inspection, for rooms that hold the same format at another size and
    /// ceiling; <see cref="Inspect(ReadOnlySpan{byte})"/> is this preset to a profile
    /// picture's.
    /// </summary>
    public static PictureInfo? Inspect(ReadOnlySpan<byte> image, int side, int maxBytes)
    {
        // The floor is the signature plus an empty chunk's 12 bytes and the 13-byte IHDR body,
        // then room for at least one more chunk and IEND: 8 + 12 + 13 + 12 + 12 = 57 bytes.
        if (image.Length < 8 + 12 + 13 + 12 + 12 || image.Length > maxBytes) return null;
        ReadOnlySpan<byte> signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        if (!image[..8].SequenceEqual(signature)) return null;
        var offset = 8;
        var chunks = 0;
        var sawImage = false;
        while (offset + 12 <= image.Length)
        {
            // Bounds the walk so a file of many empty chunks is refused early rather than scanned
            // to the end.
            if (++chunks > MaxChunks) return null;
            var length = BinaryPrimitives.ReadUInt32BigEndian(image[offset..]);
            // Compare before adding: a declared length near UInt32.MaxValue must not
            // wrap the index and slice out of range or out of order.
            if (length > (uint)(image.Length - offset - 12)) return null;
            var type = image.Slice(offset + 4, 4);
            var data = image.Slice(offset + 8, (int)length);
            // The first chunk must be IHDR declaring exactly the required side in both dimensions.
            if (chunks == 1)
            {
                if (!type.SequenceEqual("IHDR"u8) || length != 13 ||
                    (int)BinaryPrimitives.ReadUInt32BigEndian(data) != side ||
                    (int)BinaryPrimitives.ReadUInt32BigEndian(data[4..]) != side) return null;
                // Bit depths of 1, 2, 4 or 8, the five colour types the PNG specification
                // assigns, standard compression and filtering, either interlace method.
                if (data[8] is not (1 or 2 or 4 or 8) ||
                    data[9] is not (0 or 2 or 3 or 4 or 6) ||
                    data[10] != 0 || data[11] != 0 || data[12] > 1) return null;
            }
            else if (type.SequenceEqual("acTL"u8)) return null;
            else if (type.SequenceEqual("IDAT"u8)) sawImage = true;
            else if (type.SequenceEqual("IEND"u8))
            {
                // IEND must be empty and end the file exactly, with at least one IDAT before it;
                // trailing bytes after IEND are refused.
                return sawImage && length == 0 && offset + 12 == image.Length
                    ? new PictureInfo(MediaType, side, side)
                    : null;
            }
            // Each chunk is a 4-byte length, 4-byte type, the data and a 4-byte CRC, so a 13-byte
            // IHDR advances 25 bytes; the CRC itself is not checked.
            offset += 12 + (int)length;
        }
        // Running out of whole chunks without reaching IEND means the file is truncated, so it is
        // refused.
        return null;
    }

    /// <summary>Whether <paramref name="image"/> would be accepted as a profile picture.</summary>
    public static bool IsAcceptable(ReadOnlySpan<byte> image) => Inspect(image) is not null;
}
