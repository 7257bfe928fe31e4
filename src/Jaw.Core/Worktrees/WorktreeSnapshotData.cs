/*
 * Turns a worktree snapshot into one canonical CBOR byte array and back, and hashes that encoding.
 * Encode sorts the items and writes each as a fixed fourteen-field array, with WriteText handling
 * every text inside it. Decode reads the same fields in the same order and mirrors each write with
 * a read; ReadText handles each text. One running character count is passed by reference through
 * every ReadText call, so the text limit applies to the whole snapshot. Decode turns malformed
 * input into FormatException, and Hash depends on Encode leaving out version hosts when canonical.
 */
using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Worktrees;

/// The worktree snapshot (§5.1-6): every item in one record. An item at the top level has
/// an empty parent.
public sealed record WorktreeSnapshotData(IReadOnlyList<WorktreeSnapshotItem> Items)
{
    /// The snapshot format this encoder writes (§5.1-6).
    public const int Format = 2;

    /// The largest snapshot body (§5.1-6): 64 MiB.
    public const int MaxEncodedBytes = 64 * 1024 * 1024;

    /// The SHA-256 content hash (§5.1-6), computed over the canonical form.
    public byte[] Hash() => SHA256.HashData(Encode(canonical: true));

    /// Serializes the snapshot (§5.1-6): format, then the items ordered by id, each with its
    /// id, type, parent (16 bytes, or none for the top level), name, deletion flag, deleting
    /// user (or none), lock state, creator, creation and last change times, originating
    /// snapshot, current version (content, author, time and event id, or null), text (list
    /// of text structures, or null), and its labels (name, target, author, time). Canonical
    /// form writes each version's content without its hosts.
    public byte[] Encode(bool canonical = false)
    {
        // Canonical mode makes the writer use the shortest form for every integer and length, so
        // equal snapshots give equal bytes and equal hashes.
        var w = new CborWriter(CborConformanceMode.Canonical);
        w.WriteStartArray(2);
        w.WriteInt32(Format);
        // Ordinal order on uppercase hex matches byte-by-byte order, because '0'–'9' sort before
        // 'A'–'F'; for example, an id starting 0A comes before one starting 1F. This keeps the
        // output independent of the list's own order.
        var items = Items.OrderBy(i => Convert.ToHexString(i.Id), StringComparer.Ordinal).ToList();
        w.WriteStartArray(items.Count);
        foreach (var item in items)
        {
            w.WriteStartArray(14);
            w.WriteByteString(item.Id);
            w.WriteUInt32((uint)item.Type);
            w.WriteByteString(item.Parent);
            w.WriteTextString(item.Name);
            w.WriteBoolean(item.Deleted);
            // A missing deleting user is written as an empty byte string, which Decode turns back
            // into null.
            w.WriteByteString(item.DeletedBy is { } deletedBy ? deletedBy.Key.Bytes : ReadOnlySpan<byte>.Empty);
            w.WriteBoolean(item.Locked);
            w.WriteByteString(item.CreatedBy.Key.Bytes);
            w.WriteInt64(item.CreatedAt);
            w.WriteInt64(item.ChangedAt);
            w.WriteByteString(item.CreatedIn);
            if (item.Current is { } current)
            {
                w.WriteStartArray(4);
                (canonical ? current.Content with { Hosts = [] } : current.Content).Write(w);
                w.WriteByteString(current.Author.Key.Bytes);
                w.WriteInt64(current.SentAt);
                w.WriteByteString(current.EventId);
                w.WriteEndArray();
            }
            else w.WriteNull();
            if (item.Text is { } t)
            {
                w.WriteStartArray(t.Count);
                foreach (var part in t) WriteText(w, part);
                w.WriteEndArray();
            }
            else w.WriteNull();
            // Labels are written in list order and are not sorted, so their order is part of the
            // hash.
            w.WriteStartArray(item.Labels.Count);
            foreach (var label in item.Labels)
            {
                w.WriteStartArray(4);
                w.WriteTextString(label.Name);
                w.WriteByteString(label.Target);
                w.WriteByteString(label.Author.Key.Bytes);
                w.WriteInt64(label.SentAt);
                w.WriteEndArray();
            }
            w.WriteEndArray();
            w.WriteEndArray();
        }
        w.WriteEndArray();
        w.WriteEndArray();
        return w.Encode();
    }

