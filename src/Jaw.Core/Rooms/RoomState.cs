using static System.Convert;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.NodeApps;
using Jaw.Core.Objects;
using Jaw.Core.Worktrees;

namespace Jaw.Core.Rooms;

/// <summary>The room as anyone who holds the key sees it (§8.7): settings, channels, roles, the replayed conversation. A class rather than a record — the components may rebuild a room as new events arrive — but its content is pure: given the creation event and the graph, any two holders compute it identically, and that is the whole point.</summary>
public sealed partial class RoomState
{
    /// <summary>The most rounds of late delivery the DAG reorders over (§8.7). Further back means lost, and the gap is the event-log layer's problem (§4.10), not the conversation's; the cap bounds the work this class can be made to do.</summary>
    public const int MaxLateRounds = 8;

    private List<UserId> _seniority;

    /// <summary>
    /// Each removal is stored with the set of users already visited for it.
    /// </summary>
    private readonly List<(RoomEvent Removal, HashSet<UserId> Visited)> _removals = [];

    // The room as it currently is, and how it got here.
    private readonly Dictionary<UserId, IReadOnlySet<string>> _members = [];
    /// <summary>
    /// Role ids are compared ordinally, so lookups do not depend on culture and every holder
    /// matches the same way.
    /// </summary>
    private readonly Dictionary<string, RoomRoleDefinition> _roles = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Channel, string Role), (RoomPermissions Allow, RoomPermissions Deny)> _overrides = [];
    private readonly Dictionary<(string Channel, UserId User), (RoomPermissions Allow, RoomPermissions Deny)> _userOverrides = [];
    private readonly HashSet<UserId> _invited = [];
    private readonly Dictionary<UserId, ulong> _since = [];      // content at or above gets through
    private readonly Dictionary<UserId, ulong> _invitedAt = [];  // invite or join of a banned user; cleared by unban
    private readonly List<RoomChannel> _channels = [];
    /// <summary>
    /// A deleted id stays in this set, so a later event cannot bring the channel back.
    /// </summary>
    private readonly HashSet<string> _deletedChannels = new(StringComparer.Ordinal);  // a deleted channel stays deleted
    private readonly Dictionary<string, ulong> _viewLoss = new(StringComparer.Ordinal);   // per text channel: a miss at or above gets through
    private readonly Dictionary<string, Worktree> _worktrees = new(StringComparer.Ordinal);
    // The accepted worktree records, by channel. The convergence value is the pure function of the set (§8.26.1).
    private readonly Dictionary<string, List<WorktreeLogEntry>> _worktreeLog = new(StringComparer.Ordinal);

    // The worktree snapshot claims, by channel. The claim is concurrent; the resolution below is the pure function of the set (§8.26).
    private readonly Dictionary<string, List<RoomEvent>> _worktreeSnapshots = new(StringComparer.Ordinal);
    // The anchors, by channel. Concurrent; the pure resolution is the function of what they cover (§8.26.9).
    private readonly Dictionary<string, List<RoomEvent>> _snapshotChecks = new(StringComparer.Ordinal);
    // The anchors already used to cut a record. Canceled at fold, in scan order, so a replica missing the later anchor still cuts at the earlier one (§8.26.9).
    private readonly Dictionary<string, RoomEvent> _worktreeBase = new(StringComparer.Ordinal);
    private readonly List<RoomMessage> _messages = [];
    /// <summary>
    /// This maps each event id, in hex, to its position in _messages.
    /// </summary>
    private readonly Dictionary<string, int> _messageIndex = [];
    private readonly List<RoomInteraction> _interactions = [];
    private readonly Dictionary<string, List<RoomPin>> _pins = new(StringComparer.Ordinal);
    private readonly HashSet<UserId> _banned = [];

    // §8.33: control keys as their holders announced them this epoch. A dictionary, so a second claim is local to every holder rather than racing.
    private readonly Dictionary<UserId, PublicKey> _controlKeys = [];

    // §8.35: the key membership, by epoch. Every members-only send names its epoch, and the reader finds the authorising set at that epoch here rather than at "now": a retroactive invite or removal does not change an old message, because its key never existed.
    private readonly Dictionary<UserId, KeyMember> _keyMembers = [];

    public const int MaxKeyMembers = 4096;
    public const int MaxControlKeys = 32;

    // Every applied change-carrier, in application order — settings, channels, and the bound-set opens — each with the change-set it carries, for the end-of-fold operator (§8.26.6). A fixture reshapes the room, so its replay candidates enter this walk when applied.
    private readonly List<AppliedSnapshot> _applied = [];

    // The accepted graph, by hash, so the positions can be recomputed when it grows.
    private readonly List<Node> _accepted = [];
    private readonly HashSet<string> _acceptedIds = new(StringComparer.Ordinal);

    // The ownership chain (§8.32). Records are kept whole because the proof builder needs their signatures, not just their meaning. Everything below is derived from them and recomputed every fold, like the rank operators: the authority must not replay on incremental state.
    private readonly HashSet<UserId> _ownerSet = [];
    private readonly List<RoomOwnershipRecord> _grants = [];
    private readonly List<RoomOwnershipRecord> _ownershipRecords = [];
    private readonly Dictionary<string, RemovalEntry> _ownerRemovals = new(StringComparer.Ordinal);
    private readonly Dictionary<UserId, HashSet<string>> _removedOwners = [];
    private readonly Dictionary<UserId, RoomOwnershipRecord> _removedBy = [];
    private readonly Dictionary<UserId, RoomOwnershipLog.Comeback> _returned = [];
    
    public byte[] Picture { get; private set; } = [];
    private readonly Dictionary<string, RoomEvent> _settings = new(StringComparer.Ordinal);

    /// <summary>Who was in at each moment, as half-open intervals of lamport (§8.34). A banned member's proved record is their departure: content counts through it, nothing past it. Snapshot-aware (§8.34.5): every format-6 snapshot carries the participation per member, so the record rebases with the settings.</summary>
    private readonly Dictionary<UserId, List<(ulong Begin, ulong End)>> _periods = [];
    public const int MaxPeriods = 16;

    private RoomState(RoomEvent create)
    {
        Id = create.Room;
        Creator = create.Author;
        CreationNonce = create.Nonce;
        Kind = create.RoomKind;
        Visibility = create.Visibility;
        Name = create.Name;
        Topic = create.Topic;
        Description = create.Description;
        Tags = create.Tags;
        // SentAt is in Unix milliseconds.
        CreatedAt = DateTimeOffset.FromUnixTimeMilliseconds(create.SentAt);
        _members[create.Author] = NoRoles;
        _ownerSet.Add(create.Author);
        // Zero means all of the creator's content gets through from the start.
        _since[create.Author] = 0;
        // The creator's participation opens as a single interval at lamport zero.
        _periods[create.Author] = [(0, 0)];
        // The everyone role is always present, so Everyone can index it directly.
        _roles["everyone"] = RoomRoleDefinition.DefaultEveryone;
        // A single-channel room always has exactly one "main" channel, whatever the creation event
        // lists. A multi-channel room with no listed channels falls back to one "main" called
        // "general".
        if (Kind == RoomKind.SingleChannel || create.Channels.Count == 0)
            _channels.Add(new RoomChannel("main", Kind == RoomKind.SingleChannel ? "chat" : "general", "", ChannelKind.Text, null, SessionMode.Room));
        else
            _channels.AddRange(create.Channels.DistinctBy(static c => c.Id));
    }

    public SealedObjectId Id { get; }
    public UserId Creator { get; }

    /// <summary>What keeps address-only private rooms at different addresses under one configuration.</summary>
    public byte[] CreationNonce { get; }
    public RoomKind Kind { get; }
    public RoomVisibility Visibility { get; }
    public string Name { get; private set; }
    public string Topic { get; private set; }
    public string Description { get; private set; }
    public IReadOnlyList<string> Tags { get; private set; }
    public DateTimeOffset CreatedAt { get; }
    public IReadOnlyDictionary<UserId, IReadOnlySet<string>> Members => _members;
    public IReadOnlySet<UserId> Invited => _invited;
    public IReadOnlyList<RoomChannel> Channels => _channels;
    /// <summary>
    /// The everyone role is left out. Ties on position are broken by id in ordinal order, so the
    /// order is the same on every holder.
    /// </summary>
    public IReadOnlyList<RoomRoleDefinition> Roles =>
        _roles.Values.Where(static r => r.Id != "everyone")
            .OrderByDescending(static r => r.Position).ThenBy(static r => r.Id, StringComparer.Ordinal).ToList();
    public RoomRoleDefinition Everyone => _roles["everyone"];
    /// <summary>
    /// Deleted messages stay in _messages so the positions in _messageIndex remain valid. Only this
    /// view and Message filter them out.
    /// </summary>
    public IReadOnlyList<RoomMessage> Messages => _messages.Where(static m => !m.Deleted).ToList();
    public IReadOnlySet<UserId> Banned => _banned;
    public IReadOnlyList<RoomInteraction> Interactions => _interactions;

    /// <summary>The lamport clock, to fail forward after syncing (§3.4); witnessed removals included, so a replica built from the removals themselves lifts its clock past them.</summary>
    public ulong Lamport { get; private set; }

    /// <summary>The lamport of the newest removal applied, signed or witnessed (§8.25.2); zero with none. A removal the local clock has moved past — and so left out of Heads (§8.7) — has nothing above it, which is the publisher's all-clear signal.</summary>
    public ulong LastRemovalLamport { get; private set; }

    /// <summary>Accepted events referenced by no other accepted one — publish these.</summary>
    public IReadOnlyList<byte[]> Heads
    {
        get
        {
            // Prev holds raw ids, so they are hex-encoded to compare them with the node hex keys.
            // A head is an accepted event that no other accepted event lists as a predecessor.
            var referenced = _accepted.SelectMany(static n => n.Event.Prev).Select(Convert.ToHexString).ToHashSet(StringComparer.Ordinal);
            // Capped (§8.7): the columns only want a few, and an uncapped answer is the cost any sender could force.
            return _accepted.Where(n => !referenced.Contains(n.Hex)).Take(4).Select(static n => n.Id).ToList();
        }
    }

    /// <summary>The power kinds (§8.9.3): gated by the member's effective permissions.</summary>
    public static bool IsPowerEvent(RoomEventKind kind) => kind is
        RoomEventKind.Invite or RoomEventKind.Kick or RoomEventKind.Update or
        RoomEventKind.CreateChannel or RoomEventKind.Delete or RoomEventKind.Ban or RoomEventKind.Unban or
        RoomEventKind.UpsertRole or RoomEventKind.DeleteRole or RoomEventKind.SetChannelPermissions or
        RoomEventKind.AssignRoles or RoomEventKind.SetUserPermissions or RoomEventKind.UpdateChannel or
        RoomEventKind.DeleteChannel or RoomEventKind.Ownership or RoomEventKind.Snapshot or
        RoomEventKind.AddChannel or RoomEventKind.SetPicture or RoomEventKind.PinMessage or
        RoomEventKind.ControlKey or RoomEventKind.InviteKey;

    public const int MaxPinsPerChannel = 50;

    /// <summary>
    /// Pins of a channel that no longer exists read as empty. Otherwise the stored list is returned
    /// in reverse order.
    /// </summary>
    public IReadOnlyList<RoomPin> Pins(string channel) =>
        Channels.Any(c => c.Id == channel) && _pins.TryGetValue(channel, out var l)
            ? l.AsEnumerable().Reverse().ToList() : [];
    /// <summary>
    /// Ids are compared byte for byte, because two arrays with the same content are different
    /// references.
    /// </summary>
    public bool IsPinned(string channel, byte[] message) =>
        _pins.TryGetValue(channel, out var l) && l.Any(p => p.Message.AsSpan().SequenceEqual(message));

    public Worktree? Worktree(string channel) => _worktrees.GetValueOrDefault(channel);
    public RoomChannel? Channel(string channel) => _channels.FirstOrDefault(c => c.Id == channel);
    /// <summary>
    /// A deleted message resolves to null here, just as an unknown id does.
    /// </summary>
    public RoomMessage? Message(byte[] eventId) =>
        _messageIndex.TryGetValue(ToHexString(eventId), out var i) && !_messages[i].Deleted ? _messages[i] : null;

    /// <summary>The prior message a component-message pick gathers from (§8.14), returned with the matched component; null unless the target is a live component message by someone else, the component exists, and the pick is one it offers.</summary>
    private (RoomMessage Message, MessageComponent Component)? InteractionTarget(RoomEvent e)
    {
        // The pick must target a live component message by someone other than the picker, name one
        // of its components, and carry a value that component accepts.
        if (Message(e.TargetEvent) is { Event.Kind: RoomEventKind.ComponentMessage } target
            && target.Author != e.Author
            && target.Event.Components.FirstOrDefault(c => c.Id == e.Name) is { } component
            && component.Accepts(e.Text))
            return (target, component);
        return null;
    }
    public RoomRoleDefinition? Role(string id) => _roles.GetValueOrDefault(id);
    public bool IsMember(UserId user) => _members.ContainsKey(user);
    /// <summary>
    /// Holding ownership is not enough on its own: an owner who is no longer a member does not
    /// count as one, and is not ranked as one either.
    /// </summary>
    public bool IsOwner(UserId user) => _ownerSet.Contains(user) && _members.ContainsKey(user);

    // The ownership accessors (§8.32): a seniority list the walk reads, plus what the components need beyond that — the award records a client proves with (§8.32.5), and the info views that show who gave an award and where the award stands.
    public IReadOnlyList<UserId> Owners => Seniority.Where(_ownerSet.Contains).ToList();

    /// <summary>Every ownership assertion seen on this device, live or superseded: the info views' grant history, a client's own clock, and the mutual recognition a channel's binding rode on (§8.32.6).</summary>
    public IReadOnlyList<RoomOwnershipRecord> OwnershipRecords => _ownershipRecords;

    /// <summary>The records that prove this owner today (§8.32.5); null when the walk counts none. A returned owner's proof starts at their comeback grant, not their first one.</summary>
    public IReadOnlyList<RoomOwnershipRecord>? OwnershipProof(UserId owner)
    {
        if (!_ownerSet.Contains(owner)) return null;
        var proof = new List<RoomOwnershipRecord>();
        var seen = new HashSet<UserId>();
        var u = owner;
        // The walk goes from the owner back to the creator. The seen set ends the loop if grants
        // ever point round in a cycle. If any link has no counting grant, the whole proof is null
        // rather than partial.
        while (u != Creator && seen.Add(u))
        {
            var returned = _returned.ContainsKey(u);
            // A returned owner may only be proved by a return grant. Among the grants that count,
            // the most senior author wins, and among that author's grants the latest wins, so
            // every holder picks the same record.
            var record = _grants
                .Where(g => g.Target == u && (!returned || RoomOwnershipLog.IsReturn(g))
                    && RoomOwnershipLog.Counts(g, _removedOwners, _returned))
                .OrderBy(g => Seniority.IndexOf(g.Author)).ThenByDescending(static g => g.At)
                .FirstOrDefault();
            if (record is null) return null;
            // Each record is inserted at the front, so the finished proof reads from the creator's
            // grant down to the owner's own.
            proof.Insert(0, record);
            u = record.Author;
        }
        return proof;
    }

    /// <summary>
    /// Role ids that have no definition are dropped, and the rest are returned highest position
    /// first.
    /// </summary>
    public IReadOnlyList<RoomRoleDefinition> RolesOf(UserId user) =>
        !_members.TryGetValue(user, out var ids) ? Array.Empty<RoomRoleDefinition>() :
        ids.Select(id => _roles.GetValueOrDefault(id)).OfType<RoomRoleDefinition>().OrderByDescending(static r => r.Position).ToList();

    /// <summary>The highest nonzero color among the roles (highest position wins), 0 when none colors.</summary>
    public uint ColorOf(UserId user) => RolesOf(user).FirstOrDefault(static r => r.Color != 0)?.Color ?? 0;

    /// <summary>The highest role position a member holds (§8.9.5); an owner outranks every role.</summary>
    public int Rank(UserId user) => IsOwner(user) ? int.MaxValue : _members.ContainsKey(user)
        ? RolesOf(user).Select(static r => r.Position).DefaultIfEmpty().Max() : -1;

    // The encryption epoch (§8.35).
    /// <summary>Who holds the epoch, recording how they came to hold it (§8.35.2): the creator from creation, everyone else from a grant chaining to them.</summary>
    public IReadOnlyDictionary<UserId, KeyMember> KeyMembers => _keyMembers;
    /// <summary>
    /// Key membership is separate from room membership. A member without a grant is not a key
    /// member, and the reverse can also hold.
    /// </summary>
    public bool IsKeyMember(UserId user) => _keyMembers.ContainsKey(user);

    // The control keys and the control tier (§8.33.3–4).
    /// <summary>The announced control keys, across all epochs: every signature is checked against the author's own key regardless, so an old announcement cannot be spoofed.</summary>
    public IReadOnlyDictionary<UserId, PublicKey> ControlKeys => _controlKeys;

    /// <summary>Who is currently named to sign control — pin, logout, recovery, whole-room control (§8.33.3): members with Kick, most senior control tier first, capped at the control-key limit. The clamp is the UI's; a forged announcement still fails its control check.</summary>
    public IReadOnlyList<UserId> ControlHolders => _members.Keys
        .Where(u => Has(u, RoomPermissions.Kick))
        .OrderBy(ControlTier).ThenBy(static u => u.ToString(), StringComparer.Ordinal)
        .Take(MaxControlKeys).ToList();

    /// <summary>The slot a control holder is counted at (§8.33.3): owners first, by how long they have held the room (§8.32.7), then admins, then everyone else by rank. Lower is more senior.</summary>
    public const uint AdminTier = 64;
    /// <summary>
    /// Owners take their seniority index (0, 1, ...), admins take 64, and everyone else takes 65
    /// plus (int.MaxValue − rank), so a higher rank gives a lower tier. A rank of 10 gives 65 +
    /// 2147483637 = 2147483702. A non-member's −1 rank is clamped to 0 and gives 2147483712, which
    /// still fits in a uint. An owner missing from the seniority list is clamped to slot 0.
    /// </summary>
    public uint ControlTier(UserId user) => IsOwner(user)
        ? (uint)Math.Max(0, Seniority.IndexOf(user))
        : IsAdmin(user) ? AdminTier
        : (uint)(AdminTier + 1 + (int.MaxValue - Math.Max(0, Rank(user))));

    public const string RoomWide = "";
    private const RoomPermissions Post = RoomPermissions.SendMessages | RoomPermissions.ViewChannel;

    /// <summary>
    /// Older formats keep their own constants so they can still be recognised when parsing.
    /// </summary>
    public const int SnapshotFormat = 6;            // §8.34: + Participation — per member, the period record reads in the snapshot's lamport space. Format 5 still parses and rebases the pre-retro case.
    public const int SnapshotFormatWithKeyMembers = 5;
    public const int SnapshotFormatWithControls = 4;
    public const int SnapshotFormatWithPins = 3;
    const int SnapshotFormatWithoutPins = 2;
    /// <summary>
    /// With 64 parts of 30 KiB each, a snapshot carries at most 1,966,080 bytes.
    /// </summary>
    public const int SnapshotPartBytes = 30 * 1024;
    public const int MaxSnapshotParts = 64;
    private const int MaxAssembled = 8;
}
