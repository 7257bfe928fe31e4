using System.Formats.Cbor;
using Jaw.Core.Records;

namespace Jaw.Core.Updates;

/// <summary>
/// Shared plumbing for opening an <em>envelope</em> in this package —
/// validating the outer <c>[payload, signature]</c> frame and handing its two
/// parts to a per-type reader.
/// </summary>
/// <remarks>
/// The payload reaches the reader untouched, so a signature can be verified
/// against exactly the bytes that were decoded rather than a re-encoding of
/// them. Any decoding failure surfaces as a <see cref="FormatException"/>.
/// </remarks>
internal static class ReleaseEncoding
{
    /// <summary>
    /// Only envelope framing is handled here; the per-type reader decides the payload layout and
    /// must consume it completely.
    /// </summary>
    public static T Read<T>(
        ReadOnlyMemory<byte> data,
        Func<CborReader, byte[], T> read)
    {
        try
        {
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);
            return read(RecordEncoding.NewReader(payload), signature);
        }
        catch (Exception e) when (e is CborContentException or OverflowException
            or InvalidOperationException or ArgumentException)
        {
            // Wrapping these exception types gives callers a single FormatException to catch for
            // any malformed record; the original is kept as the inner exception.
            throw new FormatException("Malformed release record.", e);
        }
    }
}
