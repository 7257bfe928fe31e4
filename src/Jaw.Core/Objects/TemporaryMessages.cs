/*
 * Encodes and decodes the CBOR bodies exchanged about a room's temporary entries, and splits entry
 * lists into batches. Each Encode writes a fixed-length array through RecordEncoding's writer.
 * Each Decode passes a reader closure to Read, which requires canonical CBOR, rejects trailing
 * bytes and turns reader failures into FormatException. Lists of byte strings go through Write and
 * ReadList. ReadList enforces the same count limit that Batches uses, plus a per-item size cap
 * chosen by the caller.
 */
using System.Formats.Cbor;
using Jaw.Core.Records;

namespace Jaw.Core.Objects;

/// <summary>
/// Wire bodies for a room's temporary entries: the room budget, budget changes,
/// fetches, pages of entries and forwarded batches.
/// </summary>
public static class TemporaryMessages
{
    /// <summary>
    /// Batches never puts more than MaxBatchCount items in a batch, and ReadList rejects longer
    /// lists, so any batch it produces decodes. MaxBatchBytes is applied only when splitting, not
    /// when decoding.
    /// </summary>
    public const int MaxBatchBytes = 512 * 1024;
    public const int MaxBatchCount = 512;

    /// <summary>
    /// These per-item caps are checked only on decode: page and forward entries may be up to 48 KiB
    /// each, and pickups up to 256 bytes.
    /// </summary>
    const int MaxEntryBytes = 48 * 1024;
    const int MaxPickupBytes = 256;

    public sealed record Fetch(SealedObjectId Room, ulong After);

    public sealed record Page(IReadOnlyList<byte[]> Entries, ulong Next);

    public sealed record Forward(SealedObjectId Room, IReadOnlyList<byte[]> Entries, IReadOnlyList<byte[]> Pickups);

    public sealed record Budget(SealedObjectId Room, long Bytes, long Used, bool OwnerSet);

    /// <summary>A budget change; a null size clears the owner's setting.</summary>
    public sealed record SetBudget(SealedObjectId Room, long? Bytes);

    public static byte[] Encode(Budget budget)
    {
        ArgumentNullException.ThrowIfNull(budget);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(4);
        writer.WriteByteString(budget.Room.Bytes);
        writer.WriteInt64(budget.Bytes);
        writer.WriteInt64(budget.Used);
        writer.WriteBoolean(budget.OwnerSet);
        writer.WriteEndArray();
        return writer.Encode();
    }

    public static Budget DecodeBudget(byte[] body) => Read(body, r =>
    {
        if (RecordEncoding.ReadArrayLength(r) != 4) throw new FormatException("Bad budget.");
        // C# evaluates constructor arguments left to right, so the reads follow the field order
        // Encode writes: room, Bytes, Used, OwnerSet.
        var budget = new Budget(new SealedObjectId(r.ReadByteString()), r.ReadInt64(), r.ReadInt64(), r.ReadBoolean());
        r.ReadEndArray();
        return budget;
    });

    public static byte[] Encode(SetBudget set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(2);
        writer.WriteByteString(set.Room.Bytes);
        // A null size goes on the wire as -1. DecodeSetBudget maps any negative value back to
        // null, so an explicit Bytes of -5 also arrives as a cleared setting.
        writer.WriteInt64(set.Bytes ?? -1);
        writer.WriteEndArray();
        return writer.Encode();
    }

    public static SetBudget DecodeSetBudget(byte[] body) => Read(body, r =>
    {
        if (RecordEncoding.ReadArrayLength(r) != 2) throw new FormatException("Bad budget change.");
        var room = new SealedObjectId(r.ReadByteString());
        var bytes = r.ReadInt64();
        r.ReadEndArray();
        return new SetBudget(room, bytes >= 0 ? bytes : null);
    });

    public static byte[] Encode(Fetch fetch)
    {
        ArgumentNullException.ThrowIfNull(fetch);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(2);
        writer.WriteByteString(fetch.Room.Bytes);
        writer.WriteUInt64(fetch.After);
        writer.WriteEndArray();
        return writer.Encode();
    }

    public static Fetch DecodeFetch(byte[] body) => Read(body, r =>
    {
        if (RecordEncoding.ReadArrayLength(r) != 2) throw new FormatException("Bad fetch.");
        var fetch = new Fetch(new SealedObjectId(r.ReadByteString()), r.ReadUInt64());
        r.ReadEndArray();
        return fetch;
    });

