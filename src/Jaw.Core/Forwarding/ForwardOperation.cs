using Jaw.Core.Crypto;
using Jaw.Core.Objects;
using Jaw.Core.Records;
using System.Formats.Cbor;

namespace Jaw.Core.Forwarding;

/// <summary>
/// One operation carried as the innermost layer of a forwarded request. The exit node
/// executes it without learning which sender it answers.
/// </summary>
/// <param name="Kind">What to do.</param>
/// <param name="Room">The Room it applies to.</param>
/// <param name="Payload">Kind‑specific content. Not an identity claim.</param>
/// <param name="ReplyKey">Ephemeral public key the answer is sealed to.</param>
public sealed record ForwardOperation(ForwardKind Kind, SealedObjectId Room, byte[] Payload,
                                      byte[] ReplyKey)
{
    /// <summary>
    /// Field order is the wire format: kind, room, payload, reply key, as a four-element array that
    /// Decode reads back in the same order.
    /// </summary>
    public byte[] Encode()
    {
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(4);
        writer.WriteUInt32((uint)Kind);
        writer.WriteByteString(Room.Bytes);
        writer.WriteByteString(Payload);
        writer.WriteByteString(ReplyKey);
        writer.WriteEndArray();
        return writer.Encode();
    }

    public static ForwardOperation Decode(byte[] data)
    {
        try
        {
            var reader = RecordEncoding.NewReader(data);
            // The array must hold exactly four items; any other length is refused before a field
            // is read.
            if (RecordEncoding.ReadArrayLength(reader) != 4)
                throw new FormatException("Bad operation.");
            var kind = (ForwardKind)reader.ReadUInt32();
            var room = new SealedObjectId(reader.ReadByteString());
            var payload = reader.ReadByteString();
            var key = reader.ReadByteString();
            reader.ReadEndArray();
            // Kinds outside the enum and reply keys that are not 1216 bytes are refused here, so
            // the exit node never seals an answer to a key of the wrong size.
            if (!Enum.IsDefined(kind) || key.Length != XWing.PublicKeyLength)
                throw new FormatException("Bad operation.");
            return new ForwardOperation(kind, room, payload, key);
        }
        catch (Exception exception) when (exception is CborContentException
                                                      or InvalidOperationException
                                                      or OverflowException
                                                      or ArgumentException)
        {
            // Every CBOR, overflow and argument failure becomes a FormatException, so callers
            // catch a single exception type for bad input.
            throw new FormatException("Bad operation.", exception);
        }
    }
}
