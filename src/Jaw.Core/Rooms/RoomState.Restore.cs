using System.Formats.Cbor;
using Jaw.Core.Links;

namespace Jaw.Core.Rooms;

public sealed partial class RoomState
{
    /// <summary>
    /// Replaces the room's state with what <see cref="CaptureSnapshot"/> wrote; false, with
    /// nothing changed, when the bytes are malformed. The ownership is replayed from the signed
    /// records either way. A trusted snapshot stands in for history this replica lacks, so what
    /// it says the records came to (removals, removed owners, owners) is taken as written.
    /// </summary>
    private bool RestoreSnapshot(byte[] snapshot, bool trusted)
    {
        var s = new RoomStateRestore { roomState = this };
        try
        {
            CborReader r = new(snapshot, CborConformanceMode.Canonical);
            var length = r.ReadStartArray();
            var format = r.ReadInt32();
            // Formats 2 to 4 have 24 to 26 items; 5 and 6 both carry all 27.
            if (format is < SnapshotFormatWithoutPins or > SnapshotFormat
                || length != Math.Min(format, SnapshotFormatWithKeyMembers) + 22) return false;
            var lamport = r.ReadUInt64();
            var (name, topic, description) = (r.ReadTextString(), r.ReadTextString(), r.ReadTextString());
            ReadList(r, s.ReadTag);
            ReadList(r, s.ReadChannel);
            ReadList(r, s.ReadDeleted);
            ReadList(r, s.ReadRole);
            ReadList(r, s.ReadMember);
            ReadList(r, s.ReadInvited);
            ReadList(r, s.ReadBanned);
            ReadList(r, s.ReadOverride);
            ReadList(r, s.ReadPersonal);
            ReadList(r, s.ReadPeriod);
            ReadList(r, s.ReadRecord);
            ReadList(r, s.ReadRemoval);
            ReadList(r, s.ReadRemovedOwner);
            ReadList(r, s.ReadOwner);
            ReadList(r, s.ReadViewLoss);
            var (lastRemoval, lastInvite) = (r.ReadUInt64(), r.ReadUInt64());
            r.SkipValue(); // the coverage, which Coverage reads
            var picture = r.ReadByteString();
            if (length > 24) ReadList(r, s.ReadPin);
            if (length > 25) ReadList(r, s.ReadControl);
            if (length > 26) ReadList(r, s.ReadKeyMember);
            r.ReadEndArray();
            // Everything that can fail is done before the first field changes: ToDictionary
            // refuses an entry listed twice.
            var roles = s.roles.ToDictionary(x => x.Id, StringComparer.Ordinal);
            var members = s.members.ToDictionary(m => m.Item1);
            var invited = s.invited.ToDictionary(i => i.Item1, i => i.Item2);
            var overrides = s.overrides.ToDictionary(o => (o.Item1, o.Item2), o => (o.Item3, o.Item4));
            var personal = s.personal.ToDictionary(o => (o.Item1, o.Item2), o => (o.Item3, o.Item4));
            var viewLoss = s.viewLoss.ToDictionary(v => v.Channel, v => v.Floor);
            var controls = s.controls.ToDictionary(c => c.Author, c => c.Device);
            var keyMembers = s.keyMembers.ToDictionary(k => k.Author, k => k.Member);
            var removals = s.removals.ToDictionary(x => Convert.ToHexString(x.Record.Id));
            if (r.BytesRemaining != 0 || !roles.ContainsKey(RoomRoleDefinition.Everyone)) return false;

            (Name, Topic, Description, Tags, Picture) = (name, topic, description, s.tags, picture);
            (LastRemovalLamport, LastPrivateInviteLamport) = (lastRemoval, lastInvite);
            Lamport = Math.Max(Lamport, lamport);
            _channels.Clear(); _channels.AddRange(s.channels);
            _deletedChannels.Clear(); _deletedChannels.UnionWith(s.deleted);
            Refill(_roles, roles);
            Refill(_members, members.ToDictionary(m => m.Key, m => (IReadOnlySet<string>)m.Value.Item2));
            Refill(_since, members.ToDictionary(m => m.Key, m => m.Value.Item3));
            _invited.Clear(); _invited.UnionWith(invited.Keys);
            Refill(_invitedAt, invited);
            _banned.Clear(); _banned.UnionWith(s.banned);
            Refill(_overrides, overrides);
            Refill(_userOverrides, personal);
            Refill(_periods, s.periods);
            Refill(_viewLoss, viewLoss);
            _pins.Clear();
            foreach (var (channel, pin) in s.pins)
                (_pins.TryGetValue(channel, out var list) ? list : _pins[channel] = []).Add(pin);
            Refill(_controlKeys, controls);
            Refill(_keyMembers, keyMembers);
            ReplayOwnership(s.records);
            if (trusted)
            {
                Refill(_ownerRemovals, removals);
                Refill(_removedOwners, s.removedOwners);
                _ownerSet.Clear(); _ownerSet.UnionWith(s.owners);
            }
            // One worktree per worktree channel, as after AddChannel.
            SyncWorktrees();
            return true;
        }
        catch (Exception e) when (e is CborContentException or OverflowException or InvalidOperationException or ArgumentException or FormatException)
        {
            return false;
        }
    }

