/*
 * Packs a live item as a two-element CBOR array holding the room id's bytes and the opaque item
 * bytes. Decode rejects oversized bodies before parsing, then checks the array length and the item
 * size, and turns CBOR, overflow, invalid-operation and argument errors into FormatException.
 */
using System.Formats.Cbor;
using Jaw.Core.Objects;
using Jaw.Core.Records;

namespace Jaw.Core.Protocol;

/// <summary>Live messages carry small sealed items such as a voice frame.</summary>
public static class LiveMessages
{
    public const int MaxItemBytes = 4096;

    public sealed record Live(SealedObjectId Room, byte[] Item);

    public static byte[] Encode(Live live)
    {
        ArgumentNullException.ThrowIfNull(live);
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(2);
        w.WriteByteString(live.Room.Bytes);
        w.WriteByteString(live.Item);
        w.WriteEndArray();
        return w.Encode();
    }

    public static Live Decode(ReadOnlyMemory<byte> body)
    {
        // The 128 bytes above the item limit leave room for the array header, room id and length
        // prefixes.
        if (body.Length > MaxItemBytes + 128)
        {
            throw new FormatException("Live item too large.");
        }
        try
        {
            var r = RecordEncoding.NewReader(body);
            if (RecordEncoding.ReadArrayLength(r) != 2)
            {
                throw new FormatException("Malformed live item.");
            }
            var room = new SealedObjectId(r.ReadByteString());
            var item = r.ReadByteString();
            r.ReadEndArray();
            // Empty items fail here too; a 4097-byte item fails here even if its body passed the
            // earlier check.
            if (item.Length is <= 0 or > MaxItemBytes)
            {
                throw new FormatException("Bad live item size.");
            }
            return new Live(room, item);
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed live item.", ex);
        }
    }
}
