/*
 * Rebuilds a room's saved state from the CBOR items of a snapshot. RoomStateRestore has one Read
 * method per kind of entry; each consumes one item from the reader and appends the decoded value
 * to a matching list or dictionary, and nested lists are read item by item through callbacks
 * passed to ReadList. Ownership records, including those inside removals, are checked against
 * roomState, so that field must be set before any record or removal is read. AppliedSnapshot
 * describes a snapshot once applied, and ByteOrder gives a byte-wise ordering for byte-array keys.
 */
using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.NodeApps;

namespace Jaw.Core.Rooms;

public sealed partial class RoomState
{
    /// <summary>
    /// Coverage maps each author device to the highest Lamport value the snapshot already includes
    /// from that device.
    /// </summary>
    public sealed record AppliedSnapshot(
        byte[] Id,
        ulong Lamport,
        UserId Author,
        long SentAt,
        IReadOnlyDictionary<PublicKey, ulong> Coverage,
        IReadOnlySet<string> Parts)
    {
        /// <summary>
        /// An event is covered only if its device is in Coverage and its Lamport value is at or
        /// below the recorded one. For example, if device D maps to 7, then D's event at 5 is
        /// covered, its event at 8 is not, and any device missing from the map is never covered.
        /// </summary>
        public bool Covers(RoomEvent e) => Coverage.TryGetValue(e.AuthorDevice, out var seen) && e.Lamport <= seen;
    }

    /// <summary>
    /// Orders byte arrays lexicographically, byte by byte, so a shorter prefix sorts before a
    /// longer array that starts with it.
    /// </summary>
    private sealed class ByteOrder : IComparer<byte[]>
    {
        /// <summary>
        /// Holds no state, so one shared instance is used everywhere.
        /// </summary>
        public static readonly ByteOrder Instance = new();

        /// <summary>
        /// AsSpan turns a null array into an empty span, so null compares equal to an empty array
        /// instead of throwing.
        /// </summary>
        public int Compare(byte[]? x, byte[]? y) => x.AsSpan().SequenceCompareTo(y);
    }

    private sealed partial class RoomStateRestore
    {
        public List<string> tags = [];
        public List<RoomChannel> channels = [];
        public List<string> deleted = [];
        public List<RoomRoleDefinition> roles = [];
        public List<(UserId, HashSet<string>, ulong)> members = [];
        public List<(UserId, ulong)> invited = [];
        public List<UserId> banned = [];
        public List<(string, string, RoomPermissions, RoomPermissions)> overrides = [];
        public List<(string, UserId, RoomPermissions, RoomPermissions)> personal = [];
        public Dictionary<UserId, List<(ulong From, ulong Until)>> periods = [];
        public List<RoomOwnershipRecord> records = [];
        public List<(string Channel, ulong Floor)> viewLoss = [];
        public List<(string Channel, RoomPin Pin)> pins = [];
        public List<(UserId Author, PublicKey Device)> controls = [];
        public List<(UserId Author, KeyMember Member)> keyMembers = [];
        public List<RemovalEntry> removals = [];
        public Dictionary<UserId, HashSet<string>> removedOwners = [];
        public List<UserId> owners = [];
        /// <summary>
        /// Stays empty within this file.
        /// </summary>
        public HashSet<UserId> memberSet = [];
        public RoomState roomState = null!;

        public void ReadTag(CborReader r) => tags.Add(r.ReadTextString());

        public void ReadChannel(CborReader r)
        {
            r.ReadStartArray();
            // C# evaluates constructor arguments left to right, so the three text strings are read
            // in their stored order.
            var channel = new RoomChannel(r.ReadTextString(), r.ReadTextString(), r.ReadTextString());
            // Kind and the app fields are optional trailing items. An array with only three
            // strings still reads, keeping the defaults.
            if (r.PeekState() != CborReaderState.EndArray)
            {
                channel = channel with { Kind = (ChannelKind)r.ReadUInt32() };
                // App and AppMode are read as a pair: once anything follows Kind, both must be
                // present.
                if (r.PeekState() != CborReaderState.EndArray)
                    channel = channel with
                    {
                        App = new PublicKey(r.ReadByteString()),
                        AppMode = (NodeApps.SessionMode)r.ReadInt32()
                    };
            }
            channels.Add(channel);
            r.ReadEndArray();
        }

        public void ReadDeleted(CborReader r) => deleted.Add(r.ReadTextString());

        public void ReadRole(CborReader r)
        {
            r.ReadStartArray();
            // The reads follow argument order: two strings, an unsigned number, the permission
            // bits, then a signed integer.
            roles.Add(new RoomRoleDefinition(r.ReadTextString(), r.ReadTextString(), r.ReadUInt32(), (RoomPermissions)r.ReadUInt32(), r.ReadInt32()));
            r.ReadEndArray();
        }