    private static void Refill<TKey, TValue>(Dictionary<TKey, TValue> into, Dictionary<TKey, TValue> from) where TKey : notnull
    {
        into.Clear();
        foreach (var (key, value) in from) into[key] = value;
    }

    /// <summary>
    /// Whether a message-kind event inside a trusted snapshot's coverage is applied on top of it.
    /// The permissions it was judged by went with the history behind the snapshot, so it counts
    /// when its author was a member at its lamport and what it points at still holds as
    /// <see cref="Allows"/> checks it; worktree events get the full rights their log entry gets.
    /// Direct and personal rooms keep no messages.
    /// </summary>
    private bool AllowsBeforeBase(RoomEvent e) =>
        Kind is not (RoomKind.Direct or RoomKind.Personal) && WasMember(e.Author, e.Lamport) && e.Kind switch
        {
            RoomEventKind.Edit or RoomEventKind.LinkPreview => Message(e.TargetEvent) is { } target
                && target.Author == e.Author
                && target.Event.Kind is RoomEventKind.Message or RoomEventKind.ComponentMessage or RoomEventKind.FileMessage
                && (e.Kind == RoomEventKind.Edit ? e.Text.Length > 0 : LinkPreview.AllAppearIn(e.Links, target.Text)),
            RoomEventKind.Delete => Message(e.TargetEvent) is { } deleted
                && (deleted.Author == e.Author || Outranks(e.Author, deleted.Author)),
            RoomEventKind.Interaction => InteractionTarget(e) is not null,
            RoomEventKind.Reaction or RoomEventKind.Annotation => Message(e.TargetEvent) is not null,
            RoomEventKind.WorktreeChange => _worktrees.GetValueOrDefault(e.Channel) is { } tree
                && tree.Accepts(e.Change!, true, true, true),
            RoomEventKind.TextEdit or RoomEventKind.TextSplit => _worktrees.GetValueOrDefault(e.Channel) is { } tree
                && tree.AcceptsTextEdit(e.FileItem, e.TargetEvent, true, true),
            RoomEventKind.VersionLabel => _worktrees.GetValueOrDefault(e.Channel) is { } tree
                && tree.AcceptsLabel(e.FileItem, true, true),
            RoomEventKind.WorktreeSnapshot => _worktrees.ContainsKey(e.Channel),
            RoomEventKind.SnapshotCheck => WorktreeSnapshots(e.Channel)
                .Any(s => s.Id.AsSpan().SequenceEqual(e.TargetEvent) && s.Author != e.Author),
            RoomEventKind.SealedCopies => false,
            _ => true,
        };
}
