using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading;
using Jaw.Core.Crypto;
using Jaw.Core.Forwarding;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Records;
using Jaw.Core.Rooms;
using Jaw.Server.Objects;
using Jaw.Server.Peers;
using Jaw.Server.Rooms;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Forwarding;

/// A forwarding node's view of the rooms it carries for users whose devices
/// aren't there. It is a member of each such room, but it doesn't decide
/// membership: its state folds only the events it can open and authenticate.
public sealed partial class ForwarderRooms : IDisposable
{
    /// How many rooms a forwarder carries at once. Each one is relay state
    /// and storage the relay's owner pays for.
    public const int MaxRooms = 1000;

    /// How many relay events a hop room keeps; older ones are trimmed.
    public const int MaxRelayEventsKept = 256;

    private readonly ForwarderIdentity _identity;
    private readonly ObjectStore _store;
    private readonly RoomForwarder _sync;
    private readonly LocalNode _local;
    private readonly RecordDirectory<UserId, DeviceList> _devices;
    private readonly TimeProvider _time;
    private readonly ILogger<ForwarderRooms> _logger;

    private readonly ConcurrentDictionary<SealedObjectId, HopRoom> _rooms = new();

    public ForwarderRooms(
        ForwarderIdentity identity,
        ObjectStore store,
        RoomForwarder sync,
        LocalNode local,
        RecordDirectory<UserId, DeviceList> devices,
        TimeProvider time,
        ILogger<ForwarderRooms> logger)
    {
        _identity = identity;
        _store = store;
        _sync = sync;
        _local = local;
        _devices = devices;
        _time = time;
        _logger = logger;

        // This node's own writes too: a hosted room's events sit in the
        // store, and opening them keeps the forwarder's view current.
        store.ItemsAdded += OnItems;
        store.Deleted += OnDeleted;
    }

    /// A room's view changed.
    public event Action<SealedObjectId>? Changed;

    public IReadOnlyCollection<SealedObjectId> Rooms =>
        [.. _rooms.Keys];

    /// A grant arrived. True if it was one of ours; false if it isn't a grant
    /// for this node, or for a key it doesn't hold — the caller then forwards
    /// it, the way every other delivery goes.
    public bool TakeDelivery(byte[] sealedBytes)
    {
        ArgumentNullException.ThrowIfNull(sealedBytes);
        // A disabled identity takes nothing, so every delivery goes back to the caller to forward.
        if (!_identity.Enabled) return false;

        // Each usable key set is tried in turn. The first one that opens the bytes as a grant or
        // as a bundle decides.
        foreach (var set in _identity.Usable)
        {
            if (RoomKeyGrant.TryOpen(
                    set.Encryption, set.Signing.PublicKey, sealedBytes, out var grant))
                return TakeGrant(set, grant);

            // A state bundle for a room carried here: its verified state
            // events fold into the view.
            if (RoomStateBundle.TryOpen(set.Encryption, set.Signing.PublicKey,
                                        sealedBytes, out var bundle) &&
                _rooms.TryGetValue(bundle.Room, out var room))
            {
                lock (room.Lock)
                {
                    // Keyed by hex event id, so a state event already folded is overwritten by the
                    // same event, never duplicated.
                    foreach (var e in bundle.VerifiedStateEvents().Where(Authentic))
                        room.Events[Convert.ToHexString(e.Id)] = e;
                }
                Refresh(room);
                return true;
            }
        }
        return false;
    }

