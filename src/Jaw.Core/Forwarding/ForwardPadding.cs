using System.Formats.Cbor;

namespace Jaw.Core.Forwarding;

/// <summary>
/// Requests travel in a handful of fixed sizes, so the observer between the sender and the
/// first forwarder learns a size bucket rather than the request.
///
/// The sizes are powers of two with a low floor. One bucket per request type would make most
/// requests identifiable from the size alone, which is exactly the fingerprint this has to remove.
/// </summary>
public static class ForwardPadding
{
    /// <summary>
    /// These must stay in ascending order, because Pad takes the first bucket that fits and
    /// TryUnpad accepts only these exact lengths.
    /// </summary>
    public static readonly int[] Buckets =
    [
        4 * 1024,
        16 * 1024,
        32 * 1024,
    ];

    /// <summary>
    /// Wrap <paramref name="payload"/> in the smallest bucket it fits.
    /// </summary>
    /// <param name="atLeast">
    /// The smallest bucket index to use. Lets the caller step up to a larger bucket.
    /// </param>
    public static byte[] Pad(byte[] payload, int atLeast = 0)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // The CBOR byte-string header records the true length, so the zero fill can be stripped
        // later; a 100-byte payload becomes a 102-byte body padded to 4096.
        var shell = new CborWriter(CborConformanceMode.Canonical);
        shell.WriteByteString(payload);
        var body = shell.Encode();

        // An index above the last bucket is clamped to it, so asking for too large a bucket still
        // tries the biggest one instead of failing.
        var target = Buckets
            .Skip(Math.Clamp(atLeast, 0, Buckets.Length - 1))
            .FirstOrDefault(b => b >= body.Length);

        // FirstOrDefault yields 0 when no bucket fits, and that is the signal for an oversized
        // payload.
        if (target == 0)
            throw new ArgumentException("Too big to forward.", nameof(payload));

        var padded = new byte[target];
        body.CopyTo(padded, 0);
        return padded;
    }

    /// <summary>
    /// The payload was CBOR and the bytes after it are zeros.
    /// </summary>
    /// <remarks>
    /// Input whose length is not one of the buckets is rejected before anything is read.
    /// </remarks>
    public static bool TryUnpad(byte[] padded, out byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(padded);
        payload = [];

        if (!Buckets.Contains(padded.Length))
            return false;

        try
        {
            // Lax mode here, unlike the canonical encoding Pad uses, so only the header and the
            // zero fill are checked.
            var reader = new CborReader(padded, CborConformanceMode.Lax, allowMultipleRootLevelValues: false);
            payload = reader.ReadByteString();
            var end = padded.Length - reader.BytesRemaining;
            // Any nonzero byte after the byte string means the input was not made by Pad, and it
            // is refused.
            return padded.AsSpan(end).IndexOfAnyExcept((byte)0) < 0;
        }
        catch (Exception exception) when (exception is CborContentException
                                                      or OverflowException
                                                      or InvalidOperationException)
        {
            return false;
        }
    }
}