    public static byte[] Encode(Page page)
    {
        ArgumentNullException.ThrowIfNull(page);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(2);
        Write(writer, page.Entries);
        writer.WriteUInt64(page.Next);
        writer.WriteEndArray();
        return writer.Encode();
    }

    public static Page DecodePage(byte[] body) => Read(body, r =>
    {
        if (RecordEncoding.ReadArrayLength(r) != 2) throw new FormatException("Bad page.");
        // Entries are read before Next, which matches the order Encode(Page) writes them.
        var page = new Page(ReadList(r, MaxEntryBytes), r.ReadUInt64());
        r.ReadEndArray();
        return page;
    });

    public static byte[] Encode(Forward forward)
    {
        ArgumentNullException.ThrowIfNull(forward);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(3);
        writer.WriteByteString(forward.Room.Bytes);
        Write(writer, forward.Entries);
        Write(writer, forward.Pickups);
        writer.WriteEndArray();
        return writer.Encode();
    }

    public static Forward DecodeForward(byte[] body) => Read(body, r =>
    {
        if (RecordEncoding.ReadArrayLength(r) != 3) throw new FormatException("Bad forward.");
        var forward = new Forward(new SealedObjectId(r.ReadByteString()),
            ReadList(r, MaxEntryBytes), ReadList(r, MaxPickupBytes));
        r.ReadEndArray();
        return forward;
    });

    /// <summary>Split items into batches within the byte and count limits; an oversized item goes alone.</summary>
    public static IEnumerable<List<byte[]>> Batches(IEnumerable<byte[]> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var batch = new List<byte[]>();
        var size = 0;
        foreach (var item in items)
        {
            // A new batch starts only once the current one holds something. For example, items of
            // 300 KiB and then 300 KiB would total 600 KiB, over the 512 KiB limit, so the first
            // is yielded alone. An item larger than 512 KiB arriving at an empty batch is still
            // added and ends up by itself. The 513th item always opens a new batch.
            if (batch.Count > 0 && (size + item.Length > MaxBatchBytes || batch.Count >= MaxBatchCount))
            {
                yield return batch;
                batch = new List<byte[]>();
                size = 0;
            }
            batch.Add(item);
            size += item.Length;
        }
        // If the input is empty, the method yields no batches at all, not even an empty one.
        if (batch.Count > 0) yield return batch;
    }

    static void Write(CborWriter writer, IReadOnlyList<byte[]> items)
    {
        writer.WriteStartArray(items.Count);
        foreach (var item in items) writer.WriteByteString(item);
        writer.WriteEndArray();
    }

    static List<byte[]> ReadList(CborReader reader, int maxEach)
    {
        var count = RecordEncoding.ReadArrayLength(reader);
        // The count is checked before the list is allocated, so a hostile length prefix cannot
        // force a huge capacity.
        if (count > MaxBatchCount) throw new FormatException("Too many items.");
        var list = new List<byte[]>(count);
        for (var i = 0; i < count; i++)
        {
            var item = reader.ReadByteString();
            if (item.Length > maxEach) throw new FormatException("Item too large.");
            list.Add(item);
        }
        reader.ReadEndArray();
        return list;
    }

    static T Read<T>(byte[] body, Func<CborReader, T> read)
    {
        ArgumentNullException.ThrowIfNull(body);
        try
        {
            // Canonical mode rejects non-minimal or indefinite-length encodings, so each message
            // has exactly one accepted byte form. A second root value is also refused.
            var reader = new CborReader(body, CborConformanceMode.Canonical, allowMultipleRootLevelValues: false);
            var result = read(reader);
            // The closures read exactly the fields they expect, so any extra bytes after the array
            // mean the body is malformed.
            if (reader.BytesRemaining != 0) throw new FormatException("Trailing bytes.");
            return result;
        }
        catch (Exception e) when (e is CborContentException or InvalidOperationException
            or ArgumentException or OverflowException)
        {
            // Reader and argument errors are rewrapped with the original kept as the inner
            // exception, so callers only need to handle FormatException. FormatExceptions thrown
            // inside the closures are not in the filter and pass through unchanged.
            throw new FormatException("Malformed temporary-entry message.", e);
        }
    }
}