    private bool TakeGrant(ForwarderIdentity.KeySet set, RoomKeyGrant grant)
    {
        if (grant.Grantee != new UserId(set.Signing.PublicKey) ||
            grant.VerifiedCreateEvent() is not { } create)
            return false;

        // Eviction only happens when the grant is for a room not carried yet; a repeat grant for a
        // carried room never pushes another one out. The least recently active room goes even if
        // hosting below then refuses the new one.
        if (!_rooms.ContainsKey(grant.Room) && _rooms.Count >= MaxRooms)
        {
            // Full: the least recently active room makes room for this one.
            if (_rooms.Values.MinBy(r => r.LastActive) is { } idle)
                Drop(idle.Id);
        }
        if (!_store.IsHosted(grant.Room) &&
            !_store.HostForForwarder(grant.Room, grant.Hosts, _local.Identity.Id))
            return false;

        // GetOrAdd keeps an existing HopRoom, along with its member key set and create event. A
        // later grant only adds epochs to it.
        var room = _rooms.GetOrAdd(
            grant.Room, id => new HopRoom(id, set, create, _time.GetUtcNow()));
        lock (room.Lock)
        {
            // Epochs are matched by id, so the same grant delivered twice leaves the list
            // unchanged.
            foreach (var epoch in grant.Epochs)
                if (!room.Epochs.Any(k => k.Id.AsSpan().SequenceEqual(epoch.Id)))
                    room.Epochs.Add(epoch);
            // TryAdd keeps whatever create event is already folded under that id.
            room.Events.TryAdd(Convert.ToHexString(create.Id), create);
        }
        // Reconciled first, then everything the store already holds is read. Items stored before
        // the room was in the table never passed through OnItems.
        _sync.Reconcile(grant.Room);
        ReadStored(room);
        LogJoined(grant.Room);
        return true;
    }

    /// True once this node has created `room` itself.
    public bool Created(SealedObjectId room) =>
        _rooms.TryGetValue(room, out var r) && r.Created;

    /// Creates a link request's room, with `next` invited as its first
    /// member, and returns the room and a grant for `next` that names this
    /// node as the room's host. Null when full, or when the room can't be
    /// hosted here.
    public (SealedObjectId Room, byte[] Grant)? CreateRelay(ForwarderKeys next)
    {
        ArgumentNullException.ThrowIfNull(next);
        // Unlike a grant, creating a room never evicts; at the cap the caller gets null.
        if (_rooms.Count >= MaxRooms) return null;

        // Rooms created here always belong to the first usable key set.
        var myKeys = _identity.Usable[0];
        var me = new UserId(myKeys.Signing.PublicKey);
        // The generated device key signs only the room header and, through ControlSeed, its
        // deletion. It is disposed when this method returns.
        using var deviceKeys = SigningKeyPair.Generate();
        var (room, nonce) = SealedObjectId.New(me, deviceKeys.PublicKey);
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();

        // One epoch for room state, one for the main channel's messages.
        var stateEpoch = EpochKey.Generate(1, EpochKind.State, "");
        var msgEpoch = EpochKey.Generate(1, EpochKind.Messages, "main");

        var create = RoomEvent.Sign(new RoomEvent
        {
            Room = room, Author = me, AuthorDevice = myKeys.Signing.PublicKey,
            Lamport = 1, Prev = [], SentAt = now, Kind = RoomEventKind.Create,
            Nonce = nonce, RoomKind = RoomKind.SingleChannel, Visibility = RoomVisibility.Private,
        }, myKeys.Signing);

        var invitee = new UserId(next.SigningKey);
        var invited = RoomEvent.Sign(new RoomEvent
        {
            Room = room, Author = me, AuthorDevice = myKeys.Signing.PublicKey,
            Lamport = 2, Prev = [create.Id], SentAt = now,
            Kind = RoomEventKind.Invite,
            Target = invitee,
            MemberKey = next.EncryptionKey,
        }, myKeys.Signing);

        var write = ObjectKeys.WriteKeyFor(room, stateEpoch);

        // Create and invite are sealed with the state epoch and the room's write key, and carry
        // this node's receipt.
        byte[] Sealed(RoomEvent e) =>
            RoomSeal.Seal(e, stateEpoch, true, true, write)
                .WithReceipt(_local.Identity.Key).Encode();

        // The write key is disposed however this block exits, including the early null return.
        try
        {
            var origin = SealedObjectId.OriginOf(me, nonce);
            var header = ObjectHeader.First(
                room, deviceKeys, 0u, write.PublicKey, origin);

            var hopRoom = new HopRoom(room, myKeys, create, _time.GetUtcNow())
            {
                Created = true,
                JoinPosted = true,
                // Kept so that dropping the room can sign its deletion.
                ControlSeed = deviceKeys.ExportPrivateKey(),
                Origin = origin,
            };
            hopRoom.Epochs.AddRange([stateEpoch, msgEpoch]);
            hopRoom.Events[Convert.ToHexString(create.Id)] = create;
            hopRoom.Events[Convert.ToHexString(invited.Id)] = invited;
            // The room is registered before the store sees any item. The ItemsAdded raised by the
            // Add below then reaches OnItems for this room. It is removed again if hosting is
            // refused.
            _rooms[room] = hopRoom;

            // Hosted before the items land, so the room table has this node
            // from the first one.
            if (!_store.HostForForwarder(room, [], _local.Identity.Id))
            {
                _rooms.TryRemove(room, out _);
                return null;
            }

            // The header goes first in the batch so the items after it have a header to sit under.
            var stored = _store.Add(
                room, [SealedItem.ForHeader(header).Encode(), Sealed(create), Sealed(invited)],
                ItemSource.App);

            _sync.Forward(room, stored);
            Refresh(hopRoom);

            return (room, RoomKeyGrant.Create(new RoomKeyGrant
            {
                Room = room,
                Epochs = [stateEpoch, msgEpoch],
                CreateEvent = create.Encode(),
                Hosts = [_local.Identity.Id],
                Grantee = invitee,
                GranteeDevice = next.SigningKey,
                Granter = me,
                GranterDevice = myKeys.Signing.PublicKey,
                SentAt = now,
            }, myKeys.Signing).Seal(next.SigningKey, next.EncryptionKey));
        }
        finally { write.Dispose(); }
    }

