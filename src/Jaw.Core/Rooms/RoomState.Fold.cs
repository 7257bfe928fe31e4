using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Worktrees;

namespace Jaw.Core.Rooms;

/// <summary>The membership, roles, and permission overrides of a room. Determinism is
/// the whole point: two peers folding the same events into a room state must arrive at
/// the same permissions, or a malicious room is indistinguishable from a buggy one.
///
/// Events are folded in lamport order, tie-broken by event id, so two peers with the
/// same events in different arrival orders fold them in the same order.</summary>
public sealed partial class RoomState
{
    public IReadOnlyDictionary<(string Channel, UserId User), (RoomPermissions Allow, RoomPermissions Deny)> UserOverrides => _userOverrides;
    public IReadOnlySet<string> DeletedChannels => _deletedChannels;

    /// <summary>The capabilities a user holds in a channel, or in the room if none named.
    /// Non-members hold none; owners hold all.</summary>
    public RoomPermissions PermissionsOf(UserId user, string? channel = null)
    {
        // Membership is checked before ownership, so an owner who is not a member holds nothing.
        if (!_members.TryGetValue(user, out var mine)) return RoomPermissions.None;
        if (_ownerSet.Contains(user)) return RoomPermissions.All;
        var roles = new List<RoomRoleDefinition> { Everyone };
        roles.AddRange(mine.Select(id => _roles.GetValueOrDefault(id)).OfType<RoomRoleDefinition>());

        // Union of every held role's grants, including the implicit Everyone role; unknown role
        // ids are dropped by OfType.
        var overall = roles.Aggregate(RoomPermissions.None, (p, r) => p | r.Permissions);

        // SPECIFICITY: levels are listed from most to least specific:
        //   1. user-specific overrides in this channel
        //   2. ALL roles' combined grants in this channel
        //   3. the user's room-wide override
        //   4. the roles' own permissions
        // Each level's Allow and Deny silence the levels below it, so every explicit
        // decision made higher up is absolute.
        var layers = new List<(RoomPermissions Allow, RoomPermissions Except)>();

        // The empty channel name keys the user's room-wide override; a missing entry yields (None,
        // None), which adds nothing to Decide.
        var roomWide = _userOverrides.GetValueOrDefault(("", user));

        // User-specific overrides in this channel — HIGHEST.
        if (channel is { Length: > 0 } cu && _channels.Any(c => c.Id == cu))
            layers.Add(_userOverrides.GetValueOrDefault((cu, user)));

        // ALL roles' combined grants + denies in this channel.
        // One role's Allow outweighs another role's Deny of the same capability.
        if (channel is { Length: > 0 } cr && _channels.Any(c => c.Id == cr))
        {
            var allowAccum = RoomPermissions.None;
            var denyAccum = RoomPermissions.None;
            foreach (var r in roles)
                if (_overrides.TryGetValue((cr, r.Id), out var o))
                {
                    allowAccum |= o.Allow;
                    denyAccum |= o.Deny;
                }

            // Within this level a role's Allow beats another role's Deny, so any bit some role
            // allows is stripped from the deny mask before the level is added.
            layers.Add((allowAccum, (RoomPermissions)((uint)denyAccum & ~(uint)allowAccum)));
        }

        // The room-wide user override, then the roles' own permissions — LOWEST.
        layers.Add(roomWide);
        layers.Add((overall, RoomPermissions.None));

        // Administrator is judged on the room-wide levels alone, so no channel
        // override can grant it.
        var effective = Decide(new[] { roomWide, (overall, RoomPermissions.None) });
        if (effective.HasFlag(RoomPermissions.Administrator)) return RoomPermissions.All;

        // WORKTREE CONVENTION ("edit-in-place"): a channel with its own worktree grants its
        // participants file capability without any per-channel permission. An explicit
        // Deny at any level still wins, so this is a per-channel BASELINE the user may
        // withdraw, not a force.
        if (channel is { Length: > 0 } wc && _worktrees.ContainsKey(wc))
            layers.Add((RoomPermissions.EditFiles | RoomPermissions.DeleteFiles, RoomPermissions.None));

        // Voice convention: joining and speaking in a voice channel carries no separate
        // permission. An explicit Deny still wins, so a listen-only channel is a Deny of
        // Speak away.
        if (channel is { Length: > 0 } vc && _channels.Any(c => c.Id == vc && c.Kind == ChannelKind.Voice))
            layers.Add((RoomPermissions.Connect | RoomPermissions.Speak, RoomPermissions.None));

        var total = Decide(layers);

        // Whoever may send messages in a text channel may also embed apps there,
        // unless that is denied explicitly.
        if (total.HasFlag(RoomPermissions.SendMessages) && channel is { Length: > 0 } ch
            && _channels.Any(c => c.Id == ch && c.Kind == ChannelKind.Text))
        {
            // The EmbedApps grant is appended as the lowest level and the decision rerun, so an
            // explicit Deny of EmbedApps at any higher level still wins.
            var embedBase = layers.Append((RoomPermissions.EmbedApps, RoomPermissions.None)).ToArray();
            total = Decide(embedBase);
        }

        return total;
    }

