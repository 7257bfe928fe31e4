/*
 * Turns a room's state into canonical CBOR snapshot bytes, reads per-device coverage back out of
 * such bytes, and splits the bytes into signed snapshot events. CaptureSnapshot writes fields in a
 * fixed positional order and sorts every collection it orders with ordinal string comparison, so
 * equal state gives equal bytes. Coverage depends on that order: it skips the first 22 top-level
 * elements to reach the per-device accepted list, so inserting a field before it breaks Coverage.
 * Snapshot chunks the bytes into Begin, Data and End events that share one SHA-256 id.
 */
using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;

namespace Jaw.Core.Rooms;

public sealed partial class RoomState
{
    /// <summary>The room's state encoded as canonical CBOR bytes for a snapshot.</summary>
    /// <remarks>
    /// Length of the top-level array:
    ///     24: Base
    ///     25: Base + pins
    ///     26: Base + pins + control keys
    ///     27: Base + pins + control keys + key members
    /// </remarks>
    public byte[] CaptureSnapshot()
    {
        CborWriter writer = new(CborConformanceMode.Canonical);
        // The flags cascade because the optional sections are found by position: a later section
        // can only be present if every earlier one is written too, even as an empty list. For
        // example, one App channel and nothing else sets all four flags, gives a 27-element array,
        // and writes empty pin and control-key lists.
        bool appChannels = _channels.Any(c => c.Kind == ChannelKind.App);
        bool keyMembers = _keyMembers.Count > 0 || appChannels;
        bool controlKeys = _controlKeys.Count > 0 || keyMembers;
        bool pins = _pins.Count > 0 || controlKeys;
        writer.WriteStartArray(keyMembers ? 27 : controlKeys ? 26 : pins ? 25 : 24);
        // The format number records which trailing sections follow. Rooms with App channels get
        // their own format even though they write the same sections as rooms with only key
        // members.
        writer.WriteInt32(appChannels ? SnapshotFormat : keyMembers ? SnapshotFormatWithKeyMembers : controlKeys ? SnapshotFormatWithControls : pins ? SnapshotFormatWithPins : SnapshotFormatWithoutPins);
        writer.WriteUInt64(Lamport);
        writer.WriteTextString(Name);
        writer.WriteTextString(Topic);
        writer.WriteTextString(Description);
        WriteList(writer, Tags, static (w, t) => w.WriteTextString(t));
        WriteList(writer, _channels, static (w, c) =>
        {
            // Text channels take 3 elements, App channels 6 (kind, app bytes, mode), and every
            // other kind 4 (kind only).
            w.WriteStartArray(c.Kind is ChannelKind.Text ? 3 : c.Kind is ChannelKind.App ? 6 : 4);
            w.WriteTextString(c.Id);
            w.WriteTextString(c.Name);
            w.WriteTextString(c.Topic);
            if (c.Kind != ChannelKind.Text)
            {
                w.WriteUInt32((uint)c.Kind);
                if (c.Kind == ChannelKind.App)
                {
                    // This assumes every App channel has App set; a null here throws.
                    w.WriteByteString(c.App!.Bytes);
                    w.WriteInt32((int)c.AppMode);
                }
            }
            w.WriteEndArray();
        });
        // This set and the later sets are sorted ordinally before writing, so iteration order
        // cannot change the output bytes.
        WriteList(writer, _deletedChannels.Order(StringComparer.Ordinal).ToList(), static (w, c) => w.WriteTextString(c));
        WriteList(writer, _roles.Values.OrderBy(r => r.Id, StringComparer.Ordinal).ToList(), static (w, r) =>
        {
            w.WriteStartArray(5);
            w.WriteTextString(r.Id);
            w.WriteTextString(r.Name);
            w.WriteUInt32(r.Color);
            w.WriteUInt32((uint)r.Permissions);
            w.WriteInt32(r.Position);
            w.WriteEndArray();
        });
        WriteList(writer, Sorted(_members), (w, m) =>
        {
            w.WriteStartArray(3);
            w.WriteByteString(m.Key.Key.Bytes);
            WriteList(w, m.Value.Order(StringComparer.Ordinal).ToList(), static (a, id) => a.WriteTextString(id));
            w.WriteUInt64(_since.GetValueOrDefault(m.Key));
            w.WriteEndArray();
        });
        WriteList(writer, _invited.OrderBy(u => u.ToString(), StringComparer.Ordinal).ToList(), (w, u) =>
        {
            w.WriteStartArray(2);
            w.WriteByteString(u.Key.Bytes);
            w.WriteUInt64(_invitedAt.GetValueOrDefault(u));
            w.WriteEndArray();
        });
        WriteList(writer, _banned.OrderBy(u => u.ToString(), StringComparer.Ordinal).ToList(), static (w, u) =>
        {
            w.WriteByteString(u.Key.Bytes);
        });
        WriteList(writer, _overrides.OrderBy(o => o.Key.Item1, StringComparer.Ordinal).ThenBy(o => o.Key.Item2, StringComparer.Ordinal).ToList(), static (w, o) =>
        {
            w.WriteStartArray(4); w.WriteTextString(o.Key.Item1); w.WriteTextString(o.Key.Item2);
            w.WriteUInt32((uint)o.Value.Allow); w.WriteUInt32((uint)o.Value.Deny); w.WriteEndArray();
        });
        WriteList(writer, _userOverrides.OrderBy(o => o.Key.Item1, StringComparer.Ordinal).ThenBy(o => o.Key.Item2.ToString(), StringComparer.Ordinal).ToList(), static (w, o) =>
        {
            w.WriteStartArray(4);
            w.WriteTextString(o.Key.Item1);
            w.WriteByteString(o.Key.Item2.Key.Bytes);
            w.WriteUInt32((uint)o.Value.Allow); w.WriteUInt32((uint)o.Value.Deny); w.WriteEndArray();
        });
        WriteList(writer, Sorted(_periods), static (w, p) =>
        {
            w.WriteStartArray(2);
            w.WriteByteString(p.Key.Key.Bytes);
            WriteList(w, p.Value, static (a, x) =>
            {
                a.WriteStartArray(2); a.WriteUInt64(x.Begin); a.WriteUInt64(x.End); a.WriteEndArray();
            });
            w.WriteEndArray();
        });
        WriteList(writer, _ownershipRecords, static (w, r) => w.WriteByteString(r.Encode()));
        WriteList(writer, _ownerRemovals.OrderBy(r => r.Key, StringComparer.Ordinal).Select(r => r.Value).ToList(),
            static (w, r) =>
        {
            w.WriteStartArray(4); w.WriteByteString(r.Record.Encode()); w.WriteInt64(r.SentAt);
            w.WriteBoolean(r.Enacted); w.WriteBoolean(r.Cancelled); w.WriteEndArray();
        });
        WriteList(writer, Sorted(_removedOwners), static (w, r) =>
        {
            w.WriteStartArray(2);
            w.WriteByteString(r.Key.Key.Bytes);
            // The removed ids are stored as hex text but written as raw bytes;
            // Convert.FromHexString throws FormatException on text that is not hex.
            WriteList(w, r.Value.Order(StringComparer.Ordinal).ToList(), static (a, id) => a.WriteByteString(Convert.FromHexString(id)));
            w.WriteEndArray();
        });
        WriteList(writer, _ownerSet.OrderBy(u => u.ToString(), StringComparer.Ordinal).ToList(), static (w, u) =>
            w.WriteByteString(u.Key.Bytes));
        WriteList(writer, _viewLoss.OrderBy(v => v.Key, StringComparer.Ordinal).ToList(), static (w, v) =>
        {
            w.WriteStartArray(2); w.WriteTextString(v.Key); w.WriteUInt64(v.Value); w.WriteEndArray();
        });
        writer.WriteUInt64(LastRemovalLamport);
        writer.WriteUInt64(LastPrivateInviteLamport);
        // Accepted events are collapsed to the highest Lamport per author device. For example,
        // device A with events at Lamport 3 and 7 is written as (A, 7). This is element 23, the
        // list Coverage reads back.
        WriteList(writer, _accepted.GroupBy(a => a.Event.AuthorDevice)
            .Select(g => (Key: g.Key, Max: g.Max(a => a.Event.Lamport))).OrderBy(x => x.Key.ToString(), StringComparer.Ordinal).ToList(), static (w, x) =>
        {
            w.WriteStartArray(2); w.WriteByteString(x.Key.Bytes); w.WriteUInt64(x.Max); w.WriteEndArray();
        });
        writer.WriteByteString(Picture);
        if (pins)
        {
            // Pins are flattened into (channel, pin) pairs, with channels in ordinal order and the
            // pins of each channel kept in their stored order.
            List<(string Channel, RoomPin Pin)> pinned = [.. _pins.OrderBy(p => p.Key, StringComparer.Ordinal)
                .SelectMany(p => p.Value.Select(pin => (p.Key, pin)))];
            WriteList(writer, pinned, static (w, x) =>
            {
                w.WriteStartArray(4); w.WriteTextString(x.Channel); w.WriteByteString(x.Pin.Message);
                w.WriteByteString(x.Pin.By.Key.Bytes); w.WriteUInt64(x.Pin.Lamport); w.WriteEndArray();
            });
        }
        if (controlKeys)
        {
            WriteList(writer, _controlKeys.OrderBy(c => c.Key.ToString(), StringComparer.Ordinal).ToList(), static (w, c) =>
            {
                w.WriteStartArray(2); w.WriteByteString(c.Key.Key.Bytes); w.WriteByteString(c.Value.Bytes); w.WriteEndArray();
            });
        }
        if (keyMembers)
        {
            WriteList(writer, _keyMembers.OrderBy(k => k.Key.ToString(), StringComparer.Ordinal).ToList(), static (w, k) =>
            {
                w.WriteStartArray(3);
                w.WriteByteString(k.Key.Key.Bytes);
                w.WriteByteString(k.Value.EncryptionKey);
                w.WriteTextString(k.Value.Label);
                w.WriteEndArray();
            });
        }
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>Per device, the highest Lamport a snapshot covers.</summary>
    private static Dictionary<PublicKey, ulong>? Coverage(byte[] snapshot)
    {
        // Malformed or truncated snapshots yield null rather than an exception, so callers must
        // treat null as "coverage unknown".
        try
        {
            CborReader r = new(snapshot, CborConformanceMode.Canonical);
            r.ReadStartArray();
            // This skips format, Lamport, the text fields and the lists up to
            // LastPrivateInviteLamport, leaving the reader at the accepted-per-device list.
            for (int i = 0; i < 22; i++)
            {
                r.SkipValue();
            }
            Dictionary<PublicKey, ulong> covered = [];
            ReadList(r, r =>
            {
                r.ReadStartArray();
                // Assignment through the indexer means that if a device repeats, its last value
                // wins.
                covered[new PublicKey(r.ReadByteString())] = r.ReadUInt64();
                r.ReadEndArray();
            });
            return covered;
        }
        catch (Exception e) when (e is CborContentException or OverflowException or InvalidOperationException or ArgumentException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// A node is covered when its hex is listed in parts, or when its author device appears in
    /// coverage with a max at or above the node's Lamport. With A mapped to 7, A's events at
    /// Lamport 5 are covered and at Lamport 8 are not. Devices missing from coverage are only
    /// covered through parts.
    /// </summary>
    private static bool Covers(Dictionary<PublicKey, ulong> coverage, HashSet<string> parts, Node n) =>
        parts.Contains(n.Hex) || coverage.TryGetValue(n.Event.AuthorDevice, out ulong max) && n.Event.Lamport <= max;

    /// <summary>
    /// Splits the snapshot into a Begin event, one Part event per chunk, and an End event.
    /// </summary>
    public static IReadOnlyList<RoomEvent> Snapshot(RoomEvent draft, byte[] data, SigningKeyPair device)
    {
        ArgumentNullException.ThrowIfNull(draft); ArgumentNullException.ThrowIfNull(data);
        // Chunk gives pieces of SnapshotPartBytes, and only the last piece may be shorter. Empty
        // data gives zero chunks and is rejected by the next check.
        List<byte[]> parts = [.. data.Chunk(SnapshotPartBytes)];
        if (parts.Count > MaxSnapshotParts || parts.Count == 0)
        {
            throw new ArgumentException("The snapshot is too big.", nameof(data));
        }
        // The hash of the whole snapshot becomes the SnapshotId of every event, which ties the
        // parts together.
        byte[] id = SHA256.HashData(data);
        // Begin and End carry index 0 and an empty payload. Data events are numbered 0 to
        // parts.Count minus 1, so the total number of events is parts.Count plus 2.
        List<RoomEvent> events = [SnapshotEvent(SnapshotStage.Begin, 0, [])];
        events.AddRange(parts.Select((p, i) => SnapshotEvent(SnapshotStage.Data, i, p)));
        events.Add(SnapshotEvent(SnapshotStage.End, 0, []));
        return [.. events];

        // Every event copies the draft, overwrites the snapshot fields, and is signed separately
        // with the device key. SnapshotParts counts only the Data chunks.
        RoomEvent SnapshotEvent(SnapshotStage stage, int index, byte[] payload) =>
            RoomEvent.Sign(draft with
            {
                Kind = RoomEventKind.Snapshot, SnapshotStage = stage, SnapshotId = id,
                SnapshotPart = index, SnapshotParts = parts.Count, SnapshotData = payload,
            }, device);
    }
}