        public void ReadMember(CborReader r)
        {
            r.ReadStartArray();
            var author = new UserId(new PublicKey(r.ReadByteString()));
            // The ordinal comparer makes matching on role names exact, and a repeated name in the
            // stored list collapses into one entry.
            var held = new HashSet<string>(StringComparer.Ordinal);
            ReadList(r, a => held.Add(a.ReadTextString()));
            // The trailing number is read only after the whole role list, so its position in the
            // array matters.
            members.Add((author, held, r.ReadUInt64()));
            r.ReadEndArray();
        }

        public void ReadInvited(CborReader r)
        {
            r.ReadStartArray();
            invited.Add((new UserId(new PublicKey(r.ReadByteString())), r.ReadUInt64()));
            r.ReadEndArray();
        }

        public void ReadBanned(CborReader r) => banned.Add(new UserId(new PublicKey(r.ReadByteString())));

        public void ReadOverride(CborReader r)
        {
            r.ReadStartArray();
            overrides.Add((r.ReadTextString(), r.ReadTextString(), (RoomPermissions)r.ReadUInt32(), (RoomPermissions)r.ReadUInt32()));
            r.ReadEndArray();
        }

        public void ReadPersonal(CborReader r)
        {
            r.ReadStartArray();
            personal.Add((r.ReadTextString(), new UserId(new PublicKey(r.ReadByteString())), (RoomPermissions)r.ReadUInt32(), (RoomPermissions)r.ReadUInt32()));
            r.ReadEndArray();
        }

        public void ReadPeriod(CborReader r)
        {
            r.ReadStartArray();
            var list = new List<(ulong From, ulong Until)>();
            // A member listed twice is malformed: Add throws rather than merging the two.
            periods.Add(new UserId(new PublicKey(r.ReadByteString())), list);
            // The list is already in the dictionary, so the pairs appended here are visible
            // through that entry.
            ReadList(r, a =>
            {
                a.ReadStartArray(); list.Add((a.ReadUInt64(), a.ReadUInt64())); a.ReadEndArray();
            });
            r.ReadEndArray();
        }

        public void ReadRecord(CborReader r) => records.Add(Record(r.ReadByteString()));

        /// <summary>
        /// A saved record is held to what an Ownership event's record is held to: one that is for
        /// another room or fails its signature makes the whole snapshot malformed.
        /// </summary>
        private RoomOwnershipRecord Record(byte[] encoded) =>
            RoomOwnershipRecord.Decode(encoded) is var record && record.Room == roomState.Id && record.Verify()
                ? record
                : throw new FormatException("Ownership record not signed for this room.");

        public void ReadRemoval(CborReader r)
        {
            r.ReadStartArray();
            // A removal whose record fails the room or signature check throws, so one bad removal
            // rejects the whole snapshot.
            removals.Add(new RemovalEntry(Record(r.ReadByteString()), r.ReadInt64(), r.ReadBoolean(), r.ReadBoolean()));
            r.ReadEndArray();
        }

        public void ReadRemovedOwner(CborReader r)
        {
            r.ReadStartArray();
            var owner = new UserId(new PublicKey(r.ReadByteString()));
            // Written as raw bytes, held as hex strings again.
            var kept = new HashSet<string>();
            ReadList(r, a => kept.Add(Convert.ToHexString(a.ReadByteString())));
            // Like periods, an owner listed twice makes Add throw.
            removedOwners.Add(owner, kept);
            r.ReadEndArray();
        }

        public void ReadOwner(CborReader r) => owners.Add(new UserId(new PublicKey(r.ReadByteString())));

        public void ReadViewLoss(CborReader r)
        {
            r.ReadStartArray();
            viewLoss.Add((r.ReadTextString(), r.ReadUInt64()));
            r.ReadEndArray();
        }

        public void ReadPin(CborReader r)
        {
            r.ReadStartArray();
            // Reads the channel name, then the pin's bytes, the author key and the number, in that
            // order.
            pins.Add((r.ReadTextString(), new RoomPin(r.ReadByteString(), new UserId(new PublicKey(r.ReadByteString())), r.ReadUInt64())));
            r.ReadEndArray();
        }

        public void ReadControl(CborReader r)
        {
            r.ReadStartArray();
            controls.Add((new UserId(new PublicKey(r.ReadByteString())), new PublicKey(r.ReadByteString())));
            r.ReadEndArray();
        }

        public void ReadKeyMember(CborReader r)
        {
            r.ReadStartArray();
            // The author key comes first, then the member's bytes and its text.
            keyMembers.Add((new UserId(new PublicKey(r.ReadByteString())), new KeyMember(r.ReadByteString(), r.ReadTextString())));
            r.ReadEndArray();
        }
    }
}
