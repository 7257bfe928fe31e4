using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;
using Jaw.Core.Worktrees;

namespace Jaw.Client.UI.Messaging;

/// <summary>
/// Cached, normally-thin knowledge of a shared room. Per Room Architecture, a client holds no
/// room data by default: keys (the Keychain), layout (the Notebook), and one ephemeral state
/// cache. The heavy per-room collections get their own cache tier:
/// - <see cref="Events"/>/<see cref="Locked"/> are populated only for
///   <see cref="RoomListInfo.RecentShaHistoryOpen"/> rooms, the collections loaded over `sha`.
/// - <see cref="WorktreeData"/> holds site-author texts only for the
///   <see cref="RoomListInfo.RecentWorktreeOpen"/> room, filled from a `den`-served snapshot.
/// Hosts are a hint. The member list lives in <see cref="State"/>, not here.
/// </summary>
public sealed class RoomEntry
{
    /// <summary>
    /// _lock guards Epochs, Hosts and giver updates; _headers guards only the header set, so key
    /// and header changes don't block each other.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly Lock _headers = new();
    // The unified chain (Notebook Security Model): every trusted header this client knows,
    // genesis → current, with the merge rule and the node-trust gate. Mutated only under _headers
    // through Jaw.Core.Objects.ObjectHeaderSet.
    private ObjectHeaderSet _headerSet = new((ObjectHeader?)null);
    /// <summary>
    /// MaxControlSeeds caps held rotation keys (eviction rule in AddControlSeed); MaxJunk caps Junk
    /// entries, beyond which items are not kept.
    /// </summary>
    internal const int MaxControlSeeds = 4, MaxJunk = 5000;
    // Per-key authorship: which member tendered each epoch key to us — the status bar names the
    // person whose key this client has (a key arrives over DM, so any member may give one).
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, UserId> _keyGivers = new();

    public RoomEntry(SealedObjectId id)
    {
        Id = id;
        // Epochs and Hosts start empty rather than null, so readers can enumerate before any key
        // or hint arrives.
        Epochs = Array.Empty<EpochKey>();
        Hosts = Array.Empty<NodeId>();
    }

    public SealedObjectId Id { get; }

    public IReadOnlyList<EpochKey> Epochs { get; private set; }

    public IReadOnlyList<NodeId> Hosts { get; private set; }

    /// <summary>The room's current trusted header — the chain's head — or null before one is known.</summary>
    public ObjectHeader? Header
    {
        // Read under _headers so a concurrent TrustHeader or RestoreHeaders swap can't be seen
        // half-done.
        get { using var _ = _headers.EnterScope(); return _headerSet.Current; }
    }

    /// <summary>Trust this exact header as the current state — an owner's freshly tendered version.</summary>
    internal void TrustHeader(ObjectHeader header)
    {
        using var _ = _headers.EnterScope();
        // This replaces the whole set, discarding every previously known header, rather than
        // merging into it.
        _headerSet = new ObjectHeaderSet(header);
    }

    /// <summary>The known chain, genesis → current, for signing a twin's catch-up version (head last).</summary>
    internal IReadOnlyList<ObjectHeader> HeaderChain()
    {
        using var _ = _headers.EnterScope();
        return _headerSet.ChainToCurrent();
    }

    /// <summary>True once any node has signed a header since genesis, so the chain cannot restart.</summary>
    internal bool SawNodeHeader { get; set; }

    /// <summary>The whole persistable set, current first — what the header cache writes.</summary>
    internal IReadOnlyList<ObjectHeader> SavedHeaders()
    {
        using var _ = _headers.EnterScope();
        return _headerSet.ForSaving();
    }

    /// <summary>Reopen a cache entry's saved set: current first, rest as known-but-untrusted.</summary>
    internal void RestoreHeaders(IReadOnlyList<ObjectHeader> saved)
    {
        using var _ = _headers.EnterScope();
        // The caller must pass a non-empty list; saved[0] becomes the trusted current and the
        // whole list (including it) is handed over as known headers.
        _headerSet = ObjectHeaderSet.Restore(saved[0], saved);
    }