    /// <summary>Walks the levels in order: each grants only what no earlier level
    /// allowed or denied.</summary>
    private static RoomPermissions Decide(IEnumerable<(RoomPermissions Allow, RoomPermissions Except)> levels)
    {
        var allow = RoomPermissions.None;
        var silenced = RoomPermissions.None;
        // A level's Allow counts only for bits no earlier level allowed or denied; then both its
        // Allow and Except silence those bits for every later level. Example: levels (Allow=Speak,
        // Except=None) then (Allow=None, Except=Speak) yield Speak, while the reverse order yields
        // None.
        foreach (var (a, x) in levels) { allow |= a & ~silenced; silenced |= a | x; }
        return allow;
    }

    public (RoomPermissions Allow, RoomPermissions Deny) UserOverrideFor(string channel, UserId user)
        => _userOverrides.GetValueOrDefault((channel, user));
    public bool Has(UserId user, RoomPermissions permission, string? channel = null)
        => (PermissionsOf(user, channel) & permission) == permission;
    /// <summary>The (allow, deny) override a role has in a channel.</summary>
    public (RoomPermissions Allow, RoomPermissions Deny) OverrideFor(string channel, string role)
        => _overrides.GetValueOrDefault((channel, role));

    /// <summary>The lamport from which a user may read the room: zero in a public room,
    /// otherwise the start of their current membership, otherwise the lamport of their
    /// pending invitation; null when they are entitled to nothing.</summary>
    public ulong? EntitledSince(UserId user)
    {
        if (Visibility == RoomVisibility.Public) return 0;
        // A member's start lamport counts only while they remain a member; a departed member falls
        // through to the invitation check.
        if (_since.TryGetValue(user, out var since) && _members.ContainsKey(user)) return since;
        if (_invited.Contains(user) && _invitedAt.TryGetValue(user, out var invitedAt)) return invitedAt;
        return null;
    }

    public static RoomState? Build(SealedObjectId room, IEnumerable<RoomEvent> events)
        => Build(room, events, (IReadOnlySet<UserId>?)null);

    public static RoomState? Build(SealedObjectId room, IEnumerable<RoomEvent> events, IReadOnlySet<UserId>? trustedOwners)
        => Build(room, events, trustedOwners, null);

