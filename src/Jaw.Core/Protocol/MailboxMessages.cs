/*
 * Serializes and parses the four mailbox messages as CBOR arrays. Each Encode method builds its
 * array through Write, and each Decode method parses through Read, which turns CBOR, overflow,
 * state and argument errors into FormatException. Decoders check the element count or the item
 * size before returning, so oversized input is rejected as malformed.
 */
using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Protocol;

public static class MailboxMessages
{
    /// <summary>
    /// Upper bound on entries that DecodeItems and DecodeAck accept in one message.
    /// </summary>
    public const int MaxItemsPerFetch = 100;
    public const int MaxItemLength = 48 * 1024;

    public sealed record Deliver(UserId Recipient, PublicKey RecipientDevice, byte[] Item);
    public sealed record Item(ulong Id, byte[] Data);
    public sealed record Items(IReadOnlyList<Item> Entries);
    public sealed record Ack(IReadOnlyList<ulong> Ids);

    public static byte[] Encode(Deliver m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            // Field order is recipient user key, device key, item; DecodeDeliver reads them in the
            // same order.
            w.WriteStartArray(3);
            w.WriteByteString(m.Recipient.Key.Bytes);
            w.WriteByteString(m.RecipientDevice.Bytes);
            w.WriteByteString(m.Item);
            w.WriteEndArray();
        });
    }

    public static Deliver DecodeDeliver(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var d = new Deliver(
            new UserId(new PublicKey(r.ReadByteString())),
            new PublicKey(r.ReadByteString()),
            r.ReadByteString());
        r.ReadEndArray();
        // The size check runs only after the whole array is parsed. A 70,000-byte item is read
        // fully and then rejected.
        if (d.Item.Length > 65536)
            throw new FormatException("Mailbox item too large.");
        return d;
    });

    public static byte[] Encode(Items m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            w.WriteStartArray(m.Entries.Count);
            foreach (var e in m.Entries)
            {
                // Each entry is a two-element array of id and data, which DecodeItems reads back
                // in the same order.
                w.WriteStartArray(2);
                w.WriteUInt64(e.Id);
                w.WriteByteString(e.Data);
                w.WriteEndArray();
            }
            w.WriteEndArray();
        });
    }

    public static Items DecodeItems(byte[] body) => Read(body, r =>
    {
        var n = RecordEncoding.ReadArrayLength(r);
        // The count is checked before the array is allocated, so an inflated length in the header
        // cannot force a large allocation.
        if (n > MaxItemsPerFetch) throw new FormatException("Too many mailbox items.");
        var entries = new Item[n];
        for (var i = 0; i < n; i++)
        {
            r.ReadStartArray();
            entries[i] = new Item(r.ReadUInt64(), r.ReadByteString());
            r.ReadEndArray();
        }
        r.ReadEndArray();
        return new Items(entries);
    });

    public static byte[] Encode(Ack m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            w.WriteStartArray(m.Ids.Count);
            // Ids are written as a flat array of unsigned integers with no per-id wrapper.
            foreach (var id in m.Ids) w.WriteUInt64(id);
            w.WriteEndArray();
        });
    }

    public static Ack DecodeAck(byte[] body) => Read(body, r =>
    {
        var n = RecordEncoding.ReadArrayLength(r);
        if (n > MaxItemsPerFetch) throw new FormatException("Too many ids.");
        var ids = new ulong[n];
        for (var i = 0; i < n; i++) ids[i] = r.ReadUInt64();
        r.ReadEndArray();
        return new Ack(ids);
    });

    private static byte[] Write(Action<CborWriter> write)
    {
        var w = RecordEncoding.NewWriter();
        write(w);
        return w.Encode();
    }

    private static T Read<T>(byte[] body, Func<CborReader, T> read)
    {
        try
        {
            return read(RecordEncoding.NewReader(body));
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException
                                   or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed mailbox message.", ex);
        }
    }
}