    /// <summary>
    /// Take one header we learned from a member — the sealed item's header that named us, or one
    /// the pair heard us name — so the chain can grow this room's control set.
    /// </summary>
    internal void TakeHeader(ObjectHeader header)
    {
        using var _ = _headers.EnterScope();
        // Add mutates the existing set in place, unlike TrustHeader, which swaps in a new one;
        // both stay under _headers.
        _headerSet.Add(header);
    }

    /// <summary>The members granted write authority by any known header — use only toward one named.</summary>
    private HashSet<PublicKey> KnownControls()
    {
        using var _ = _headers.EnterScope();
        // Built into a fresh set on each call, so callers get a snapshot that later header changes
        // don't touch.
        var controls = new HashSet<PublicKey>();
        foreach (var control in _headerSet.Known.SelectMany(h => h.Controls).Select(c => c.Key))
            controls.Add(control);
        return controls;
    }

    /// <summary>
    /// The rotation keys this client holds — the key of every tier-0 entry in the chain (any one
    /// still authorized). Wire form may name additional keys (scoped authority); those are tried
    /// at their own moment, never all at rest. Oldest first.
    /// </summary>
    internal List<byte[]> ControlSeeds { get; } = new();

    internal void AddControlSeed(byte[] seed)
    {
        lock (ControlSeeds)
        {
            // Seeds are compared in fixed time, so a duplicate check takes the same time whether
            // or not the bytes match; an already-held seed leaves order and count unchanged.
            if (ControlSeeds.Any(s => System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(s, seed))) return;
            if (ControlSeeds.Count >= MaxControlSeeds)
            {
                // Keep the current control's key; drop a superseded one first.
                var controls = KnownControls();
                // KnownControls takes _headers while ControlSeeds is locked; the header methods
                // never lock ControlSeeds, so this nesting order stays one-way.
                var drop = ControlSeeds.FindIndex(s => !controls.Contains(PublicOf(s)));
                // When every held seed still matches a known control, FindIndex returns -1 and the
                // oldest seed (index 0) is dropped instead, so the list never exceeds
                // MaxControlSeeds.
                ControlSeeds.RemoveAt(drop < 0 ? 0 : drop);
            }
            ControlSeeds.Add(seed);
        }
    }

    /// <summary>The held rotation key whose public half is this control, or null.</summary>
    internal SigningKeyPair? ControlKeyFor(PublicKey control)
    {
        lock (ControlSeeds)
            foreach (var seed in ControlSeeds)
            {
                // Each seed is re-imported per check, so a lookup costs one import per held seed,
                // at most MaxControlSeeds.
                var pair = SigningKeyPair.Import(seed);
                // The matching pair is returned undisposed and the caller owns it; every
                // non-matching pair is disposed before the next import.
                if (pair.PublicKey == control) return pair; // caller disposes
                pair.Dispose();
            }
        return null;
    }

    /// <summary>
    /// A held rotation key for a repair over the junk pile — the senior tier (lowest tier number,
    /// within bounds) this client can sign for — or null when no held key is that tier.
    /// </summary>
    internal byte[]? SeniorControlSeed(ObjectHeader header)
    {
        lock (ControlSeeds)
            return ControlSeeds.FirstOrDefault(s => header.TierOf(PublicOf(s)) is 0u);
    }

    /// <summary>The control key currently lit in this room's own chain, if this client holds it.</summary>
    internal byte[]? CurrentControlSeed()
    {
        // Header is read once before taking the ControlSeeds lock, so the whole scan tests against
        // one head even if the chain moves meanwhile.
        var header = Header;
        // With no trusted header yet, no seed can be current.
        if (header is null) return null;
        lock (ControlSeeds)
            return ControlSeeds.FirstOrDefault(s => header.TierOf(PublicOf(s)) is not null);
    }

    private static PublicKey PublicOf(byte[] seed)
    {
        using var pair = SigningKeyPair.Import(seed);
        // The pair is disposed on return; only the public half leaves this method.
        return pair.PublicKey;
    }

    /// <summary>
    /// One header change in flight at a time. Submission (revocation) and accepting a node's
    /// signed version both read the header, re-balance it, and may mint keys — and the chain only
    /// admits one heir per version, so two in flight turn the idle half's honest try into a
    /// self-forge. The gate covers the whole read-balance-publish round.
    /// </summary>
    internal SemaphoreSlim HeaderTurn { get; } = new(1, 1);