    /// <summary>Folds a room's events into its state, or null when the room has no valid
    /// Create. Events a removed member issued outside the remover's knowledge are left out
    /// and the fold is repeated until that set stops changing.</summary>
    public static RoomState? Build(SealedObjectId room, IEnumerable<RoomEvent> events,
        IReadOnlySet<UserId>? trustedOwners, Func<RoomEvent, WorktreeSnapshotData>? worktreeData)
    {
        ArgumentNullException.ThrowIfNull(room);
        ArgumentNullException.ThrowIfNull(events);

        // Sorting by lamport then by id bytes gives every peer the same fold order regardless of
        // arrival order; duplicates by hex id are dropped first so the same event never folds
        // twice.
        var ordered = events
            .Where(e => e.Room == room)
            .Select(e => new Node(e, e.Id))
            .DistinctBy(n => n.Hex)
            .OrderBy(n => n.Event.Lamport)
            .ThenBy(n => n.Id, ByteOrder.Instance)
            .ToList();

        // Only a Create whose author and nonce derive to this room id counts, so a forged Create
        // for another room is ignored.
        var create = ordered.FirstOrDefault(n => n.Event.Kind == RoomEventKind.Create
            && SealedObjectId.Derive(n.Event.Author, n.Event.Nonce) == room);
        if (create is null) return null;

        // Direct and personal rooms are always private and have no channels.
        if (create.Event.RoomKind is RoomKind.Direct or RoomKind.Personal
            && (create.Event.Visibility != RoomVisibility.Private || create.Event.Channels.Count > 0))
            return null;

        var byId = ordered.ToDictionary(n => n.Hex);
        Dictionary<string, (byte[] Bytes, RoomEvent Event, List<Node> Parts)> snapshots = Snapshots(ordered);

        // When part of the history is missing, the newest snapshot by a trusted owner
        // stands in for it.
        (byte[] Bytes, RoomEvent Event, List<Node> Parts)? start = null;
        // A snapshot is used as the starting point only when some event names a parent absent from
        // this set, meaning part of the history is missing.
        if (snapshots.Count > 0
            && ordered.Any(n => n.Event.Prev.Any(p => !byId.ContainsKey(Convert.ToHexString(p)))))
        {
            // With no trusted owners supplied, only the room's creator is trusted to provide the
            // starting snapshot.
            IReadOnlySet<UserId> trusted = trustedOwners is { Count: > 0 }
                ? trustedOwners
                : new HashSet<UserId> { create.Event.Author };
            // Newest snapshot by lamport wins; ties are broken by snapshot id bytes so every peer
            // picks the same one.
            start = snapshots.Values
                .Where(s => trusted.Contains(s.Event.Author))
                .OrderByDescending(s => s.Event.Lamport)
                .ThenBy(s => s.Event.SnapshotId, ByteOrder.Instance)
                .Select(s => ((byte[], RoomEvent, List<Node>)?)s)
                .FirstOrDefault();
        }

        var late = new HashSet<string>();
        var state = Fold(create, ordered, late, byId, snapshots, start);
        // Excluding late events can change who is removed, which changes the late set; refolding
        // repeats until the set is stable, capped at eight passes.
        for (var pass = 0; pass < 8; pass++)
        {
            var next = state.LateEvents(byId);
            if (next.SetEquals(late)) break;
            late = next;
            state = Fold(create, ordered, late, byId, snapshots, start);
        }

        state.RebaseWorktrees(worktreeData);
        return state;
    }

    /// <summary>One causal pass over the ordered events, skipping the late ones. A trusted
    /// snapshot, when given and valid, replaces the history it covers.</summary>
    private static RoomState Fold(Node create, List<Node> ordered, HashSet<string> late,
        Dictionary<string, Node> byId,
        Dictionary<string, (byte[] Bytes, RoomEvent Event, List<Node> Parts)> snapshots,
        (byte[] Bytes, RoomEvent Event, List<Node> Parts)? start)
    {
        var state = new RoomState(create.Event);
        state.Accept(create);

        Dictionary<PublicKey, ulong>? coverage = null;
        var covered = new HashSet<string>(StringComparer.Ordinal);
        // A snapshot whose coverage cannot be read, that fails to restore, or whose author is not
        // an owner after restore is discarded, and the fold restarts from a fresh Create-only
        // state.
        if (start is { } snapshot && Coverage(snapshot.Bytes) is { } startCoverage)
        {
            if (state.RestoreSnapshot(snapshot.Bytes, true) && state.IsOwner(snapshot.Event.Author))
            {
                coverage = startCoverage;
                covered.UnionWith(snapshot.Parts.Select(p => p.Hex));
                state.StartedFromSnapshot = true;
                state.NoteApplied(snapshot.Event, startCoverage, snapshot.Parts);
            }
            else
            {
                state = new RoomState(create.Event);
                state.Accept(create);
            }
        }

        var partsSeen = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var n in ordered.Where(n => !ReferenceEquals(n, create)))
        {
            if (late.Contains(n.Hex)) continue;

            // Events inside the snapshot's coverage are already reflected in restored state; only
            // message kinds the pre-base check allows are reapplied, and all are marked accepted.
            if (coverage != null && Covers(coverage, covered, n))
            {
                state.NoteWorktree(n.Event, true);
                if (RoomSeal.IsMessageKind(n.Event.Kind) && state.AllowsBeforeBase(n.Event))
                    state.Apply(n.Event);
                state.Accept(n);
            }
            else if (n.Event.Kind == RoomEventKind.Snapshot)
            {
                state.FoldSnapshotPart(n, byId, snapshots, partsSeen);
            }
            else
            {
                state.NoteWorktree(n.Event, false);
                if (state.Allows(n.Event))
                {
                    state.Apply(n.Event);
                    state.Accept(n);
                }
            }
        }

