/*
 * Defines the records that describe a CRDT text edit and reads and writes them as CBOR. A TextRef
 * names one character position by replica and counter. An edit holds a session, inserts that each
 * hang off a parent TextRef, and deletes that cover counter runs within a replica. Write collects
 * the distinct replicas into a shared table and encodes each insert and delete with an index into
 * that table, and Read maps the indexes back. Read only enforces array shapes, count limits and
 * table bounds, so callers must check IsValid on the decoded result.
 */
using System;
using System.Collections.Generic;
using System.Formats.Cbor;
using System.Linq;
using Jaw.Core.Records;

namespace Jaw.Core.Worktrees;

public sealed record TextRef(byte[] Replica, long Counter)
{
    public const int ReplicaLength = 32;
    public static TextRef Start { get; } = new([], 0);
    public bool IsStart => Replica.Length == 0;
    /// <summary>
    /// Start is valid only with counter 0. Any other ref needs a 32-byte replica and a counter in
    /// [0, MaxCounter).
    /// </summary>
    public bool IsValid => IsStart ? Counter == 0 :
        Replica.Length == ReplicaLength && Counter >= 0 && Counter < TextEdit.MaxCounter;

    public void Write(CborWriter w)
    {
        ArgumentNullException.ThrowIfNull(w);
        w.WriteStartArray(2);
        w.WriteByteString(Replica);
        w.WriteInt64(Counter);
        w.WriteEndArray();
    }

    public static TextRef Read(CborReader r)
    {
        ArgumentNullException.ThrowIfNull(r);
        // Read checks only the two-element shape and does not validate the ref.
        if (RecordEncoding.ReadArrayLength(r) is not 2) throw new FormatException("Malformed text reference.");
        var replica = r.ReadByteString();
        var counter = r.ReadInt64();
        r.ReadEndArray();
        return new(replica, counter);
    }
}

public sealed record TextInsert(TextRef Parent, TextSide Side, long FirstCounter, string Text);

public sealed record TextDelete(byte[] Replica, long FirstCounter, int Length);

// A CRDT text edit. Its replica hashes the device and session.
public sealed record TextEdit(byte[] Session, IReadOnlyList<TextInsert> Inserts, IReadOnlyList<TextDelete> Deletes)
{
    public const int SessionLength = 16, MaxInserts = 256, MaxDeletes = 256, MaxReplicas = 64;
    public const int MaxRunLength = 65_536, MaxInsertedChars = 8_000;
    /// <summary>
    /// The value is 2^40.
    /// </summary>
    public const long MaxCounter = 1099511627776;
    const string ReplicaDomain = "jaw/text-replica/v1";

    /// <summary>
    /// The result is SHA-256 over the ASCII domain string, the device key and the session,
    /// concatenated in that order. This gives 32 bytes, which matches TextRef.ReplicaLength.
    /// </summary>
    public static byte[] ReplicaOf(ReadOnlySpan<byte> deviceKey, ReadOnlySpan<byte> session)
    {
        var domain = System.Text.Encoding.ASCII.GetBytes(ReplicaDomain);
        var bytes = new byte[domain.Length + deviceKey.Length + session.Length];
        domain.CopyTo(bytes, 0);
        deviceKey.CopyTo(bytes.AsSpan(domain.Length));
        session.CopyTo(bytes.AsSpan(domain.Length + deviceKey.Length));
        return System.Security.Cryptography.SHA256.HashData(bytes);
    }

    public static byte[] NewSession() => System.Security.Cryptography.RandomNumberGenerator.GetBytes(SessionLength);

    public bool IsEmpty => Inserts.Count == 0 && Deletes.Count == 0;
    /// <summary>
    /// A run must end at or below MaxCounter. For example, FirstCounter 2^40 - 3 with Text "abc"
    /// ends exactly at 2^40 and passes, while "abcd" fails. An insert anchored at Start must use
    /// TextSide.Right.
    /// </summary>
    public bool IsValid =>
        Session.Length == SessionLength &&
        Inserts.Count <= MaxInserts && Deletes.Count <= MaxDeletes &&
        // Bound an edit’s inserted payload.
        Inserts.Sum(i => (long)i.Text.Length) <= MaxInsertedChars &&
        Inserts.All(i => i.Text.Length > 0 &&
            i.FirstCounter is >= 0 and <= MaxCounter &&
            i.FirstCounter + i.Text.Length <= MaxCounter &&
            Enum.IsDefined(i.Side) && ValidRef(i.Parent) && (!i.Parent.IsStart || i.Side == TextSide.Right)) &&
        Deletes.All(d => d.Replica.Length == TextRef.ReplicaLength && d.FirstCounter is >= 0 and <= MaxCounter &&
            d.Length is > 0 and <= MaxRunLength && d.FirstCounter + d.Length <= MaxCounter) &&
        Replicas().Count <= MaxReplicas;

