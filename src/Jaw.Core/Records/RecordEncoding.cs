using System.Formats.Cbor;
using Jaw.Core.Identity;

namespace Jaw.Core.Records;

/// <summary>
/// CBOR helpers shared by the record types. Deterministic array layouts (fixed order,
/// no indefinite lengths) so re-encoding is byte-stable — required for signatures.
/// </summary>
internal static class RecordEncoding
{
    /// <summary>Canonical (deterministic) CBOR on both the writing and the reading
    /// side.</summary>
    public static CborWriter NewWriter() => new(CborConformanceMode.Canonical, convertIndefiniteLengthEncodings: false);

    public static CborReader NewReader(ReadOnlyMemory<byte> data)
        => new(data, CborConformanceMode.Canonical);

    /// <summary>
    /// Prefixing the domain string separates node and user signatures, so bytes signed as one kind
    /// never verify as the other.
    /// </summary>
    public static byte[] SigningInput(string domain, byte[] payload)
    {
        var writer = NewWriter();
        writer.WriteStartArray(2);
        writer.WriteTextString(domain);
        writer.WriteByteString(payload);
        writer.WriteEndArray();
        return writer.Encode();
    }

    public static byte[] Envelope(byte[] payload, byte[] signature)
    {
        var writer = NewWriter();
        writer.WriteStartArray(2);
        writer.WriteByteString(payload);
        writer.WriteByteString(signature);
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// The payload is returned as raw bytes; its canonical form is checked later by the reader that
    /// parses it.
    /// </summary>
    public static (byte[] Payload, byte[] Signature) OpenEnvelope(ReadOnlyMemory<byte> data)
    {
        var reader = NewReader(data);
        reader.ReadStartArray();
        var payload = reader.ReadByteString();
        var signature = reader.ReadByteString();
        reader.ReadEndArray();
        return (payload, signature);
    }

    /// <summary>Reads an array length, rejecting indefinite-length arrays.</summary>
    public static int ReadArrayLength(CborReader reader)
    {
        // A null length means an indefinite-length array, which would break byte-stable
        // re-encoding of signed data.
        var length = reader.ReadStartArray();
        if (length is null)
        {
            throw new FormatException("Indefinite-length arrays are not allowed.");
        }
        return length.Value;
    }
}