    /// Reads a snapshot in the `Encode` layout (§5.1-6); FormatException on anything else. An
    /// empty deleting user reads as none; a top-level item keeps its empty parent.
    public static WorktreeSnapshotData Decode(ReadOnlyMemory<byte> data)
    {
        // Oversized input is refused before any parsing starts.
        if (data.Length > MaxEncodedBytes) throw new FormatException("Snapshot too large.");
        try
        {
            // A canonical reader also rejects non-shortest encodings, so only bytes that Encode
            // could have produced get through.
            var r = new CborReader(data, CborConformanceMode.Canonical);
            if (RecordEncoding.ReadArrayLength(r) != 2 || r.ReadInt32() != Format) throw new FormatException("Not a snapshot.");
            var n = RecordEncoding.ReadArrayLength(r);
            // The starting capacity is capped at 4096, so a huge count in the header cannot
            // reserve memory up front; the list grows only as items are actually read.
            var items = new List<WorktreeSnapshotItem>(Math.Min(n, 4096));
            // One counter is shared across every text of every item. For example, two texts of 20
            // Mi characters reach 40 Mi on the second and fail the 32 Mi check in ReadText.
            long chars = 0;
            for (var i = 0; i < n; i++)
            {
                if (RecordEncoding.ReadArrayLength(r) != 14) throw new FormatException("Malformed item.");
                var id = r.ReadByteString();
                var type = (WorktreeItemType)r.ReadUInt32();
                var parent = r.ReadByteString();
                var name = r.ReadTextString();
                var deleted = r.ReadBoolean();
                var deletedBy = r.ReadByteString();
                var locked = r.ReadBoolean();
                var createdBy = new UserId(new Crypto.PublicKey(r.ReadByteString()));
                var createdAt = r.ReadInt64();
                var changedAt = r.ReadInt64();
                var createdIn = r.ReadByteString();
                WorktreeVersion? current = null;
                if (r.PeekState() == CborReaderState.Null) r.ReadNull();
                else
                {
                    if (RecordEncoding.ReadArrayLength(r) != 4) throw new FormatException("Malformed version.");
                    // C# evaluates arguments left to right, so the reads happen in the written
                    // order: content, author, time, event id.
                    current = new WorktreeVersion(FileAttachment.Read(r), new UserId(new Crypto.PublicKey(r.ReadByteString())),
                        r.ReadInt64(), r.ReadByteString());
                    r.ReadEndArray();
                }
                List<TextStructure>? text = null;
                if (r.PeekState() == CborReaderState.Null) r.ReadNull();
                else
                {
                    var nt = RecordEncoding.ReadArrayLength(r);
                    text = new List<TextStructure>(Math.Min(nt, 4096));
                    for (var t = 0; t < nt; t++) text.Add(ReadText(r, ref chars));
                    r.ReadEndArray();
                }
                var nl = RecordEncoding.ReadArrayLength(r);
                var labels = new List<WorktreeLabel>(Math.Min(nl, 4096));
                for (var l = 0; l < nl; l++)
                {
                    if (RecordEncoding.ReadArrayLength(r) != 4) throw new FormatException("Malformed label.");
                    labels.Add(new WorktreeLabel(r.ReadTextString(), r.ReadByteString(),
                        new UserId(new Crypto.PublicKey(r.ReadByteString())), r.ReadInt64()));
                    r.ReadEndArray();
                }
                r.ReadEndArray();
                r.ReadEndArray();
                // An empty deleting user becomes null, and a version or text written as CBOR null
                // stays null.
                items.Add(new WorktreeSnapshotItem(id, type, parent, name, deleted,
                    deletedBy.Length == 0 ? null! : new UserId(new Crypto.PublicKey(deletedBy)), locked, createdBy,
                    createdAt, changedAt, createdIn, current!, text!) { Labels = labels });
            }
            r.ReadEndArray();
            r.ReadEndArray();
            // Data after the outer array is an error, so the whole input must be exactly one
            // snapshot.
            if (r.BytesRemaining != 0) throw new FormatException("Bytes after the snapshot.");
            return new WorktreeSnapshotData(items);
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException
            or ArgumentException)
        {
            // CBOR, overflow, wrong-type-read and argument errors are wrapped here, so callers
            // only need to catch FormatException. FormatExceptions thrown inside the try fall
            // outside this filter and pass through unchanged.
            throw new FormatException("Malformed snapshot.", ex);
        }
    }

