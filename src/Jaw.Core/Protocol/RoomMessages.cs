/*
 * Turns room messages exchanged between peers into CBOR byte bodies and back, and ranks directory
 * listings for search. Each message record has an Encode overload that builds its body through
 * Write, and a matching Decode method that reads it through Read. Read turns any CBOR, overflow or
 * argument error into a FormatException, so callers only need to handle one exception type for a
 * bad body. Decoders check list lengths against the constants before they allocate, and Batches
 * splits item lists so each frame stays within the limits that DecodeItems enforces.
 */
using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Records;
using Jaw.Core.Rooms;

namespace Jaw.Core.Protocol;

/// <summary>
///     Room wire bodies - the peer-to-peer bodies on ordinary streams.
///     On Host: [room, [host pubkeys]].
/// </summary>
public static class RoomMessages {
    public sealed record Host(SealedObjectId Room, IReadOnlyList<NodeId> Hosts);

    /// <summary>
    ///     Host - the room and its host keys.
    /// </summary>
    public static byte[] Encode(Host m) {
        ArgumentNullException.ThrowIfNull(m);
        // The outer array is definite-length, so it must get exactly two elements; CborWriter
        // throws at WriteEndArray if the count written differs from the count declared.
        return Write(w => {
            w.WriteStartArray(2);
            w.WriteByteString(m.Room.Bytes);
            // At most 16 keys are written, so DecodeHost on the other side never rejects the list.
            var hosts = m.Hosts.Take(16).ToList();
            w.WriteStartArray(hosts.Count);
            foreach (var h in hosts) w.WriteByteString(h.Key.Bytes);
            w.WriteEndArray();
            w.WriteEndArray();
        });
    }

    /// <summary>
    /// Reads the same shape Encode(Host) writes: a room id byte string, then an array of public-key
    /// byte strings, each wrapped as a NodeId.
    /// </summary>
    public static Host DecodeHost(byte[] body) => Read(body, r => {
        r.ReadStartArray();
        var room = new SealedObjectId(r.ReadByteString());
        // The length is checked before the array is allocated, so a body that claims a huge host
        // count fails without allocating for it.
        var k = Records.RecordEncoding.ReadArrayLength(r);
        if (k > 16) throw new FormatException("Too many hosts.");
        var hosts = new NodeId[k];
        for (var i = 0; i < k; i++) hosts[i] = new NodeId(new PublicKey(r.ReadByteString()));
        r.ReadEndArray();
        r.ReadEndArray();
        return new Host(room, hosts);
    });

    /// <summary>
    ///     Items - items from given position, on a stream.
    ///     A frame holds at most <see cref="MaxItemsPerFrame" /> items and at most <see cref="MaxItemBytesPerFrame" /> payload.
    /// </summary>
    public sealed record Items(SealedObjectId Room, ulong Next, IReadOnlyList<byte[]> Entries);

