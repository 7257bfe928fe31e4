using System.Buffers.Binary;

namespace Jaw.Core.Timelines;

/// <summary>
/// The decode-hostile parts of a timeline attachment's referent: a JPEG, at most
/// 1600px on a side and ~1 MiB (<c>TimelinePosts</c> re-encodes before it's ever published).
/// Kept separate from Skia so the safety rules are unit-tested without the UI stack. Not used for
/// <c>jaw/profile/v1</c> avatars (1024, one per identity).
/// </summary>
public static class TimelineImage
{
    /// <summary>The timeline attachment media type.</summary>
    public const string MediaType = "image/jpeg";

    /// <summary>Longest side a timeline image may have after re-encoding.</summary>
    public const int MaxSide = 1600;

    /// <summary>Byte ceiling for a re-encoded timeline image.</summary>
    public const int MaxBytes = 1024 * 1024;

    /// <summary>
    /// <c>(Width, Height)</c> if <paramref name="image"/> is a small JPEG with a SOF0–SOF2 frame
    /// header within the limits, else <c>null</c> — a bounded segment walk that refuses
    /// arithmetic-coded, lossless, oversize, or segment-confused input before any decoder sees it.
    /// </summary>
    public static (int Width, int Height)? Inspect(ReadOnlySpan<byte> image)
    {
        // Under 128 bytes is too small to hold a usable frame header; the SOI and EOI check at
        // both ends rejects truncated or padded input cheaply.
        if (image.Length < 128 || image.Length > MaxBytes
            || image[0] != 0xFF || image[1] != 0xD8 || image[^2] != 0xFF || image[^1] != 0xD9)
            return null;
        // The walk is capped at 64 segments and always advances by at least 4 bytes, so it ends
        // even on crafted input.
        const int maxSegments = 64;
        var offset = 2;
        for (var seen = 0; seen < maxSegments && offset + 4 <= image.Length; seen++)
        {
            if (image[offset] != 0xFF)
                return null;
            var marker = image[offset + 1];
            var segmentLength = BinaryPrimitives.ReadUInt16BigEndian(image[(offset + 2)..]);
            // A length below 2 would not move the offset past the marker, and a length that runs
            // past the end would make the reads go out of bounds.
            if (segmentLength < 2 || offset + 2 + segmentLength > image.Length)
                return null;
            if (marker is >= 0xC0 and <= 0xC2)          // SOF0–SOF2 frame header
            {
                // A frame header needs precision, height and width, which is 8 bytes including the
                // length field.
                if (segmentLength < 8)
                    return null;
                // Height sits before width in the frame header: offset + 4 is precision, + 5
                // height, + 7 width.
                var height = BinaryPrimitives.ReadUInt16BigEndian(image[(offset + 5)..]);
                var width = BinaryPrimitives.ReadUInt16BigEndian(image[(offset + 7)..]);
                if (width <= 0 || width > MaxSide || height <= 0 || height > MaxSide)
                    return null;
                return (width, height);
            }
            // C4 (Huffman tables), C8 and CC (arithmetic conditioning) are ordinary segments;
            // every other C3 to CF marker is a frame type that is refused.
            if (marker is >= 0xC3 and <= 0xCF && marker is not 0xC4 and not 0xC8 and not 0xCC)
                return null;                            // arithmetic / lossless / other frame types
            // A scan or a second SOI before any SOF0 to SOF2 header means no acceptable frame was
            // declared first.
            if (marker is >= 0xD8 and <= 0xDA)
                return null;                            // SOI, EOI or scan before a frame header
            offset += 2 + segmentLength;
        }
        // Running out of segments or bytes without finding a frame header counts as a rejection.
        return null;
    }

    /// <summary>Whether <paramref name="image"/> passes <see cref="Inspect"/>.</summary>
    public static bool IsAcceptable(ReadOnlySpan<byte> image) => Inspect(image) is not null;
}
