using System.Formats.Cbor;
using Jaw.Core.Records;

namespace Jaw.Core.Updates;

/// <summary>
/// A certificate, a manifest signed under it, and optionally a fresh latest
/// statement — the unit a channel actually delivers.
/// </summary>
/// <remarks>
/// Everything a client needs to apply an update travels as one value: who is
/// allowed to sign this, what the release contains, and whether it is still
/// current. There is nothing to apply until
/// <see cref="ReleaseVerifier.Check"/> has accepted the whole thing.
/// </remarks>
public sealed record ReleaseBundle(
    ReleaseKeyCertificate Certificate,
    ReleaseManifest Manifest,
    ReleaseLatest? Latest)
{
    /// <summary>
    /// The largest acceptable encoding. It has to cover a full certificate
    /// <em>and</em> a full manifest at once.
    /// </summary>
    public const int MaxEncodedLength = 80 * 1024;

    /// <summary>Encodes the bundle as <c>[certificate, manifest, latest or null]</c>.</summary>
    public byte[] Encode()
    {
        // Each part is nested as a byte string holding its own envelope, so each can be verified
        // against its exact bytes on decode.
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(3);
        w.WriteByteString(Certificate.Encode());
        w.WriteByteString(Manifest.Encode());

        // A missing latest statement is written as CBOR null instead of being left out, so the
        // array always has three items.
        if (Latest is null)
        {
            w.WriteNull();
        }
        else
        {
            w.WriteByteString(Latest.Encode());
        }

        w.WriteEndArray();
        return w.Encode();
    }

    /// <summary>
    /// Decodes without verifying anything — it only stops being malformed.
    /// Use <see cref="ReleaseVerifier.Check"/> for any decision.
    /// </summary>
    public static ReleaseBundle Decode(ReadOnlyMemory<byte> data)
    {
        // Refused before parsing; the inner manifest decode applies its own smaller limit as well.
        if (data.Length > MaxEncodedLength)
        {
            throw new FormatException("Release bundle too large.");
        }

        try
        {
            var r = RecordEncoding.NewReader(data);

            r.ReadStartArray();
            var certificate = ReleaseKeyCertificate.Decode(r.ReadByteString());
            var manifest = ReleaseManifest.Decode(r.ReadByteString());

            ReleaseLatest? latest = null;
            // Null is checked first, because any other item is read as a byte string and a wrong
            // type throws and becomes a FormatException below.
            if (r.PeekState() == CborReaderState.Null)
            {
                r.ReadNull();
            }
            else
            {
                latest = ReleaseLatest.Decode(r.ReadByteString());
            }

            // Trailing items after the third are rejected here, so a bundle cannot carry extra
            // unread data.
            r.ReadEndArray();
            return new ReleaseBundle(certificate, manifest, latest);
        }
        catch (Exception e) when (e is CborContentException or OverflowException
            or InvalidOperationException or ArgumentException)
        {
            // Only decoding-type failures are wrapped; other exceptions propagate unchanged.
            throw new FormatException("Malformed release bundle.", e);
        }
    }
}