    /// <summary>Events per room item, keyed by item id — only in this client's
    /// recent sha history (<see cref="RoomListInfo.RecentShaHistoryOpen"/>), empty otherwise.</summary>
    internal System.Collections.Concurrent.ConcurrentDictionary<string, RoomEvent> Events { get; } = new();

    /// <summary>Sealed items this client hasn't opened, with their items' timestamps — only in
    /// the recent sha history, empty otherwise.</summary>
    internal List<SealedItem> Locked { get; } = new();
    /// <summary>
    /// Which channels this client can decrypt in the recent sha history (others show as locked) —
    /// null until it's collected for a history load. Public state until the ACL lands.
    /// </summary>
    internal IReadOnlySet<string>? ViewableChannels { get; set; }
    /// <summary>When we last asked channelmates for keys we're missing.</summary>
    internal DateTimeOffset LastAskedForKeys { get; set; }

    /// <summary>
    /// Host-forgeable things already answered with our key — a remembered member `grant`, or a
    /// member who has since shown a signed header (proven room state). An unknown-epoch header
    /// and an unproven `grant` both just fire a request, so a forged one can only make a host
    /// deliver the key it already stores — which the receiving client checks. Every entry was
    /// individually read and validated; the dictionary is bare storage and bounded by the room's
    /// member count.
    /// </summary>
    internal System.Collections.Concurrent.ConcurrentDictionary<string, byte> KeyMemberGrants { get; } = new(StringComparer.Ordinal);

    /// <summary>When we last asked all members for the room write keys (the KeyChainError path).</summary>
    internal DateTimeOffset LastAskedForWriteKey { get; set; }

    /// <summary>Locked count at last ask — a freshly locked item re-opens the ask window.</summary>
    internal int LockedWhenAsked { get; set; }

    internal int OwnershipShared { get; set; }

    /// <summary>Who we know owns nodes in this room, from the last overview — for memberless answers.</summary>
    internal IReadOnlySet<UserId> NodeOwners { get; set; } = new HashSet<UserId>();

    /// <summary>Item ids members have confirmed they purged — routed to Junk so the
    /// timestamp-fork rule can't resurrect a copy we still hold. Lost on restart.</summary>
    internal HashSet<string> PurgedDeleted { get; } = new(StringComparer.Ordinal);

    /// <summary>Every item id seen in the scan, for the coverage proof — timestamps and keys
    /// can fork under a duplicate write, but ids never do: same id, same original plaintext.</summary>
    internal System.Collections.Concurrent.ConcurrentDictionary<string, byte> SeenItems { get; } = new();

    /// <summary>Items we tendered write keys for, so each reply is answered once
    /// (one-shot delivery — a concern for a real STUN transport).</summary>
    internal System.Collections.Concurrent.ConcurrentDictionary<string, byte> Answered { get; } = new();

    /// <summary>
    /// Items we can't place — not an event and no `delete`/`redact` claim naming them (a claim
    /// only removes an item at a version its creator's key accepts). Kept, counted, rendered
    /// nowhere — intact, in case a future repair has something to claim. Bounded so a flood of
    /// garbage items can't grow the cache; lost on restart (re-learned from the next scan).
    /// </summary>
    internal System.Collections.Concurrent.ConcurrentDictionary<string, byte[]> Junk { get; } = new();
    public int JunkCount => Junk.Count;

    internal void AddJunk(byte[] itemId)
    {
        // The count check and the add are not atomic, so concurrent adds can overshoot MaxJunk
        // slightly; once reached, new items are silently dropped. Keys are the hex of the id, so
        // the same id is stored once.
        if (Junk.Count < MaxJunk) Junk.TryAdd(Convert.ToHexString(itemId), itemId);
    }

    /// <summary>
    /// The known member who tendered this epoch's key to us, or null for the creator's key
    /// (tendered by the invitation) and keys learned before giver attribution existed.
    /// </summary>
    internal UserId? KeyGiver(EpochKey epoch) =>
        _keyGivers.GetValueOrDefault(epoch.IdText);