    /// One text (§2.3): its runs (author, parent replica and counter, side, first counter,
    /// text, order key), its deleted ranges (replica, first counter, length), and its aliases
    /// (replica, first, length, and the replica and counter of the id they collapse onto).
    static void WriteText(CborWriter w, TextStructure t)
    {
        // A text is three arrays in fixed order, runs then deleted ranges then aliases, and
        // ReadText depends on that order.
        w.WriteStartArray(3);
        w.WriteStartArray(t.Runs.Count);
        foreach (var r in t.Runs)
        {
            w.WriteStartArray(7);
            w.WriteByteString(r.Author);
            w.WriteByteString(r.Insert.Parent.Replica);
            w.WriteInt64(r.Insert.Parent.Counter);
            // The side is stored as its unsigned numeric value; ReadText casts it back without
            // checking it against the enum.
            w.WriteUInt32((uint)r.Insert.Side);
            w.WriteInt64(r.Insert.FirstCounter);
            w.WriteTextString(r.Insert.Text);
            // The order key comes last among the seven run fields, after the insert's fields.
            w.WriteInt64(r.OrderKey);
            w.WriteEndArray();
        }
        w.WriteEndArray();
        w.WriteStartArray(t.Deleted.Count);
        foreach (var d in t.Deleted)
        {
            w.WriteStartArray(3);
            w.WriteByteString(d.Replica);
            w.WriteInt64(d.FirstCounter);
            w.WriteInt32(d.Length);
            w.WriteEndArray();
        }
        w.WriteEndArray();
        w.WriteStartArray(t.Aliases.Count);
        foreach (var a in t.Aliases)
        {
            w.WriteStartArray(5);
            w.WriteByteString(a.Replica);
            w.WriteInt64(a.First);
            w.WriteInt32(a.Length);
            w.WriteByteString(a.Target.Replica);
            w.WriteInt64(a.Target.Counter);
            w.WriteEndArray();
        }
        w.WriteEndArray();
        w.WriteEndArray();
    }

    /// Reads one text in the `WriteText` layout (§2.3), adding its characters to the running
    /// total `chars`.
    static TextStructure ReadText(CborReader r, ref long chars)
    {
        if (RecordEncoding.ReadArrayLength(r) != 3) throw new FormatException("Malformed text.");
        // The run count is used only to size the loop; memory is bounded by the capped capacity
        // and the character check below.
        var nr = RecordEncoding.ReadArrayLength(r);
        var runs = new List<TextRun>(Math.Min(nr, 4096));
        for (var i = 0; i < nr; i++)
        {
            if (RecordEncoding.ReadArrayLength(r) != 7) throw new FormatException("Malformed run.");
            var author = r.ReadByteString();
            var replica = r.ReadByteString();
            var counter = r.ReadInt64();
            var side = (TextSide)r.ReadUInt32();
            var first = r.ReadInt64();
            var text = r.ReadTextString();
            var order = r.ReadInt64();
            r.ReadEndArray();
            // Length counts UTF-16 code units, so the limit counts code units, not bytes or code
            // points.
            chars += text.Length;
            // The limit is checked after each run is added, so the run that goes past 32 Mi aborts
            // the whole decode.
            if (chars > 32L * 1024 * 1024) throw new FormatException("Too much text.");
            runs.Add(new TextRun(author, new TextInsert(new TextRef(replica, counter), side, first, text)) { OrderKey = order });
        }
        r.ReadEndArray();
        var nd = RecordEncoding.ReadArrayLength(r);
        // The deleted-range count is limited before the loop, so an oversized header fails at
        // once.
        if (nd > 32 * 1024 * 1024) throw new FormatException("Too many deletes.");
        var deleted = new List<TextDelete>(Math.Min(nd, 4096));
        for (var i = 0; i < nd; i++)
        {
            if (RecordEncoding.ReadArrayLength(r) != 3) throw new FormatException("Malformed delete.");
            // The arguments are read in write order: replica, first counter, length.
            deleted.Add(new TextDelete(r.ReadByteString(), r.ReadInt64(), r.ReadInt32()));
            r.ReadEndArray();
        }
        r.ReadEndArray();
        var na = RecordEncoding.ReadArrayLength(r);
        // Aliases get the same count limit as deleted ranges.
        if (na > 32 * 1024 * 1024) throw new FormatException("Too many dropped characters.");
        var aliases = new List<TextAlias>(Math.Min(na, 4096));
        for (var i = 0; i < na; i++)
        {
            if (RecordEncoding.ReadArrayLength(r) != 5) throw new FormatException("Malformed dropped characters.");
            // The five reads follow the WriteText order: replica, first, length, then the target's
            // replica and counter.
            aliases.Add(new TextAlias(r.ReadByteString(), r.ReadInt64(), r.ReadInt32(), new TextRef(r.ReadByteString(), r.ReadInt64())));
            r.ReadEndArray();
        }
        r.ReadEndArray();
        r.ReadEndArray();
        // Aliases are set through an initializer, in the same way that Decode sets Labels on each
        // item.
        return new TextStructure(runs, deleted) { Aliases = aliases };
    }
}
