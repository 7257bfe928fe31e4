using System.Buffers.Binary;

namespace Jaw.Core.NodeApps;

/// <summary>
/// What the image element insists on before the host shows one of somebody
/// else's pictures: PNG or JPEG, at most 64 KB, and small enough (1024x1024)
/// not to lag the screen.
/// </summary>
public static class ScreenImage
{
    /// <summary>Is this a PNG?</summary>
    public static bool IsPng(ReadOnlySpan<byte> data) =>
        data.Length >= 24 && data[..8].SequenceEqual((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);

    /// <summary>Is this a JPEG?</summary>
    public static bool IsJpeg(ReadOnlySpan<byte> data) =>
        data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;

    /// <summary>The size, for a PNG or JPEG: <c>null</c> when it's neither (or won't say).</summary>
    public static (int Width, int Height)? SizeOf(ReadOnlySpan<byte> data)
    {
        // IsPng already asks for 24 bytes, so the IHDR check and both reads at 16 and 20 stay
        // inside the data.
        if (IsPng(data))
        {
            // After the signature: a chunk's length (4, big-endian), its type (4), its data. The first
            // chunk is the IHDR, as wide and as tall as the picture. (width, height): at 16, and at 20.
            if (!data.Slice(12, 4).SequenceEqual("IHDR"u8)) return null;
            return (BinaryPrimitives.ReadInt32BigEndian(data.Slice(16, 4)),
                BinaryPrimitives.ReadInt32BigEndian(data.Slice(20, 4)));
        }

        if (!IsJpeg(data)) return null;

        // After FF D8: marker (FF, then a byte), its length (2, big-endian, counting itself), its data.
        // Any of the start-of-frame markers says the size: the height (2), then the width (2).
        var index = 2;
        // The loop stops with ten bytes still ahead, so the marker, its length and a frame's
        // height and width (up to index+8) are always inside the data.
        while (index + 9 < data.Length)
        {
            if (data[index] != 0xFF) return null;
            var marker = data[index + 1];
            // A run of FF bytes is fill before a marker, so only the last one counts.
            if (marker == 0xFF) { index++; continue; }
            var length = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(index + 2, 2));
            // C4, C8 and CC sit in the C0 to CF range but don't describe a frame, so they're
            // skipped; in a frame the precision byte at +4 comes before the height at +5 and the
            // width at +7.
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return ((int)BinaryPrimitives.ReadUInt16BigEndian(data.Slice(index + 7, 2)),
                    (int)BinaryPrimitives.ReadUInt16BigEndian(data.Slice(index + 5, 2)));
            // A length under 2 would leave the index where it is, or send it backwards, and the
            // loop would never end.
            if (length < 2) return null;
            index += 2 + length;
        }

        return null;
    }

    /// <summary>The host's bar: small (64 KB), and not too big (1024x1024).</summary>
    public static bool IsAcceptable(ReadOnlySpan<byte> data)
    {
        // The byte limit is checked first, so a file over 64 KB is never scanned for its size.
        if (data.Length > Screen.MaxImageBytes || SizeOf(data) is not (var width, var height)) return false;
        // A negative or zero width or height is refused as well as an oversized one.
        return width is > 0 and <= Screen.MaxImageSide && height is > 0 and <= Screen.MaxImageSide;
    }
}