    /// <summary>Every epoch's giver — the cache persists it so the attribution survives a restart.</summary>
    internal IEnumerable<KeyValuePair<string, UserId>> KeyGivers => _keyGivers;

    internal System.Collections.Concurrent.ConcurrentDictionary<string, byte[]> ItemOfEvent { get; } = new();

    /// <summary>Create-time plaintext per item — the render baseline (renavigate yields ciphertext).</summary>
    internal System.Collections.Concurrent.ConcurrentDictionary<string, byte[]> Originals { get; } = new();

    /// <summary>
    /// Optimistic submissions still unconfirmed, by operation id → the confirmation proof awaited.
    /// Survives renavigation (bounded by sends this client made); cleared on confirmation.
    /// </summary>
    internal System.Collections.Concurrent.ConcurrentDictionary<string, string> PendingOwn { get; } = new();

    /// <summary>
    /// Add epoch keys we hold (deduped). <paramref name="givenBy"/> records who tendered them — it
    /// drives the status bar's prompt name; the creator's key (tendered by the invitation) and
    /// keys recovered in a rescan carry none.
    /// </summary>
    internal bool AddEpochs(IEnumerable<EpochKey> epochs, UserId? givenBy = null)
    {
        using var _ = _lock.EnterScope();
        // Dedupe compares raw id bytes against both the held keys and nothing else, so duplicates
        // within one incoming batch are all added.
        var added = epochs.Where(e => Epochs.All(k => !k.Id.SequenceEqual(e.Id))).ToList();
        // Epochs is replaced by a new array rather than mutated, so readers holding the old list
        // never see it change under them.
        Epochs = [.. Epochs, .. added];
        if (givenBy is not null)
            foreach (var e in added) _keyGivers.TryAdd(e.IdText, givenBy);
        // Returns false when every given key was already held, including for an empty input.
        return added.Count > 0;
    }

    internal void RestoreKeyGiver(string epochId, UserId givenBy)
    {
        using var _ = _lock.EnterScope();
        // A saved giver is restored only for an epoch already held, so RestoreKeyGiver must run
        // after the keys are back in Epochs.
        if (Epochs.Any(e => e.IdText == epochId)) _keyGivers.TryAdd(epochId, givenBy);
    }

    /// <summary>Add host hints (deduped).</summary>
    internal void AddHosts(IEnumerable<NodeId> hosts)
    {
        using var _ = _lock.EnterScope();
        var all = new List<NodeId>();
        // Existing hosts come first, so when the combined distinct set exceeds 32, the newest
        // hints are the ones cut off; e.g. 30 held plus 5 new keeps 30 + 2.
        all.AddRange(Hosts.Concat(hosts).Distinct().Take(32));
        Hosts = all;
    }

    /// <summary>The live state — members, handles, ownership — once seeded from a response.</summary>
    public RoomState? State { get; internal set; }

    /// <summary>True while the UI asks to accept an invitation whose keys aren't on hand yet.</summary>
    public bool WaitingForKeys { get; internal set; }

    /// <summary>The member who invited me (DM invitations only) — who the acceptance dialog names and answers.</summary>
    public UserId? InvitedBy { get; internal set; }

    /// <summary>True when the live state lists this user as a member; false before a state is known.</summary>
    public bool IsMember(UserId me) => State?.IsMember(me) ?? false;

    /// <summary>
    /// Client-held worktree data for the active <see cref="RoomListView.Worktree"/> view,
    /// keyed by snapshot content id hex. Empty in every other view mode.
    /// </summary>
    internal System.Collections.Concurrent.ConcurrentDictionary<string, WorktreeSnapshotData> WorktreeData { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Snapshot ids currently being fetched, with the time each fetch began. A held entry
    /// suppresses duplicate <c>sha</c> fetches; an expired one — a den that never answered —
    /// no longer does, so the next update retries.
    /// </summary>
    internal System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> SnapshotLoading { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// When each explicit <c>open</c> last renewed this node's tendered seat — the cadence
    /// throttle, so renavigating always responds live but can't churn the den's switchboard.
    /// </summary>
    internal System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> Maintained { get; } = new(StringComparer.Ordinal);
}
