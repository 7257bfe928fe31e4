/*
 * Turns uploaded image bytes into a square PNG at one of two fixed sizes, for profile, node or
 * room pictures. FromImage caps the byte count and the pixel count before decoding, decodes to
 * RGBA with StbImageSharp, picks a crop square, resizes it with Scale and writes the result with
 * the hand-built PNG encoder below. The output must pass the room or profile acceptance check for
 * its size. Bad input surfaces as BotException, except an unsupported side, which throws
 * ArgumentOutOfRangeException.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using Jaw.Core.Profiles;
using StbImageSharp;

namespace Jaw.Bots;

/// <summary>
/// Makes a pasted image into what a profile or a room may be set to: a small, square PNG.
/// </summary>
public static class BotPicture
{
    /// <summary>Nothing larger is decoded at all.</summary>
    public const int MaxInputBytes = 32 * 1024 * 1024;

    /// <summary>
    /// Checked against width times height from the header alone, so a small file that claims huge
    /// dimensions is rejected before any pixel buffer is allocated.
    /// </summary>
    public const long MaxInputPixels = 40_000_000;

    /// <summary>
    /// Any image format StbImageSharp reads, as a square PNG of <paramref name="side"/> (node pictures,
    /// 128) or 96 (room pictures). <paramref name="crop"/> is the square's origin and its size in the
    /// image's own pixels; <see langword="null"/> takes the largest square, centred.
    /// </summary>
    /// <param name="side">Pixel size of the output. 96 for room pictures, 128 for node and profile pictures.</param>
    public static byte[] FromImage(byte[] image, (int X, int Y, int Size)? crop = null, int side = ProfilePicture.Side)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (image.Length > MaxInputBytes || image.Length == 0)
            throw new BotException($"Use an image file of at most {MaxInputBytes / 1024 / 1024} MB.");

        ImageResult decoded;
        try
        {
            using var stream = new MemoryStream(image, writable: false);
            // Reads only the header, so the dimensions can be checked before the full decode.
            var info = ImageInfo.FromStream(stream);
            if (info is not { Width: > 0, Height: > 0 } || (long)info.Value.Width * info.Value.Height > MaxInputPixels)
                throw new BotException("That isn't an image this can read, or it's too large.");
            // Forcing four channels keeps every pixel at four bytes, which Scale and EncodePng
            // both rely on.
            decoded = ImageResult.FromMemory(image, ColorComponents.RedGreenBlueAlpha);
        }
        catch (Exception ex) when (ex is not BotException)
        {
            // Decoder errors are wrapped into BotException, while the size and format messages
            // thrown above pass through unchanged.
            throw new BotException("That isn't an image this can read.", ex);
        }

        if (side != RoomPicture.Side && side != ProfilePicture.Side) throw new ArgumentOutOfRangeException(nameof(side), "Pictures are 128 (people, nodes) or 96 (rooms) pixels.");
        var size = Math.Min(decoded.Width, decoded.Height);
        // For a 300 by 200 image with no crop given, size is 200 and the square starts at (50, 0).
        var (x, y, length) = crop ?? ((decoded.Width - size) / 2, (decoded.Height - size) / 2, size);
        // A crop that is not fully inside the image is refused rather than clipped.
        if (length <= 0 || x < 0 || y < 0 || x + length > decoded.Width || y + length > decoded.Height)
            throw new BotException("The crop must be a square inside the image.");

        var output = EncodePng(Scale(decoded.Data, decoded.Width, x, y, length, side), side);
        // The encoded bytes are checked again by the same rule that the chosen picture kind
        // applies.
        if (!(side == RoomPicture.Side ? RoomPicture.IsAcceptable(output) : ProfilePicture.IsAcceptable(output)))
            throw new BotException("The picture couldn't be made.");
        return output;
    }

    /// <summary>Block average (box filter) alpha-weighted, so transparency doesn't bleed RGB.</summary>
    private static byte[] Scale(byte[] rgba, int width, int x, int y, int size, int target)
    {
        var scaled = new byte[target * target * 4];
        for (var oy = 0; oy < target; oy++)
        {
            // Output row oy covers source rows from oy*size/target up to (oy+1)*size/target. With
            // size 300 and target 128, row 0 takes rows 0 to 1 and row 2 takes rows 4 to 6.
            var top = y + (int)((long)oy * size / target);
            // When enlarging, the range could be empty, so at least one source row is taken. With
            // size 64 and target 128, output rows 0 and 1 both read source row 0.
            var bottom = Math.Max(top + 1, y + (int)((long)(oy + 1) * size / target));
            for (var ox = 0; ox < target; ox++)
            {
                var left = x + (int)((long)ox * size / target);
                var right = Math.Max(left + 1, x + (int)((long)(ox + 1) * size / target));
                long r = 0, g = 0, b = 0, a = 0, n = 0;
                for (var py = top; py < bottom; py++)
                {
                    var row = py * width * 4;
                    for (var px = left; px < right; px++)
                    {
                        var i = row + px * 4;
                        var alpha = rgba[i + 3];
                        // Each channel is weighted by its alpha. An opaque red pixel averaged with
                        // a fully transparent blue one gives pure red at alpha 127, with no blue
                        // mixed in.
                        r += rgba[i] * alpha;
                        g += rgba[i + 1] * alpha;
                        b += rgba[i + 2] * alpha;
                        a += alpha;
                        n++;
                    }
                }
                var j = (oy * target + ox) * 4;
                // A block with zero total alpha keeps RGB at zero, from the new array.
                if (a > 0) { scaled[j] = (byte)(r / a); scaled[j + 1] = (byte)(g / a); scaled[j + 2] = (byte)(b / a); }
                // Alpha is the plain mean over the block, so partly transparent blocks stay partly
                // transparent.
                scaled[j + 3] = (byte)(a / n);
            }
        }
        return scaled;
    }

    /// <returns>A PNG of four-byte pixels with no filtering.</returns>
    private static byte[] EncodePng(byte[] rgba, int side)
    {
        using var raw = new MemoryStream();
        // leaveOpen keeps raw usable after the zlib stream is disposed, which must happen first so
        // all compressed data is flushed before ToArray.
        using (var zlib = new ZLibStream(raw, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            for (var y = 0; y < side; y++)
            {
                zlib.WriteByte(0); // filter: none
                zlib.Write(rgba, y * side * 4, side * 4);
            }
        }

        var ihdr = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(ihdr, (uint)side);
        BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(4), (uint)side);
        ihdr[8] = 8; // bit depth
        ihdr[9] = 6; // colour type: RGBA

        using var png = new MemoryStream();
        // The fixed eight-byte PNG file signature.
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR"u8, ihdr);
        Chunk(png, "IDAT"u8, raw.ToArray());
        Chunk(png, "IEND"u8, []);
        return png.ToArray();
    }

    private static void Chunk(MemoryStream png, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(length, (uint)data.Length);
        png.Write(length);
        png.Write(type);
        png.Write(data);
        // The PNG chunk CRC covers the type and the data but not the length, starting from all
        // ones and inverting at the end.
        var crc = Crc32(Crc32(uint.MaxValue, type), data) ^ uint.MaxValue;
        BinaryPrimitives.WriteUInt32BigEndian(length, crc);
        png.Write(length);
    }

    private static readonly uint[] CrcTable = MakeCrcTable();

    private static uint[] MakeCrcTable()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            // The standard reflected CRC-32 table that PNG uses.
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }

    private static uint Crc32(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (var b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