    /// <summary>
    /// Entries are written exactly as given, with no count or size limit. A list longer than
    /// MaxItemsPerFrame makes DecodeItems reject the frame, and Batches produces lists that stay
    /// within that count.
    /// </summary>
    public static byte[] Encode(Items m) {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w => {
            w.WriteStartArray(3);
            w.WriteByteString(m.Room.Bytes);
            w.WriteUInt64(m.Next);
            w.WriteStartArray(m.Entries.Count);
            foreach (var b in m.Entries) w.WriteByteString(b);
            w.WriteEndArray();
            w.WriteEndArray();
        });
    }

    /// <summary>
    /// Rejects a frame with more than MaxItemsPerFrame entries, or with any single entry longer
    /// than SealedItem.MaxEncodedLength; either case surfaces as a FormatException.
    /// </summary>
    public static Items DecodeItems(byte[] body) => Read(body, r => {
        r.ReadStartArray();
        var room = new SealedObjectId(r.ReadByteString());
        var next = r.ReadUInt64();
        var n = Records.RecordEncoding.ReadArrayLength(r);
        if (n > MaxItemsPerFrame) throw new FormatException("Too many items.");
        var entries = new byte[n][];
        for (var i = 0; i < n; i++) {
            entries[i] = r.ReadByteString();
            if (entries[i].Length > SealedItem.MaxEncodedLength)
                throw new FormatException("Item too large.");
        }

        r.ReadEndArray();
        r.ReadEndArray();
        return new Items(room, next, entries);
    });

    /// <summary>
    /// Splits a stream of encoded items into frame-sized lists in their original order, lazily,
    /// without copying the items.
    /// </summary>
    public static IEnumerable<IReadOnlyList<byte[]>> Batches(IEnumerable<byte[]> items) {
        ArgumentNullException.ThrowIfNull(items);
        var batch = new List<byte[]>();
        var size = 0;
        foreach (var item in items) {
            // A batch is closed before adding an item if it already holds MaxItemsPerFrame items,
            // or if the item would push its size over MaxItemBytesPerFrame. With 500,000-byte
            // items, the second item gives 1,000,000 > 921,600, so each item ends up in its own
            // batch. Because of the Count > 0 guard, an item larger than the budget is still
            // emitted, alone, in its own batch.
            if (batch.Count > 0 && (batch.Count == MaxItemsPerFrame ||
                                    size + item.Length > MaxItemBytesPerFrame)) {
                yield return batch;
                batch = new List<byte[]>();
                size = 0;
            }

            batch.Add(item);
            size += item.Length;
        }

        // Emits the last partial batch; an empty input yields no batches at all.
        if (batch.Count > 0) yield return batch;
    }

    /// <summary>
    ///     HistoryRequest - asks for up to Max items of history; a negative count reads as zero.
    /// </summary>
    public sealed record HistoryRequest(SealedObjectId Room, int Max);

    /// <summary>
    ///     HistoryInfo - the answer: items dropped, items asked, and the number of hosts.
    /// </summary>
    public sealed record HistoryInfo(SealedObjectId Room, long Dropped, int Asked, int Hosts);

    public static byte[] Encode(HistoryRequest m) {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w => {
            w.WriteStartArray(2);
            w.WriteByteString(m.Room.Bytes);
            // Max is written unchanged, negative values included; the clamp to zero happens only
            // when decoding.
            w.WriteInt32(m.Max);
            w.WriteEndArray();
        });
    }

    public static HistoryRequest DecodeHistoryRequest(byte[] body) => Read(body, r => {
        r.ReadStartArray();
        // Math.Max turns a negative count into zero, so a request for -5 items decodes as a
        // request for 0.
        var m = new HistoryRequest(new SealedObjectId(r.ReadByteString()), Math.Max(0, r.ReadInt32()));
        r.ReadEndArray();
        return m;
    });

    public static byte[] Encode(HistoryInfo m) {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w => {
            w.WriteStartArray(4);
            w.WriteByteString(m.Room.Bytes);
            w.WriteInt64(m.Dropped);
            w.WriteInt32(m.Asked);
            w.WriteInt32(m.Hosts);
            w.WriteEndArray();
        });
    }

    public static HistoryInfo DecodeHistoryInfo(byte[] body) => Read(body, r => {
        r.ReadStartArray();
        // The fields are read in the order Dropped, Asked, Hosts, matching Encode(HistoryInfo);
        // unlike HistoryRequest, none of them is clamped.
        var m = new HistoryInfo(new SealedObjectId(r.ReadByteString()), r.ReadInt64(), r.ReadInt32(), r.ReadInt32());
        r.ReadEndArray();
        return m;
    });

    /// <summary>
    ///     Want - given ids: "which of these do you hold?"
    /// </summary>
    public sealed record Want(SealedObjectId Room, IReadOnlyList<byte[]> Ids);

    /// <summary>
    /// Caps the item count in one Items frame and the id count in one Want.
    /// </summary>
    public const int MaxItemsPerFrame = 256;

    /// <summary>
    /// Caps the ids in a decoded Have, which may be far larger than an item frame.
    /// </summary>
    public const int MaxHaveIds = 20_000;

    /// <summary>
    /// Caps node lists in Hosts and user lists in Owners. Encoders truncate to this count and
    /// decoders reject anything longer.
    /// </summary>
    public const int MaxHosts = 64;

    /// <summary>
    /// Caps both the listing count and the pinned-id count in a decoded Directory.
    /// </summary>
    public const int MaxListings = 512;

    /// <summary>
    ///     Payload budget per frame.
    /// </summary>
    public const int MaxItemBytesPerFrame = 921_600;

    /// <summary>
    /// Default result count for Search when the caller gives no max.
    /// </summary>
    public const int MaxSearchResults = 50;

    public static byte[] Encode(Want m) {
        ArgumentNullException.ThrowIfNull(m);
        // Unlike Hosts and Owners, Want is not truncated: an oversized list throws
        // ArgumentException before anything is written.
        if (m.Ids.Count > MaxItemsPerFrame)
            throw new ArgumentException("Too many ids.", nameof(m));
        return Write(w => {
            w.WriteStartArray(2);
            w.WriteByteString(m.Room.Bytes);
            w.WriteStartArray(m.Ids.Count);
            foreach (var id in m.Ids) w.WriteByteString(id);
            w.WriteEndArray();
            w.WriteEndArray();
        });
    }

    public static Want DecodeWant(byte[] body) => Read(body, r => {
        r.ReadStartArray();
        var room = new SealedObjectId(r.ReadByteString());
        var n = Records.RecordEncoding.ReadArrayLength(r);
        if (n > MaxItemsPerFrame) throw new FormatException("Too many ids.");
        var ids = new byte[n][];
        for (var i = 0; i < n; i++) {
            ids[i] = r.ReadByteString();
            // Every id must be exactly 32 bytes, or the whole Want is rejected. The encoder does
            // not check this, so a wrong-length id only fails on the receiving side.
            if (ids[i].Length != 32) throw new FormatException("Item ids are 32 bytes.");
        }

        r.ReadEndArray();
        r.ReadEndArray();
        return new Want(room, ids);
    });

    /// <summary>
    ///     Fetch - items from a given position.
    /// </summary>
    public sealed record Fetch(SealedObjectId Room, ulong From);

    public static byte[] Encode(Fetch m) {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w => {
            w.WriteStartArray(2);
            w.WriteByteString(m.Room.Bytes);
            w.WriteUInt64(m.From);
            w.WriteEndArray();
        });
    }

    public static Fetch DecodeFetch(byte[] body) => Read(body, r => {
        r.ReadStartArray();
        var m = new Fetch(new SealedObjectId(r.ReadByteString()), r.ReadUInt64());
        r.ReadEndArray();
        return m;
    });

    public sealed record Hosts(SealedObjectId Room, IReadOnlyList<NodeId> Nodes);

    /// <summary>
    ///     Hosts - known hosts of the room, at most <see cref="MaxHosts" />.
    /// </summary>
    public static byte[] Encode(Hosts m) {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w => {
            w.WriteStartArray(2);
            w.WriteByteString(m.Room.Bytes);
            // Truncates to the first MaxHosts nodes, so DecodeHosts never sees more than it
            // accepts.
            var nodes = m.Nodes.Take(MaxHosts).ToList();
            w.WriteStartArray(nodes.Count);
            foreach (var n in nodes) w.WriteByteString(n.Key.Bytes);
            w.WriteEndArray();
            w.WriteEndArray();
        });
    }

    public static Hosts DecodeHosts(byte[] body) => Read(body, r => {
        r.ReadStartArray();
        var room = new SealedObjectId(r.ReadByteString());
        var k = Records.RecordEncoding.ReadArrayLength(r);
        if (k > MaxHosts) throw new FormatException("Too many hosts.");
        var nodes = new NodeId[k];
        for (var i = 0; i < k; i++) nodes[i] = new NodeId(new PublicKey(r.ReadByteString()));
        r.ReadEndArray();
        r.ReadEndArray();
        return new Hosts(room, nodes);
    });

    public sealed record Have(SealedObjectId Room, bool WantReply, IReadOnlyList<byte[]> Ids);

    /// <summary>
    ///     Have - "I hold these ids". WantReply - answer with your own Have.
    /// </summary>
    public static byte[] Encode(Have m) {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w => {
            w.WriteStartArray(3);
            w.WriteByteString(m.Room.Bytes);
            w.WriteBoolean(m.WantReply);
            w.WriteStartArray(m.Ids.Count);
            foreach (var id in m.Ids) w.WriteByteString(id);
            w.WriteEndArray();
            w.WriteEndArray();
        });
    }

    public static Have DecodeHave(byte[] body) => Read(body, r => {
        r.ReadStartArray();
        var room = new SealedObjectId(r.ReadByteString());
        var want = r.ReadBoolean();
        var n = Records.RecordEncoding.ReadArrayLength(r);
        // Have allows up to MaxHaveIds ids, far more than Want's MaxItemsPerFrame, and the ids are
        // read without a length check.
        if (n > MaxHaveIds) throw new FormatException("Too many ids.");
        var ids = new byte[n][];
        for (var i = 0; i < n; i++) ids[i] = r.ReadByteString();
        r.ReadEndArray();
        r.ReadEndArray();
        return new Have(room, want, ids);
    });

    /// <summary>
    ///     HostAsk - "will you carry this room?" Answered with a <see cref="HostAnswer" />.
    /// </summary>
    public sealed record HostAsk(SealedObjectId Room);

    public static byte[] Encode(HostAsk m) {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w => {
            w.WriteStartArray(1);
            w.WriteByteString(m.Room.Bytes);
            w.WriteEndArray();
        });
    }

    public static HostAsk DecodeHostAsk(byte[] body) => Read(body, r => {
        r.ReadStartArray();
        var room = new SealedObjectId(r.ReadByteString());
        r.ReadEndArray();
        return new HostAsk(room);
    });

    /// <summary>
    ///     HostAnswer - the answer to a request for hosting.
    /// </summary>
    public sealed record HostAnswer(SealedObjectId Room, bool Accepted);

    public static byte[] Encode(HostAnswer m) {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w => {
            w.WriteStartArray(2);
            w.WriteByteString(m.Room.Bytes);
            w.WriteBoolean(m.Accepted);
            w.WriteEndArray();
        });
    }

    public static HostAnswer DecodeHostAnswer(byte[] body) => Read(body, r => {
        r.ReadStartArray();
        var room = new SealedObjectId(r.ReadByteString());
        var accepted = r.ReadBoolean();
        r.ReadEndArray();
        return new HostAnswer(room, accepted);
    });

    /// <summary>
    ///     HostDropped - "I drop the room" (the sender). Same body as <see cref="HostAsk" />.
    /// </summary>
    public sealed record HostDropped(SealedObjectId Room);

    public static byte[] Encode(HostDropped m) {
        ArgumentNullException.ThrowIfNull(m);
        // HostDropped reuses the HostAsk body, so the two are byte-for-byte identical; the
        // receiver must tell them apart from something other than the body.
        return Encode(new HostAsk(m.Room));
    }

    public static HostDropped DecodeHostDropped(byte[] body) => new(DecodeHostAsk(body).Room);

    /// <summary>
    ///     Directory - room listings and pinned ids. Listings carry the owner's signature.
    /// </summary>
    public sealed record Directory(IReadOnlyList<RoomListing> Listings, IReadOnlyList<SealedObjectId> Pinned,
        bool YouAreOwner);

    /// <summary>
    ///     Pin - sets a room's pinned flag.
    /// </summary>
    public sealed record Pin(SealedObjectId Room, bool Pinned);

    public static byte[] Encode(Directory m) {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w => {
            w.WriteStartArray(3);
            w.WriteStartArray(m.Listings.Count);
            // Each listing goes in as its own encoded byte string, which lets the decoder parse
            // and verify each listing on its own.
            foreach (var l in m.Listings) w.WriteByteString(l.Encode());
            w.WriteEndArray();
            w.WriteStartArray(m.Pinned.Count);
            foreach (var id in m.Pinned) w.WriteByteString(id.Bytes);
            w.WriteEndArray();
            w.WriteBoolean(m.YouAreOwner);
            w.WriteEndArray();
        });
    }

    public static Directory DecodeDirectory(byte[] body) => Read(body, r => {
        r.ReadStartArray();
        // The listing count is checked against MaxListings before any listing is decoded.
        var n = Records.RecordEncoding.ReadArrayLength(r);
        if (n > MaxListings) throw new FormatException("Too many listings.");
        var listings = new List<RoomListing>(n);
        for (var i = 0; i < n; i++) {
            var l = RoomListing.Decode(r.ReadByteString());
            // A listing whose signature fails verification is skipped, not treated as an error, so
            // the decoded list can be shorter than the count on the wire.
            if (l.VerifySignature()) listings.Add(l); // a forged one is dropped
        }

        r.ReadEndArray();
        var k = Records.RecordEncoding.ReadArrayLength(r);
        // Pins have their own cap, separate from listings, also set at MaxListings.
        if (k > MaxListings) throw new FormatException("Too many pins.");
        var pinned = new SealedObjectId[k];
        for (var i = 0; i < k; i++) pinned[i] = new SealedObjectId(r.ReadByteString());
        r.ReadEndArray();
        var owner = r.ReadBoolean();
        r.ReadEndArray();
        return new Directory(listings, pinned, owner);
    });

    public static byte[] Encode(Pin m) {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w => {
            w.WriteStartArray(2);
            w.WriteByteString(m.Room.Bytes);
            w.WriteBoolean(m.Pinned);
            w.WriteEndArray();
        });
    }

    public static Pin DecodePin(byte[] body) => Read(body, r => {
        r.ReadStartArray();
        var m = new Pin(new SealedObjectId(r.ReadByteString()), r.ReadBoolean());
        r.ReadEndArray();
        return m;
    });

    /// <summary>
    ///     SearchQuery - a query over the directory (a single text-string).
    /// </summary>
    public static byte[] EncodeQuery(string query) => Write(w => w.WriteTextString(query ?? ""));

    /// <summary>
    /// Truncates to the first 200 UTF-16 characters rather than rejecting longer queries;
    /// EncodeQuery sends an empty string for a null query.
    /// </summary>
    public static string DecodeQuery(byte[] body) => Read(body, r => {
        var q = r.ReadTextString();
        return q.Length > 200 ? q[..200] : q;
    });

    /// <summary>
    ///     Directory search: every word of the query must match; weights are name, then tag (exact 3, partial 2), then
    ///     topic or description (1). A 52-character query that parses as a room id returns just that room's listing; an
    ///     empty query returns the largest rooms.
    /// </summary>
    public static IReadOnlyList<RoomListing> Search(IEnumerable<RoomListing> listings, string? query,
        int max = MaxSearchResults) {
        ArgumentNullException.ThrowIfNull(listings);
        // Trimming is only used for the room-id check; the word split below works on the untrimmed
        // query.
        var q = query?.Trim();
        // If the trimmed query is exactly 52 characters and parses as a room id, the result is
        // that room's listing or nothing at all; there is no fallback to word search. A
        // 52-character text that fails to parse drops through to word search.
        if (q is { Length: 52 } && TryRoomId(q) is { } exact)
            return new[] { listings.Where(l => l.Id == exact).Take(1) }.SelectMany(x => x).ToArray();
        // Splits on spaces, commas and '#', so "#chess, club" gives the same words as "chess
        // club".
        var words = SearchMatch.Words(query, new[] { ' ', ',', '#' });
        if (words.Length == 0)
            return listings.OrderByDescending(l => l.Members).Take(max).ToArray();
        // When SearchMatch.IsShort says the words are short, only name matches count; tags, topic
        // and description add nothing.
        var nameOnly = SearchMatch.IsShort(words);
        return listings
            .Select(l => {
                // Topic and description are lowercased once per listing and then searched with
                // ordinal Contains for each word.
                var text = (l.Topic + " " + l.Description).ToLowerInvariant();
                var score = 0; // every word must match, or the listing is left out
                foreach (var w in words) {
                    var s = SearchMatch.Name(l.Name, w);
                    // For the query "chess club", if Name gives 0 for both words, an exact "chess"
                    // tag adds 3 and "club" in the description adds 1, so the total is 4. Had
                    // "club" matched nowhere, the listing would drop out.
                    if (!nameOnly)
                        s += (l.Tags.Any(t => t == w) ? 3 : l.Tags.Any(t => t.Contains(w, StringComparison.Ordinal)) ? 2 : 0) +
                             (text.Contains(w, StringComparison.Ordinal) ? 1 : 0);
                    // A score of -1 marks a listing with a missing word; the Where below keeps
                    // only scores above zero. Ties are then ordered by member count.
                    if (s == 0) return (Listing: l, Score: -1);
                    score += s;
                }

                return (Listing: l, Score: score);
            })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Listing.Members)
            .Take(max)
            .Select(x => x.Listing)
            .ToArray();
    }

    /// <summary>
    /// A bare byte string with no enclosing array; this is the body used by HostsQuery and
    /// OwnersQuery.
    /// </summary>
    public static SealedObjectId DecodeRoomId(byte[] body) => Read(body, r => new SealedObjectId(r.ReadByteString()));

    /// <summary>
    /// Writes the room id as a single byte string, the counterpart of DecodeRoomId.
    /// </summary>
    public static byte[] Encode(SealedObjectId room) {
        ArgumentNullException.ThrowIfNull(room);
        return Write(w => w.WriteByteString(room.Bytes));
    }

    /// <summary>
    ///     HostsQuery - which nodes host the room (answered with <see cref="Hosts" />).
    /// </summary>
    public sealed record HostsQuery(SealedObjectId Room);

    /// <summary>
    ///     OwnersQuery - who the node knows the room's owners to be (answered with <see cref="Owners" />).
    /// </summary>
    public sealed record OwnersQuery(SealedObjectId Room);

    /// <summary>
    ///     Owners - the room's owners as the node knows them, at most <see cref="MaxHosts" />.
    /// </summary>
    public sealed record Owners(SealedObjectId Room, IReadOnlyList<UserId> Users);

    public static byte[] Encode(HostsQuery m) {
        ArgumentNullException.ThrowIfNull(m);
        return Encode(m.Room);
    }

    /// <summary>
    /// HostsQuery and OwnersQuery share the bare room-id body, so the body alone does not say which
    /// query was sent.
    /// </summary>
    public static HostsQuery DecodeHostsQuery(byte[] body) => new(DecodeRoomId(body));

    public static byte[] Encode(OwnersQuery m) {
        ArgumentNullException.ThrowIfNull(m);
        return Encode(m.Room);
    }

    public static OwnersQuery DecodeOwnersQuery(byte[] body) => new(DecodeRoomId(body));

    public static byte[] Encode(Owners m) {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w => {
            w.WriteStartArray(2);
            w.WriteByteString(m.Room.Bytes);
            // Like Hosts, owners are truncated to MaxHosts so DecodeOwners always accepts the
            // list.
            var users = m.Users.Take(MaxHosts).ToList();
            w.WriteStartArray(users.Count);
            foreach (var u in users) w.WriteByteString(u.Key.Bytes);
            w.WriteEndArray();
            w.WriteEndArray();
        });
    }

    public static Owners DecodeOwners(byte[] body) => Read(body, r => {
        r.ReadStartArray();
        var room = new SealedObjectId(r.ReadByteString());
        var k = Records.RecordEncoding.ReadArrayLength(r);
        // The owner count is rejected above MaxHosts before any UserId is built.
        if (k > MaxHosts) throw new FormatException("Too many owners.");
        var users = new UserId[k];
        for (var i = 0; i < k; i++) users[i] = new UserId(new PublicKey(r.ReadByteString()));
        r.ReadEndArray();
        r.ReadEndArray();
        return new Owners(room, users);
    });

    /// <summary>
    /// Runs the supplied body-writing callback on a writer from RecordEncoding.NewWriter and
    /// returns the finished bytes.
    /// </summary>
    private static byte[] Write(Action<CborWriter> write) {
        var w = Records.RecordEncoding.NewWriter();
        write(w);
        return w.Encode();
    }

    /// <summary>
    /// Returns null only for FormatException or ArgumentException from SealedObjectId.Parse; any
    /// other exception still propagates.
    /// </summary>
    private static SealedObjectId? TryRoomId(string text) {
        try {
            return SealedObjectId.Parse(text);
        } catch (Exception e) when (e is FormatException or ArgumentException) {
            return null;
        }
    }

    /// <summary>
    /// Gives every decoder the same error contract. CBOR content errors, numeric overflow such as a
    /// negative value read with ReadUInt64, wrong-type or wrong-structure reads
    /// (InvalidOperationException), and ArgumentException raised while building values are all
    /// rethrown as FormatException.
    /// </summary>
    private static T Read<T>(byte[] body, Func<CborReader, T> read) {
        try {
            return read(Records.RecordEncoding.NewReader(body));
        } catch (Exception e) when (e is CborContentException or OverflowException or InvalidOperationException
                                        or ArgumentException)
        {
            // The original exception is kept as the inner exception, so the exact cause stays
            // visible while callers catch only FormatException.
            throw new FormatException("Malformed room message.", e);
        }
    }
}