    /// The room's next event, signed by this node for the room's forwarder,
    /// and posted sealed with the epoch the kind asks for.
    public string? Post(
        SealedObjectId room, RoomEventKind kind,
        Func<RoomEvent, RoomEvent>? fill = null)
    {
        // Null means posted. Any string is the reason it wasn't, meant for display.
        if (!_rooms.TryGetValue(room, out var r)) return "Not in that room.";
        SealedItem item;
        IReadOnlyList<byte[]> stored;
        string? addedId = null;

        lock (r.Lock)
        {
            if (r.State is not { } state) return "The room's state isn't known yet.";
            // Signed with the key this hop room holds membership for.
            var keys = r.Member.Signing;
            // Lamport is one past the folded state's, and Prev is its current heads. With a state
            // at Lamport 7, the new event is 8.
            var unsigned = new RoomEvent
            {
                Room = room, Author = new UserId(keys.PublicKey),
                AuthorDevice = keys.PublicKey,
                Lamport = state.Lamport + 1, Prev = state.Heads,
                SentAt = _time.GetUtcNow().ToUnixTimeMilliseconds(), Kind = kind,
            };
            RoomEvent signed;
            // The fill callback may reshape the event. An ArgumentException from it or from
            // signing becomes a refusal, not an exception.
            try { signed = RoomEvent.Sign(fill is null ? unsigned : fill(unsigned), keys); }
            catch (ArgumentException) { return "That event isn't valid."; }

            var message = RoomSeal.IsMessageKind(kind);
            // A message is sealed with the highest-index epoch of its own channel. Anything else
            // uses the highest-index state epoch.
            var epoch = message
                ? r.Epochs.Where(e => e.IsChannel && e.Channel == signed.Channel)
                    .MaxBy(e => e.Index)
                : r.Epochs.Where(e => e.Kind == EpochKind.State).MaxBy(e => e.Index);
            if (epoch is null) return "No key for that yet.";

            // Sealed with the room's own write key, the one the header names.
            if (_store.HeaderOf(room) is null)
                return "This node doesn't have the room's header yet.";
            SigningKeyPair? write = null;
            try
            {
                // Whichever state epoch's write key matches the header's, not
                // just the current one.
                if (_store.HeaderOf(room) is { } header)
                {
                    // Every candidate key that doesn't match the header is disposed before trying
                    // the next. Only the match survives the loop, and the finally disposes it.
                    foreach (var e in r.Epochs.Where(e => e.Kind == EpochKind.State))
                    {
                        var key = ObjectKeys.WriteKeyFor(room, e);
                        if (key.PublicKey == header.WriteKey) { write = key; break; }
                        key.Dispose();
                    }
                    if (write is null) return "No write key for this room yet.";
                }
                // Non-message kinds pass true here, message kinds false.
                item = RoomSeal.Seal(signed, epoch, !message, true, write);
            }
            finally { write?.Dispose(); }

            // Folded into the view before storing. When the store's ItemsAdded brings the same
            // item back, TryAdd finds the id and nothing changes.
            if (r.Events.TryAdd(Convert.ToHexString(signed.Id), signed))
                addedId = Convert.ToHexString(signed.Id);
            r.LastActive = _time.GetUtcNow();
            TrimRelays(r);
        }

        // The store is written after the lock is released, so the store's handlers, which lock the
        // room in Open, don't run with it held.
        stored = _store.Add(
            room, [item.WithReceipt(_local.Identity.Key).Encode()], ItemSource.App);
        // An empty result means the store kept nothing. The event then leaves the local view and
        // is not forwarded.
        if (stored.Count == 0)
        {
            if (addedId is not null)
            {
                lock (r.Lock)
                {
                    r.Events.Remove(addedId);
                    r.State = RoomState.Build(r.Id, [.. r.Events.Values]);
                }
                Changed?.Invoke(room);
            }
            return "This node refused it.";
        }
        _sync.Forward(room, stored);
        return null;
    }