        return state;
    }

    /// <summary>Takes in one part of an owner's snapshot. Once every part has arrived the
    /// snapshot is restored, and the accepted state events it does not cover are applied
    /// again on top of it.</summary>
    private void FoldSnapshotPart(Node n, Dictionary<string, Node> byId,
        Dictionary<string, (byte[] Bytes, RoomEvent Event, List<Node> Parts)> snapshots,
        Dictionary<string, int> partsSeen)
    {
        if (!IsOwner(n.Event.Author)) return;
        Accept(n);

        var key = SnapshotKey(n.Event);
        partsSeen[key] = partsSeen.GetValueOrDefault(key) + 1;
        // The snapshot is restored only when the count of parts seen equals its part count, so it
        // is applied at most once per fold.
        if (!snapshots.TryGetValue(key, out var snapshot) || partsSeen[key] != snapshot.Parts.Count) return;

        var coverage = Coverage(snapshot.Bytes);
        if (coverage is null || !RestoreSnapshot(snapshot.Bytes, false)) return;

        NoteApplied(snapshot.Event, coverage, snapshot.Parts);
        var covered = snapshot.Parts.Select(p => p.Hex).ToHashSet(StringComparer.Ordinal);
        // Iterates a copy because Apply may change the accepted list; state events outside the
        // snapshot's coverage are reapplied on top so the restore does not erase them.
        foreach (var accepted in _accepted.ToList())
        {
            if (!Covers(coverage, covered, accepted)
                && accepted.Event.Kind is not (RoomEventKind.Create or RoomEventKind.Snapshot)
                && RoomSeal.IsStateKind(accepted.Event.Kind) && Allows(accepted.Event))
                Apply(accepted.Event);
        }
    }

    /// <summary>Power events a removed member issued no later than their removal but
    /// outside its causal past: the remover could not have seen them, so the next fold
    /// leaves them out.</summary>
    private HashSet<string> LateEvents(Dictionary<string, Node> byId)
    {
        var late = new HashSet<string>();
        var powerByAuthor = byId.Values
            .Where(n => IsPowerEvent(n.Event.Kind))
            .ToLookup(n => n.Event.Author);

        foreach (var (removal, subjects) in _removals)
        {
            HashSet<string>? past = null;
            foreach (var subject in subjects)
                foreach (var n in powerByAuthor[subject])
                {
                    // Events after the removal, and the removal itself, are never late; the causal
                    // past is computed lazily, only when a candidate exists.
                    if (n.Event.Lamport > removal.Lamport || ReferenceEquals(n.Event, removal)) continue;
                    past ??= CausalPast(removal, byId);
                    if (!past.Contains(n.Hex)) late.Add(n.Hex);
                }
        }

        return late;
    }

    /// <summary>The ids of every ancestor of an event reachable through its parents.</summary>
    private static HashSet<string> CausalPast(RoomEvent e, Dictionary<string, Node> byId)
    {
        var past = new HashSet<string>();
        var queue = new Queue<RoomEvent>();
        queue.Enqueue(e);
        while (queue.Count > 0)
        {
            foreach (var parent in queue.Dequeue().Prev)
            {
                var hex = Convert.ToHexString(parent);
                // Each parent is visited once; parents missing from the known set are still
                // recorded but not expanded.
                if (past.Add(hex) && byId.TryGetValue(hex, out var node))
                    queue.Enqueue(node.Event);
            }
        }

        return past;
    }

    /// <summary>Records a removal event with the non-owners it removed.</summary>
    private void Removed(RoomEvent e, IEnumerable<UserId> subjects)
    {
        // Owners are never recorded as removed, so their power events are never marked late.
        var removed = subjects.Where(u => !_ownerSet.Contains(u)).ToHashSet();
        if (removed.Count > 0) _removals.Add((e, removed));
    }

    /// <summary>The members holding a role; everyone holds "everyone".</summary>
    private IEnumerable<UserId> HoldersOf(string role)
        => role == "everyone"
            ? _members.Keys
            : _members.Where(m => m.Value.Contains(role)).Select(m => m.Key);

    public Jaw.Core.Identity.UserId? DirectPartner { get; private set; }
    /// <summary>The room's agreed settings, by key.</summary>
    public IReadOnlyDictionary<string, byte[]> Settings
        => _settings.ToDictionary(s => s.Key, s => s.Value.Payload, StringComparer.Ordinal);

    /// <summary>A personal room admits only its creator's own events: leaving,
    /// deliveries, settings, and control keys for the creator herself.</summary>
    private bool AllowsPersonal(RoomEvent e)
    {
        // Both conditions are required: events by the creator after she has left are refused.
        var own = e.Author == Creator && _members.ContainsKey(e.Author);
        if (!own) return false;
        return e.Kind switch
        {
            RoomEventKind.Leave or RoomEventKind.Delivery or RoomEventKind.Setting => true,
            RoomEventKind.ControlKey => e.Target == Creator, // my own keys only
            _ => false,
        };
    }

    /// <summary>A direct room is a conversation between its creator and the one partner
    /// she invites; only the events below are allowed in it.</summary>
    private bool AllowsDirect(RoomEvent e)
    {
        var from = e.Author;
        var fromIn = _members.ContainsKey(from);
        switch (e.Kind)
        {
            // How a Direct room admits its partner: the creator invites, once, someone
            // who is neither herself nor banned, and Join below is the other half.
            case RoomEventKind.Invite:
                // DirectPartner being null limits the room to a single invitation ever.
                return from == Creator && fromIn && DirectPartner is null
                    && e.Target is { } dt && dt != Creator && !_banned.Contains(dt);
            // Accepting. Only the invited partner, and only once — `_periods` covers
            // anyone who has joined and gone, so a rejoin is refused.
            case RoomEventKind.Join:
                // A partner with any membership period on record is refused, so leaving ends the
                // conversation for good.
                return !fromIn && DirectPartner == from
                    && !_periods.ContainsKey(from) && !_banned.Contains(from);
            case RoomEventKind.Leave:
                return fromIn;
            // Copies only from a member, and only into a channel of the room.
            case RoomEventKind.SealedCopies:
                return fromIn && _channels.Any(c => c.Id == e.Channel);
            case RoomEventKind.Delivery:
                return fromIn;
            // A member holding Kick may set the control key of herself or of a Kick
            // holder she outranks, while the room holds fewer than MaxControlKeys such keys.
            case RoomEventKind.ControlKey:
                return Has(from, RoomPermissions.Kick)
                    && e.Target is { } ck && _members.ContainsKey(ck) && Has(ck, RoomPermissions.Kick)
                    && (ck == from || Outranks(from, ck))
                    && (_controlKeys.ContainsKey(ck)
                        || _controlKeys.Keys.Count(u => Has(u, RoomPermissions.Kick)) < MaxControlKeys);
            default:
                return false;
        }
    }
}