    static bool ValidRef(TextRef r) => r.IsStart ? r.Counter == 0 :
        r.Replica.Length == TextRef.ReplicaLength && r.Counter >= 0 && r.Counter < MaxCounter;

    /// <summary>
    /// Replicas are compared by content and kept in first-seen order: insert parents first, then
    /// delete replicas. Write depends on this order, because each position in the list becomes the
    /// index written for that replica.
    /// </summary>
    List<byte[]> Replicas()
    {
        var list = new List<byte[]>();
        foreach (var r in Inserts.Select(i => i.Parent).Where(p => !p.IsStart).Select(p => p.Replica)
            .Concat(Deletes.Select(d => d.Replica)))
            if (!list.Any(x => x.AsSpan().SequenceEqual(r))) list.Add(r);
        return list;
    }

    public void Write(CborWriter w)
    {
        ArgumentNullException.ThrowIfNull(w);
        var replicas = Replicas();
        int IndexOf(byte[] r) => replicas.FindIndex(x => x.AsSpan().SequenceEqual(r));
        w.WriteStartArray(4);
        w.WriteByteString(Session);
        w.WriteStartArray(replicas.Count);
        foreach (var r in replicas) w.WriteByteString(r);
        w.WriteEndArray();
        w.WriteStartArray(Inserts.Count);
        foreach (var e in Inserts)
        {
            w.WriteStartArray(5);
            // -1 marks the Start anchor. Start has no table entry, and Read turns -1 back into an
            // empty replica.
            w.WriteInt32(e.Parent.IsStart ? -1 : IndexOf(e.Parent.Replica));
            w.WriteInt64(e.Parent.Counter);
            w.WriteUInt32((uint)e.Side);
            w.WriteInt64(e.FirstCounter);
            w.WriteTextString(e.Text);
            w.WriteEndArray();
        }
        w.WriteEndArray();
        w.WriteStartArray(Deletes.Count);
        foreach (var d in Deletes)
        {
            w.WriteStartArray(3);
            w.WriteInt32(IndexOf(d.Replica));
            w.WriteInt64(d.FirstCounter);
            w.WriteInt32(d.Length);
            w.WriteEndArray();
        }
        w.WriteEndArray();
        w.WriteEndArray();
    }

    public static TextEdit Read(CborReader r)
    {
        ArgumentNullException.ThrowIfNull(r);
        // The layout is [session, replica table, inserts, deletes].
        if (RecordEncoding.ReadArrayLength(r) is not 4) throw new FormatException("Malformed text edit.");
        var session = r.ReadByteString();
        var count = RecordEncoding.ReadArrayLength(r);
        if (count > MaxReplicas) throw new FormatException("Too many replicas.");
        var replicas = new byte[count][];
        for (var i = 0; i < count; i++) replicas[i] = r.ReadByteString();
        // Any index outside the table throws. An insert's anchor of -1 is handled before this
        // call.
        byte[] Replica(int index)
        {
            if (index < 0 || index >= replicas.Length) throw new FormatException("Unknown replica.");
            return replicas[index];
        }
        r.ReadEndArray();
        var inserts = RecordEncoding.ReadArrayLength(r);
        if (inserts > MaxInserts) throw new FormatException("Too many inserts.");
        var ins = new TextInsert[inserts];
        for (var i = 0; i < inserts; i++)
        {
            if (RecordEncoding.ReadArrayLength(r) is not 5) throw new FormatException("Malformed insert.");
            var anchor = r.ReadInt32();
            var counter = r.ReadInt64();
            // The cast accepts any number; IsValid rejects sides that are not defined.
            var side = (TextSide)r.ReadUInt32();
            var firstCounter = r.ReadInt64();
            var text = r.ReadTextString();
            r.ReadEndArray();
            // A -1 anchor keeps the counter that was read, so only IsValid enforces that Start's
            // counter is zero.
            ins[i] = new(anchor == -1 ? new([], counter) : new(Replica(anchor), counter),
                side, firstCounter, text);
        }
        r.ReadEndArray();
        var deletes = RecordEncoding.ReadArrayLength(r);
        if (deletes > MaxDeletes) throw new FormatException("Too many deletes.");
        var ds = new TextDelete[deletes];
        for (var i = 0; i < deletes; i++)
        {
            if (RecordEncoding.ReadArrayLength(r) is not 3) throw new FormatException("Malformed delete.");
            // C# evaluates arguments left to right, so the reads happen in the same order Write
            // emits the fields: replica index, first counter, length.
            ds[i] = new(Replica(r.ReadInt32()), r.ReadInt64(), r.ReadInt32());
            r.ReadEndArray();
        }
        r.ReadEndArray();
        r.ReadEndArray();
        return new(session, ins, ds);
    }
}