    /// The room's folded events, oldest first — what a client catching up
    /// from this node reads. Empty when the room is unknown here.
    public IReadOnlyList<RoomEvent> EventsOf(SealedObjectId room)
    {
        if (!_rooms.TryGetValue(room, out var r)) return [];
        lock (r.Lock)
        {
            var batch = new List<RoomEvent>();
            // Ordered by Lamport, ties broken by hex id. Two events at Lamport 3 always come out
            // in the same order on every call.
            batch.AddRange(r.Events.Values
                .OrderBy(e => e.Lamport)
                .ThenBy(e => Convert.ToHexString(e.Id)));
            return batch;
        }
    }

    /// A room this node carried was let go of.
    public event Action<SealedObjectId>? Dropped;

    /// Lets go of a room: a room this node created is deleted with the key
    /// it kept; any other is released.
    public void Drop(SealedObjectId room)
    {
        if (_rooms.TryRemove(room, out var r))
        {
            // Only a room created here has a seed. A deletion is signed and sent; any other room
            // is only released.
            if (r.ControlSeed is { } seed)
            {
                using var control = SigningKeyPair.Import(seed);
                var delete = RoomDelete.Sign(room, control, r.Origin, _time.GetUtcNow());
                // The seed is wiped once the deletion is signed. The HopRoom is already out of the
                // table, so nothing else reads it.
                CryptographicOperations.ZeroMemory(seed);
                var (outcome, releasedAs) = _store.Delete(delete);
                // The deletion is forwarded only when this store applied it.
                if (outcome == DeleteOutcome.Deleted)
                    _sync.ForwardDelete(delete, releasedAs);
            }
            else
            {
                // Released, and announced, so nobody keeps delivering to a
                // node that has let go.
                var released = _store.ReleaseForForwarder(room);
                if (released.Count > 0) _sync.AnnounceDropped(room, released);
            }
            Dropped?.Invoke(room);
        }
    }

