/*
 * Encodes and decodes the offer that a pending device publishes so another device can link it, as
 * a four-item canonical CBOR array whose first item is the domain string. Decode limits the input
 * size, checks the domain, and refuses trailing bytes and over-long labels, reporting each parse
 * failure as FormatException. Hash gives the short digest that a LinkCode carries.
 */
using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;

namespace Jaw.Core.Identity;

// A pending device's link offer: its device signature key, its encryption key and a short label,
// encoded as canonical CBOR under a fixed domain string.
public sealed record LinkOffer(PublicKey DeviceKey, byte[] EncryptionKey, string Label)
{
    public const string Domain = "jaw/device-link-offer/v1";
    public const int MaxLabelLength = 64;
    public const int MaxEncodedLength = 4096;

    public byte[] Encode()
    {
        var writer = new CborWriter(CborConformanceMode.Canonical);
        writer.WriteStartArray(4);
        writer.WriteTextString(Domain);
        writer.WriteByteString(DeviceKey.Bytes);
        writer.WriteByteString(EncryptionKey);
        // A label longer than MaxLabelLength UTF-16 units is cut to 64 units, or to 63 when unit
        // 64 is a high surrogate, so a surrogate pair is never split; for example, a 70-unit label
        // whose 64th unit starts a pair keeps 63.
        writer.WriteTextString(Label.Length <= MaxLabelLength ? Label : Label[..(char.IsHighSurrogate(Label[MaxLabelLength - 1]) ? MaxLabelLength - 1 : MaxLabelLength)]);
        writer.WriteEndArray();
        return writer.Encode();
    }

    public static LinkOffer Decode(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length > MaxEncodedLength)
        {
            throw new FormatException("Link offer too large.");
        }

        try
        {
            // Canonical mode makes the reader reject any encoding that is not canonical.
            var reader = new CborReader(data, CborConformanceMode.Canonical, allowMultipleRootLevelValues: false);
            reader.ReadStartArray();
            if (reader.ReadTextString() != Domain)
            {
                throw new FormatException("Not a link offer.");
            }

            var deviceKey = new PublicKey(reader.ReadByteString());
            var encryptionKey = reader.ReadByteString();
            var label = reader.ReadTextString();
            reader.ReadEndArray();
            if (reader.BytesRemaining != 0)
            {
                throw new FormatException("Trailing data after link offer.");
            }
            var offer = new LinkOffer(deviceKey, encryptionKey, label);
            // An over-long label is refused here, not truncated as in Encode; this and the other
            // FormatExceptions thrown inside the try pass the filter below with their own
            // messages.
            if (offer.Label.Length > MaxLabelLength)
            {
                throw new FormatException("Label too long.");
            }
            return offer;
        }
        catch (Exception e) when (e is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed link offer.", e);
        }
    }

    // The first 16 bytes of the SHA-256 digest of an encoded offer.
    public static byte[] Hash(byte[] encodedOffer) => SHA256.HashData(encodedOffer).AsSpan(0, 16).ToArray();
}
