using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Rooms;

/// <summary>
/// A node's signed proof that it received a timed item. The receipt's
/// signer is the receiving node.
/// </summary>
public sealed record RoomItemReceipt(NodeId Node, byte[] Signature)
{
    /// <summary>
    /// Part of every signed input, so changing it makes all existing receipts fail to verify.
    /// </summary>
    public const string Domain = "jaw/room-item-receipt/v1";

    /// <summary>A node's receipt for <paramref name="item"/>.</summary>
    public static RoomItemReceipt Create(RoomItem item, SigningKeyPair node)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(node);
        return new RoomItemReceipt(new NodeId(node.PublicKey), node.Sign(SigningInput(item)));
    }

    /// <summary>Whether the item is timed and the signature is the receiving node's over <paramref name="item"/>'s room, id and send time.</summary>
    public bool Verify(RoomItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // A receipt for an untimed item never verifies, even when the signature itself matches.
        return item.IsTimed && SigningKeyPair.Verify(Node.Key, SigningInput(item), Signature);
    }

    /// <summary>
    /// The room, id and send time are signed in this fixed order, so reordering or adding a field
    /// breaks existing signatures.
    /// </summary>
    private static byte[] SigningInput(RoomItem item)
    {
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(3);
        w.WriteByteString(item.Room.Bytes);
        w.WriteByteString(item.Id);
        w.WriteInt64(item.SentAt);
        w.WriteEndArray();
        return RecordEncoding.SigningInput(Domain, w.Encode());
    }

    internal void WriteTo(CborWriter w)
    {
        w.WriteStartArray(2);
        w.WriteByteString(Node.Key.Bytes);
        w.WriteByteString(Signature);
        w.WriteEndArray();
    }

    internal static RoomItemReceipt ReadFrom(CborReader r)
    {
        // The wire form is exactly a two-element array: the node key, then the signature.
        if (r.ReadStartArray() != 2)
            throw new FormatException("A receipt has 2 fields.");
        var record = new RoomItemReceipt(new NodeId(new PublicKey(r.ReadByteString())), r.ReadByteString());
        r.ReadEndArray();
        // The length is checked only after the whole array is read, so any other length is
        // rejected.
        if (record.Signature.Length != 64) throw new FormatException("Bad receipt signature length.");
        return record;
    }
}