    /// Drops every room nobody has used for `idle`.
    public void DropIdle(TimeSpan idle)
    {
        var now = _time.GetUtcNow();
        // Snapshotted with ToList because Drop removes entries from the dictionary being
        // enumerated.
        foreach (var room in _rooms.Values
            .Where(r => now - r.LastActive >= idle)
            .Select(r => r.Id)
            .ToList())
            Drop(room);
    }

    private void OnItems(SealedObjectId room, IReadOnlyList<byte[]> items)
    {
        if (_rooms.TryGetValue(room, out var hopRoom))
            Open(hopRoom, items);
    }

    private void ReadStored(HopRoom room)
    {
        ulong after = 0;
        // At most 100 pages of 256 items, so up to 25,600 items are read on a join.
        for (var page = 0; page < 100; page++)
        {
            var (items, next) = _store.Page(room.Id, after, MaxRelayEventsKept);
            Open(room, items);
            // Stops on an empty page or when the cursor doesn't move, so a store that returns the
            // same cursor can't loop.
            if (items.Count == 0 || next == after) break;
            after = next;
        }
    }

    /// Opens whatever items of the room this node holds a key for, and
    /// folds the authentic events among them into the view.
    private void Open(HopRoom room, IReadOnlyList<byte[]> items)
    {
        var changed = false;
        var headerArrived = false;
        lock (room.Lock)
        {
            foreach (var bytes in items)
            {
                SealedItem item;
                try { item = SealedItem.Decode(bytes); }
                catch (FormatException) { continue; }
                // Items for another room are skipped. A header is skipped too, but it is remembered
                // for the refold.
                if (item.Room != room.Id || item.Type == SealedItemType.Header)
                {
                    // A header is what a pending join waits for, so it refolds.
                    headerArrived |= item.Room == room.Id && item.Type == SealedItemType.Header;
                    continue;
                }
                // Without a matching epoch the item can't be opened now. It is only logged, and it
                // is read again if the room is rejoined through a grant.
                var epoch = room.Epochs.FirstOrDefault(k => k.Id.AsSpan().SequenceEqual(item.EpochId));
                if (epoch is null)
                    LogSkipped(room.Id, "no key for it yet");
                else if (!RoomSeal.TryOpen(item, epoch, out var opened) || !Authentic(opened))
                    LogSkipped(room.Id, "doesn't open, or its author's device isn't known here");
                else
                    changed |= room.Events.TryAdd(Convert.ToHexString(opened.Id), opened);
            }
            // Only events that were actually new count as activity and can trigger trimming.
            if (changed)
            {
                room.LastActive = _time.GetUtcNow();
                TrimRelays(room);
            }
        }
        if (changed | headerArrived) Refresh(room);
    }

    private static void TrimRelays(HopRoom room)
    {
        var relays = room.Events.Values
            .Where(e => e.Kind == RoomEventKind.Relay)
            .ToList();
        // Only relay events are trimmed, oldest Lamport first. With 300 relays, the 44 oldest go
        // and 256 remain.
        foreach (var e in relays
            .OrderBy(e => e.Lamport)
            .Take(Math.Max(0, relays.Count - MaxRelayEventsKept)))
            room.Events.Remove(Convert.ToHexString(e.Id));
    }

    /// Whether the event was signed by a device certified for its author.
    /// A master key's own events admit themselves; a member device's do not.
    private bool Authentic(RoomEvent e) =>
        e.VerifySignature() && (e.AuthorDevice == e.Author.Key ||
                                (_devices.TryGet(e.Author, out var list) && list is not null &&
                                 EncryptionTargets.For(e.Author, list).Any(d => d.DeviceKey == e.AuthorDevice)));

