using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Forwarding;

/// <summary>Node to forwarder messages.</summary>
public static class ForwarderMessages
{
    /// <summary>Enough keys to rotate, not enough to become an identity.</summary>
    public const int MaxKeySets = 2;

    /// <summary>≤ the MailBudget.High tier with room for the endpoint.</summary>
    public const int MaxDeliveryLength = 48 * 1024;

    /// <summary>Hand the sealed bytes to that node at the end.</summary>
    public sealed record SendTo(NodeId Node, byte[] Sealed);

    /// <summary>
    /// Everything after the forwarder's streams cap is its business.
    /// </summary>
    public static byte[] Encode(SendTo m)
    {
        // Null is rejected before any writing, so an empty message never produces a half-built
        // record.
        ArgumentNullException.ThrowIfNull(m);
        var w = RecordEncoding.NewWriter();
        // Two fields in fixed order, node key then sealed bytes; DecodeSendTo reads them back in
        // that order.
        w.WriteStartArray(2);
        w.WriteByteString(m.Node.Key.Bytes);
        w.WriteByteString(m.Sealed);
        w.WriteEndArray();
        return w.Encode();
    }

    /// <summary>A parseable send to.</summary>
    public static SendTo DecodeSendTo(byte[] body)
    {
        try
        {
            var r = RecordEncoding.NewReader(body);
            r.ReadStartArray();
            var node = new NodeId(new PublicKey(r.ReadByteString()));
            var sealed_ = r.ReadByteString();
            r.ReadEndArray();
            // The size cap is checked only after the whole array has parsed, so a malformed body
            // reports as bad format rather than too big.
            if (sealed_.Length > MaxDeliveryLength)
                throw new FormatException("Too big for a forwarder.");
            return new SendTo(node, sealed_);
        }
        catch (Exception ex) when (ex is CborContentException
            or InvalidOperationException or OverflowException or ArgumentException)
        {
            // Every CBOR, range or key-construction failure becomes one FormatException, so
            // callers catch a single type.
            throw new FormatException("Bad forwarder delivery.", ex);
        }
    }

    /// <summary>Name the node to keep.</summary>
    public sealed record KeysRequest(NodeId Node);

    /// <summary>
    /// Everything after the forwarder's streams cap is its business.
    /// </summary>
    public static byte[] Encode(KeysRequest m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var w = RecordEncoding.NewWriter();
        // A one-element array holding just the node key; DecodeKeysRequest expects exactly this
        // shape.
        w.WriteStartArray(1);
        w.WriteByteString(m.Node.Key.Bytes);
        w.WriteEndArray();
        return w.Encode();
    }

    /// <summary>A parseable keys request.</summary>
    public static KeysRequest DecodeKeysRequest(byte[] body)
    {
        try
        {
            var r = RecordEncoding.NewReader(body);
            r.ReadStartArray();
            var node = new NodeId(new PublicKey(r.ReadByteString()));
            r.ReadEndArray();
            return new KeysRequest(node);
        }
        catch (Exception ex) when (ex is CborContentException
            or InvalidOperationException or OverflowException or ArgumentException)
        {
            throw new FormatException("Bad forwarder key request.", ex);
        }
    }

    /// <summary>Ours, newest first.</summary>
    public sealed record Keys(NodeId Node, IReadOnlyList<ForwarderKeys> Sets);

    /// <summary>
    /// Everything after the forwarder's streams cap is its business.
    /// </summary>
    public static byte[] Encode(Keys m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(2);
        w.WriteByteString(m.Node.Key.Bytes);
        // Only the first MaxKeySets entries are sent, so a list of three or more is silently cut
        // to two, keeping the newest if the list is newest first.
        var sets = m.Sets.Take(MaxKeySets).ToList();
        w.WriteStartArray(sets.Count);
        foreach (var s in sets) s.Write(w);
        w.WriteEndArray();
        w.WriteEndArray();
        return w.Encode();
    }

    /// <summary>A parseable keys reply.</summary>
    public static Keys DecodeKeys(byte[] body)
    {
        try
        {
            var r = RecordEncoding.NewReader(body);
            r.ReadStartArray();
            var node = new NodeId(new PublicKey(r.ReadByteString()));
            // The count is checked against MaxKeySets before allocating, so a declared length of,
            // say, a million cannot size the array.
            var n = RecordEncoding.ReadArrayLength(r);
            if (n > MaxKeySets) throw new FormatException("Too many forwarder key sets.");
            var sets = new ForwarderKeys[n];
            for (var i = 0; i < n; i++) sets[i] = ForwarderKeys.Read(r);
            r.ReadEndArray();
            // Two end reads close the inner key-set array and then the outer pair.
            r.ReadEndArray();
            return new Keys(node, sets);
        }
        catch (Exception ex) when (ex is CborContentException
            or InvalidOperationException or OverflowException or ArgumentException)
        {
            throw new FormatException("Bad forwarder keys.", ex);
        }
    }
}