    private void Refresh(HopRoom room)
    {
        bool joinPending;
        lock (room.Lock)
        {
            room.State = RoomState.Build(room.Id, [.. room.Events.Values]);
            // Invited but not yet a member, with the room's header readable
            // here: post the join, once.
            var me = new UserId(room.Member.Signing.PublicKey);
            // The join is posted only when this node is invited, not yet a member, hasn't already
            // posted one, and the header is present. Post needs the header to find a write key.
            joinPending = room.State is { } st && !st.IsMember(me) &&
                          st.Invited.Contains(me) && !room.JoinPosted &&
                          _store.HeaderOf(room.Id) is not null;
            // The latch is set under the lock, so concurrent refolds post at most one join.
            room.JoinPosted |= joinPending;
        }
        if (joinPending)
            Task.Run(() =>
            {
                // A rejected post clears the latch, so a later fold can
                // try the join again.
                if (Post(room.Id, RoomEventKind.Join) is not null)
                    lock (room.Lock) room.JoinPosted = false;
            });
        Changed?.Invoke(room.Id);
    }

    /// The room's folded state, or null when the room isn't carried here.
    public RoomState? StateOf(SealedObjectId room) =>
        _rooms.TryGetValue(room, out var r) ? Synchronized(r) : null;

    private static RoomState? Synchronized(HopRoom room)
    {
        lock (room.Lock) return room.State;
    }

    /// Who this node is in the room, independent of state having folded
    /// yet. Null when the room isn't carried here.
    public UserId? MemberIn(SealedObjectId room) =>
        _rooms.TryGetValue(room, out var r) ? new UserId(r.Member.Signing.PublicKey) : null;

    public void Dispose()
    {
        _store.ItemsAdded -= OnItems;
        _store.Deleted -= OnDeleted;
    }

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Forwarder joined hop room {Room}")]
    private partial void LogJoined(SealedObjectId room);

    [LoggerMessage(Level = LogLevel.Debug,
        Message = "Forwarder skipped an item in hop room {Room}: {Why}")]
    private partial void LogSkipped(SealedObjectId room, string why);

    /// A deleted room is gone: its state here goes with it.
    private void OnDeleted(RoomDelete delete)
    {
        // Only local state is dropped here. The deletion was already applied by the store, so
        // nothing is signed or released.
        if (_rooms.TryRemove(delete.Room, out _))
            Dropped?.Invoke(delete.Room);
    }

    private sealed class HopRoom(
        SealedObjectId id, ForwarderIdentity.KeySet member, RoomEvent create, DateTimeOffset joinedAt)
    {
        public SealedObjectId Id { get; } = id;

        /// The identity this hop room holds the key to: whose events this
        /// node signs in the room.
        public ForwarderIdentity.KeySet Member { get; } = member;

        /// The room's create event.
        public RoomEvent Create { get; } = create;

        /// When the room first reached this node.
        public DateTimeOffset JoinedAt { get; } = joinedAt;

        /// <summary>
        /// Guards Epochs, Events, State, JoinPosted and LastActive. The collections are plain lists
        /// and dictionaries.
        /// </summary>
        public System.Threading.Lock Lock { get; } = new();

        public List<EpochKey> Epochs { get; } = [];
        public Dictionary<string, RoomEvent> Events { get; } = new(StringComparer.Ordinal);
        public RoomState? State { get; set; }
        /// One join request at a time: every refold would otherwise post
        /// another join.
        public bool JoinPosted { get; set; }

        /// Created here, rather than carried in.
        public bool Created { get; init; }

        /// The private key of the room's creating device, kept by a room
        /// created here so that dropping it can sign its deletion.
        public byte[]? ControlSeed { get; init; }

        /// `SealedObjectId.OriginOf` for this room, needed to sign its
        /// deletion.
        public byte[] Origin { get; init; } = [];

        /// The last moment anyone used the room; idle drops measure from here.
        public DateTimeOffset LastActive { get; set; } = joinedAt;
    }
}
