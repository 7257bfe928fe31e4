using System.Collections.Concurrent;
using System.Collections.Immutable;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;
using Jaw.Server.Bots;
using Jaw.Server.Storage.History;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Objects;

/// <summary>
/// Objects this node chose to store, and the hosts it knows for each. A node only stores what it
/// wants, and its total is its own budget: when it fills, the oldest messages go first, those held
/// for others before its own rooms. Rooms we don't explicitly host are kept while the budget allows.
/// Nothing here knows what is in a message — rendering is the client's job.
/// </summary>
public sealed partial class ObjectStore
{
    /// <summary>
    /// Slack added on top of the excess when trimming for the budget, so one pass brings the total
    /// 256 KiB under the limit. Without it, the next stored item would push the total back over and
    /// start another trim straight away.
    /// </summary>
    private const long TrimSlack = 256 * 1024;
    private readonly RoomOptions _options;
    private readonly HistoryOptions _history;
    private readonly IRoomHistoryStore _store;
    private readonly TimeProvider _time;
    private readonly ILogger<ObjectStore> _logger;
    /// <summary>
    /// Bumped whenever hosting, hosts or listings change, so readers of Version can tell whether
    /// anything moved since they last looked.
    /// </summary>
    private long _version;
    private long _totalBytes;
    private readonly AccountLimits? _limits;

    /// <summary>Posts allowed per minute for a user: this account's effective limit when bots runs this
    /// node (so an applied exception is enforced), otherwise the configured rate.</summary>
    private int PostsPerMinuteFor(UserId user) =>
        _limits?.PostsPerMinuteFor(user) ?? _options.MaxPostsPerMinute;
    // Kept in step with the rooms themselves: if this fell behind, HeadersVersion would never say
    // "nothing new since you last looked", and signing in would rewrite the same header state to
    // disk.
    private long _headersVersion;
    /// <summary>
    /// The ForGroup value that marks a room kept only to carry writes for the forwarder. Such a
    /// room is never rehosted, is dropped again by ReleaseForForwarder, and isn't carried over a
    /// restart unless it is also wanted.
    /// </summary>
    private const string ForwarderGroup = "forwarder";
    /// <summary>
    /// When a forwarder refusal was last logged, so at most one is written per minute.
    /// </summary>
    private DateTimeOffset _forwarderRefusalLogged;
    public const int MaxAskedPerRoom = 64;
    public const int MaxRetryIntervals = 64;
    public const int MaxKnownHosts = 64;
    public const int MaxCandidates = 64;
    public const int MaxPurgedNotes = 10_000;
    public const int MaxDeleted = 10_000;
    /// <summary>
    /// All the collections below are guarded by _lock. Store, storage deletes and events run
    /// outside it wherever the code can arrange that.
    /// </summary>
    private readonly Dictionary<SealedObjectId, HostedRoom> _rooms = new();
    private readonly Dictionary<SealedObjectId, Usage> _usage = new();
    private readonly Dictionary<UserId, Queue<DateTimeOffset>> _posts = new();
    // What each user stored here recently, so the protected state window can't be spent by one of
    // them even before the room's own allowance is full.
    private readonly Dictionary<(UserId, SealedObjectId), Queue<(DateTimeOffset At, long Bytes)>>
        _stateByPoster = new();
    private readonly Lock _lock = new();
    /// <summary>
    /// Serialises trimming and age expiry with each other. It is taken before _lock, never while
    /// _lock is held, so the two can't deadlock.
    /// </summary>
    private readonly Lock _trimLock = new();
    /// <summary>
    /// Starts at MinValue so the very first recent-history warning is never held back by the hourly
    /// limit.
    /// </summary>
    private DateTimeOffset _lastRecentWarning = DateTimeOffset.MinValue;
    /// <summary>
    /// Headers are kept even for a room nobody asked us to host: the deletion rule needs the write
    /// key, and we must be able to serve any header we hold. Current version per room, plus
    /// the older ones so a rotation elsewhere doesn't orphan items already in flight.
    /// </summary>
    private readonly Dictionary<SealedObjectId, ObjectHeaderSet> _headers = new();

    /// <summary>
    /// When we dropped each room and why. Bounded by pruning expired entries opportunistically
    /// rather than a separate timer — nothing reads this except our own refusal to re-host.
    /// </summary>
    private readonly Dictionary<SealedObjectId, DateTimeOffset> _dropped = new();

    /// <summary>Rooms their owners deleted, and until when we refuse to host them again.</summary>
    private readonly Dictionary<SealedObjectId, (RoomDelete Delete, DateTimeOffset At)> _deleted = new();

    public ObjectStore(
        RoomOptions options, HistoryOptions history, IRoomHistoryStore store, TimeProvider time,
        ILogger<ObjectStore> logger, AccountLimits? limits = null)
    {
        _options = options;
        _limits = limits;
        _history = history;
        _store = store;
        _time = time;
        _logger = logger;
        // What the store already holds counts against the budget from the start.
        foreach (var room in store.Rooms())
        {
            var stats = store.Stats(room);
            // Message figures are the totals minus the state part, so message bytes and state
            // bytes never count the same item twice. Their sum equals stats.Bytes, which is what
            // goes into _totalBytes.
            _usage[room] = new Usage(stats.Bytes - stats.StateBytes, stats.Count - stats.StateCount,
                stats.StateBytes, stats.OldestArrived, store.StateAllowance(room), stats.OldestTime);
            _totalBytes += stats.Bytes;
        }
        // Zero idle time closes every handle opened just to read the stats above, so startup
        // doesn't leave one open per stored room.
        store.ReleaseIdle(TimeSpan.Zero);
        LogLoaded(store.Name, _usage.Count, _totalBytes, history.Bytes);
    }

    public event Action<SealedObjectId, IReadOnlyList<byte[]>>? ItemsAdded;

    /// <summary>How much state this room may store before new state falls back to ordinary history:
    /// its own agreed allowance when one is set, the default otherwise.</summary>
    public long StateAllowance(SealedObjectId room)
    {
        lock (_lock)
            return _usage.TryGetValue(room, out var u) && u.Allowance is { } a ? a : _history.StateBytesPerRoom;
    }
    /// <summary>
    /// Store a room's own state allowance, which only its permitted state items may set. Takes
    /// effect for the next state item; an already stored room is left alone rather than trimmed.
    /// </summary>
    public void SetStateAllowance(SealedObjectId room, long? bytes)
    {
        // Stored before the in-memory copy changes: a restart between the two would otherwise revert
        // a room to its old allowance while the journal already authorises the new one.
        _store.SetStateAllowance(room, bytes);
        lock (_lock)
        {
            var u = _usage.TryGetValue(room, out var cur) ? cur : Usage.Empty;
            // A negative allowance is clamped to 0, which Store treats as no per-room limit. Null
            // falls back to the configured default.
            _usage[room] = u with { Allowance = bytes is { } b ? Math.Max(0, b) : null };
        }
    }

    /// <summary>
    /// Rooms whose protected state window has nearly filled, so an operator can raise it before a
    /// room starts losing its state to history instead of watching it happen. Each entry is
    /// the room, its state bytes, and the allowance it's measured against.
    /// </summary>
    public IReadOnlyList<(SealedObjectId Room, long StateBytes, long Allowance)> RoomsNearStateLimit()
    {
        lock (_lock)
        {
            List<(SealedObjectId Room, long StateBytes, long Allowance)> warn = [];
            warn.AddRange(
                from u in _usage
                let allowance = u.Value.Allowance ?? _history.StateBytesPerRoom
                where allowance > 0 && u.Value.StateBytes * 5 >= allowance * 4
                orderby (double)u.Value.StateBytes / allowance descending
                select (u.Key, u.Value.StateBytes, allowance));
            return warn;
        }
    }

    public long Version => Interlocked.Read(ref _version);
    public long HeadersVersion => Interlocked.Read(ref _headersVersion);

    /// <summary>
    /// The current header of a hosted object, or null when this node doesn't know it — used to show
    /// whose object a hosted container is.
    /// </summary>
    public ObjectHeader? HeaderOf(SealedObjectId room)
    {
        lock (_lock)
            return _headers.GetValueOrDefault(room)?.Current;
    }

    /// <summary>
    /// The keys whose signature this node attributes to an object — current, superseded, or revoked,
    /// so the journal keeps being readable across a rotation or a revocation. This is what the
    /// write-key rule and the parties' own verification both trust; it is deliberately empty for an
    /// object we hold no header for, so unknown objects are refused rather than guessed at.
    /// </summary>
    /// <param name="fresh">Nothing before the current key — the HTTP service's rule for acting on a
    /// peer's request, where trusting a key that signed an earlier version would let them undo it.</param>
    public IReadOnlyList<PublicKey> WriteKeys(SealedObjectId room, bool fresh)
    {
        lock (_lock)
        {
            var h = _headers.GetValueOrDefault(room);
            if (h is null || h.Current is not { } header) return [];
            // Fresh requests trust only the current key, so a key that signed an earlier version
            // can't undo the rotation that replaced it.
            if (fresh) return [header.WriteKey];
            // The request's signing key: everything that ever signed this journal — which is the
            // current key and its predecessors, never a revoked one. (We record our own supersessions
            // ourselves, so our view of peers' ordering isn't the whole story.)
            List<PublicKey> keys = [header.WriteKey, .. h.Known.Where(x => x.Sequence < header.Sequence).Select(x => x.WriteKey)];
            return keys;
        }
    }

    public string? CheckWrite(SealedItem item, bool fresh = true)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Headers carry their own signature and are checked by TakeHeader, so they skip the
        // write-key rule.
        if (item.Type == SealedItemType.Header) return null; // validated when the header is taken

        List<PublicKey> keys;
        ObjectHeader? header;
        lock (_lock)
        {
            var h = _headers.GetValueOrDefault(item.Room);
            header = h?.Current;
            // The predecessor keys are copied under the lock, and the signature checks run after
            // it is released, so slow verification doesn't hold up the store.
            keys = fresh || header is null
                ? [] : [.. h!.Known.Where(x => x.Sequence < header.Sequence).Select(x => x.WriteKey)];
        }
        if (header is null) return "This node doesn't have this object's header yet.";
        // A post only needs a known header; it doesn't have to be signed with the write key.
        if (item.Type == SealedItemType.KeyRequest) return null;
        // Signing is the one thing that only the holder of the key can produce: that is the whole
        // point of a write key.
        bool signed = item.IsWriteSigned && (item.IsSignedBy(header.WriteKey) || keys.Any(item.IsSignedBy));
        return signed ? null : "Not signed by this object's current write key.";
    }

    /// <summary>
    /// The current header of an object is part of the object: it says who may write it now, which is
    /// what lets us refuse the next unsigned item. Kept for non-hosted objects too, since the deletion
    /// rule needs the key for everything and we should be able to answer for any header we hold.
    /// </summary>
    /// <returns>True when it was taken — the same input twice isn't news and doesn't re-announce.</returns>
    private bool TakeHeader(SealedItem item)
    {
        var header = item.TryHeader();
        if (header is null) return false;
        lock (_lock)
        {
            if (!_headers.TryGetValue(header.Room, out var set)) set = new ObjectHeaderSet(null);
            var before = set.Current;
            // Add returns false for a header the set won't take, and true for one it already holds,
            // which leaves the version alone below.
            if (!set.Add(header)) return false;
            _headers[header.Room] = set;
            // HeadersVersion moves only when the current header actually changes, by hash. Storing
            // an older version alongside leaves it alone, so a caller doesn't rewrite unchanged
            // header state.
            if (before is null || !set.Current.Hash.AsSpan().SequenceEqual(before.Hash))
                Interlocked.Increment(ref _headersVersion);
        }
        return true;
    }

    /// <summary>Every header held, in major groups (the current version first) — to rebuild after a restart.</summary>
    public IReadOnlyList<IReadOnlyList<byte[]>> ExportHeaders()
    {
        lock (_lock)
        {
            List<IReadOnlyList<byte[]>> rooms = [];
            rooms.AddRange(
                from s in _headers.Values
                where s.Current is not null
                select (IReadOnlyList<byte[]>)[s.Current!.Encode(),
                    .. s.Known.Where(h => h != s.Current).Select(h => h.Encode())]);
            return rooms;
        }
    }

    /// <summary>
    /// Restore headers saved before a restart, so the journal stops being refused for want of an
    /// object key. Each group is one object's headers, current version first; anything we
    /// can't read or don't recognise is skipped — it is only a cache and will be re-acquired.
    /// </summary>
    public void ImportHeaders(IEnumerable<IReadOnlyList<byte[]>> saved)
    {
        ArgumentNullException.ThrowIfNull(saved);
        foreach (var group in saved)
        {
            List<ObjectHeader> headers = [];
            foreach (var bytes in group)
            {
                try
                {
                    var header = ObjectHeader.Decode(bytes);
                    // A header that fails to decode or verify is dropped on its own, and the rest
                    // of its group is still restored.
                    if (header.VerifySignature()) headers.Add(header);
                }
                catch (FormatException) { }
            }
            // A group that mixes rooms is skipped whole, because the set is keyed by the first
            // header's room. A group with nothing readable in it is skipped too.
            if (headers.Count == 0 || headers.Any(h => h.Room != headers[0].Room)) continue;
            // Restore receives the full list, so headers[0] shows up in both arguments; the first
            // argument is the one the group treats as current.
            var set = ObjectHeaderSet.Restore(headers[0], headers);
            lock (_lock) _headers[headers[0].Room] = set;
        }
    }

    public int Count { get { lock (_lock) return _rooms.Count; } }
    public int MaxItemsPerRoom => _options.MaxItemsPerRoom;
    public long TotalBytes { get { lock (_lock) return _totalBytes; } }

    /// <summary>
    /// Start hosting a room. The caller says who else hosts it, which is how a new host learns who
    /// to sync from — and how it tells a room with one host apart from a lie about there being none.
    /// </summary>
    public HostResult Host(SealedObjectId room, IEnumerable<NodeId> hosts, NodeId self)
    {
        ArgumentNullException.ThrowIfNull(hosts);
        lock (_lock)
        {
            // A deleted room is refused even when asked for explicitly, until its refusal ages
            // out.
            if (IsDeletedLocked(room, _time.GetUtcNow())) return HostResult.Deleted;
            if (!_rooms.TryGetValue(room, out var r))
            {
                _rooms[room] = r = new HostedRoom
                {
                    CreatedAt = _time.GetUtcNow(),
                };
                // Re-hosting clears the drop note, so the room isn't reported as dropped while it
                // is held again.
                _dropped.Remove(room);
            }
            // Set on every call, so asking to host a room that is already held renews its wanted
            // period.
            r.WantedAt = _time.GetUtcNow();
            // At most 16 offered hosts are taken per call, and self is never recorded as a host.
            foreach (var h in hosts.Where(h => h != self).Take(16))
                if (r.Hosts.Add(h)) r.LastHeard.TryAdd(h, _time.GetUtcNow());
            _version++;
            return HostResult.Hosted;
        }
    }

    /// <summary>
    /// Bytes a room may keep on someone else's behalf before its own history is trimmed to fit.
    /// A share of the <i>whole</i> budget — not of the room's own math, which is none — so a hundred
    /// shared-deed rooms can't add up to a hundred times what one of them may hold.
    /// </summary>
    private long ForOthersBudget => (long)(_history.Bytes * Math.Clamp(_history.OthersShareOfBudget, 0, 1));

    /// <summary>
    /// Bytes this node holds for rooms it wasn't asked to host — relayed writes, deeds, listings for
    /// objects nobody here chose to keep. Counted apart from self-hosted rooms so a burst of these
    /// can't push out a room's own history.
    /// </summary>
    private long ForOthersBytesLocked() =>
        _rooms.Where(r => !Wanted(r.Value)).Sum(r => _usage.TryGetValue(r.Key, out var u) ? u.MessageBytes + u.StateBytes : 0L);

    /// <summary>
    /// Host a room we aren't asked to for the asker, so a write reaching us can be relayed onward
    /// even though we were never told to host it. Counted per asker separately from rooms we
    /// were asked to host — one client writing to many rooms must not squeeze out another client's
    /// — and under a hard cap.
    /// </summary>
    public bool TryHostForOthers(SealedObjectId room, NodeId asker, string? askerGroup = null)
    {
        var now = _time.GetUtcNow();
        lock (_lock)
        {
            if (!_rooms.ContainsKey(room))
            {
                // A group id means one quota shared by all of that user's devices; without one the old per-node key applies.
                var group = askerGroup ?? "node:" + asker;
                if (IsDeletedLocked(room, now)
                    || _rooms.Values.Count(r => r.ForGroup == group) >= _options.MaxRoomsForOthersPerGroup)
                    return false;                                              // refused by group, not the node as a whole
                // Past the share above, accepting just trims our own rooms down to fit what we agreed to
                // keep for everyone else — the reverse of the state we were created to protect.
                if (ForOthersBytesLocked() >= ForOthersBudget) return false;
                if (_dropped.TryGetValue(room, out var dropped) && now - dropped < TombstoneFor)
                    return false;                                              // just dropped
                _rooms[room] = new HostedRoom { CreatedAt = now, ForGroup = group };
                _version++;
            }
        }
        // Called outside the lock because AddHost takes it. If the room was dropped in between,
        // AddHost just does nothing.
        AddHost(room, asker);
        return true;
    }
    public void RemoveHost(SealedObjectId room, NodeId host)
    {
        lock (_lock)
            if (_rooms.TryGetValue(room, out var r) && r.Hosts.Remove(host))
            {
                r.LastHeard.Remove(host);
                r.SyncedAt.Remove(host);
                // A room kept only for the forwarder isn't ours to find another host for.
                r.Rehost = r.ForGroup != ForwarderGroup;
                _version++;
            }
    }

    /// <summary>Whether any open room is viewing this one. Set by the service that knows about
    /// rooms; a room nobody is viewing is eligible to leave after weeks.</summary>
    public Func<SealedObjectId, bool>? IsWatched { get; set; }

    /// <summary>
    /// Rooms that have been silent for too long, or have held nothing here for a while and aren't
    /// watched, are kept no longer: dropped entirely — never trimmed, so what is kept is
    /// something this node said it would keep.
    /// </summary>
    public IReadOnlyList<(SealedObjectId Room, IReadOnlyList<NodeId> Hosts)> ExpireRooms()
    {
        var now = _time.GetUtcNow();
        List<(SealedObjectId Room, IReadOnlyList<NodeId> Hosts)> dropped = [];
        lock (_lock)
        {
            ForgetExpiredDeletesLocked(now);
            // Iterates over a copy because DropLocked removes from _rooms.
            foreach (var (room, r) in _rooms.ToList())
            {
                // A room with no usage entry counts as empty here.
                var emptyHere = !_usage.TryGetValue(room, out var u) || u.MessageBytes + u.StateBytes == 0;
                var unused = emptyHere && now - r.CreatedAt >= _options.EmptyForOthersAfter
                    && !(Wanted(r) && IsWatched?.Invoke(room) == true);
                // Inactivity drops a room whether or not it is wanted. ActiveSince falls back to
                // CreatedAt for a room that has never been active.
                if (now - r.ActiveSince >= _options.InactiveAfter || unused)
                    dropped.Add((room, DropLocked(room, now)));
            }
            // Once the aging-out has happened, the note of why it happened isn't useful
            // any longer.
            foreach (var room in _dropped.Where(d => now - d.Value >= TombstoneFor).Select(d => d.Key).ToList())
                _dropped.Remove(room);
            if (dropped.Count > 0)
            {
                _version++;
                // The dropped rooms' headers are gone, so the header state has changed too.
                Interlocked.Increment(ref _headersVersion);
            }
        }
        foreach (var (room, _) in dropped)
        {
            // Files are deleted after the lock is released, so disk work never runs while _lock is
            // held.
            _store.DeleteRoom(room);
            LogRoomExpired(room);
        }
        return dropped;
    }

    /// <summary>Must hold _lock. Returns who hosted the room, so they stop advertising it.</summary>
    private IReadOnlyList<NodeId> DropLocked(SealedObjectId room, DateTimeOffset now)
    {
        var hosts = _rooms.Remove(room, out var r)
            ? [.. r.Hosts] : (IReadOnlyList<NodeId>)[];
        _headers.Remove(room);
        if (_usage.Remove(room, out var u))
            _totalBytes = Math.Max(0, _totalBytes - u.MessageBytes - u.StateBytes);
        // At the cap, the oldest note is evicted. That is a linear scan, at most 10,000 entries.
        if (_dropped.Count >= MaxTombstones)
            _dropped.Remove(_dropped.MinBy(d => d.Value).Key);
        // Recorded even for a room that wasn't hosted, which starts its refusal period all the
        // same.
        _dropped[room] = now;
        return hosts;
    }

    /// <summary>Drop everything and start over.</summary>
    public int DropAllRooms()
    {
        List<SealedObjectId> hosted;
        lock (_lock)
        {
            // The store's rooms too, not just the in-memory ones: an idle file-backed handle is closed
            // by now, so the index is what says which files are there.
            hosted = [.. _rooms.Keys.Union(_store.Rooms())];
            _rooms.Clear();
            _headers.Clear();
            _usage.Clear();
            _stateByPoster.Clear();
            // _deleted is left alone, so owner deletions are still refused after a full reset.
            _dropped.Clear();
            _totalBytes = 0;
            _version++;
            Interlocked.Increment(ref _headersVersion);
        }
        foreach (var room in hosted)
            _store.DeleteRoom(room);
        return hosted.Count;
    }

    internal IReadOnlyList<NodeId> ExpireRoomsNow(SealedObjectId room)
    {
        IReadOnlyList<NodeId> hosts;
        lock (_lock)
        {
            hosts = DropLocked(room, _time.GetUtcNow());
            _version++;
            Interlocked.Increment(ref _headersVersion);
        }
        _store.DeleteRoom(room);
        return hosts;
    }

    /// <summary>Whether we dropped this room into a refusal period: telling our own
    /// removal apart from "we never had it", which is where another node's ask for it lands.</summary>
    public bool WasDropped(SealedObjectId room)
    {
        lock (_lock) return _dropped.ContainsKey(room);
    }

    /// <summary>How many notes of dropped rooms to keep at most.</summary>
    public const int MaxTombstones = 10_000;

    /// <summary>How long a dropped room is remembered, and refused, before it may be hosted again.</summary>
    public static readonly TimeSpan TombstoneFor = TimeSpan.FromDays(7);

    /// <summary>Our record that a room was dropped, in milliseconds — the one thing persisted,
    /// because the refusal to be asked again about a room dropped while we were still up is the
    /// whole point of it: a restart must not reset it.</summary>
    public IReadOnlyList<(SealedObjectId Room, long Dropped)> ExportTombstones()
    {
        lock (_lock)
        {
            List<(SealedObjectId, long)> all = [];
            all.AddRange(_dropped.Select(d => (d.Key, d.Value.ToUnixTimeMilliseconds())));
            return all;
        }
    }

    public void ImportTombstones(IEnumerable<(SealedObjectId Room, long Dropped)> saved)
    {
        ArgumentNullException.ThrowIfNull(saved);
        var now = _time.GetUtcNow();
        lock (_lock)
            // Bounded on the way in as well as out, for the same reason the housekeeping is bounded.
            foreach (var (room, ms) in saved.Take(MaxTombstones))
            {
                // Stored in milliseconds, so a note comes back with millisecond precision.
                var at = DateTimeOffset.FromUnixTimeMilliseconds(ms);
                // A note outlived is no longer true, and one whose room came back since belongs to
                // the hosting it kept, not the dropping after it.
                if (now - at < TombstoneFor && !_rooms.ContainsKey(room))
                    _dropped[room] = at;
            }
    }

    /// <summary>Routes through this node carry no hosting grant, so relaying can't depend on who
    /// asked us a few minutes ago — but a room being forwarded is still kept. Returns false
    /// when the room is refused.</summary>
    public bool HostForForwarder(SealedObjectId room, IEnumerable<NodeId> hosts, NodeId self)
    {
        ArgumentNullException.ThrowIfNull(hosts);
        var now = _time.GetUtcNow();
        string? refused = null;
        lock (_lock)
        {
            if (!_rooms.TryGetValue(room, out var r))
            {
                // Kept only while storing agreed state would still leave room for what people keep
                // for themselves — the same share as rooms hosted for others. Checked only
                // for rooms that don't exist here yet.
                refused = RefusalForForwarderLocked(room, now);
                if (refused is not null)
                {
                    // Dropped into a refusal, or said less than a minute ago: nothing to log.
                    if (refused.Length == 0 || now - _forwarderRefusalLogged < TimeSpan.FromMinutes(1))
                        return false;
                    _forwarderRefusalLogged = now;
                }
                else
                {
                    _rooms[room] = r = new HostedRoom { CreatedAt = now, ForGroup = ForwarderGroup };
                    _version++;
                }
            }
            // r is null only when the room was refused. An existing room still gains the offered
            // hosts with no budget check.
            if (r is not null)
            {
                foreach (var h in hosts.Where(h => h != self).Take(16))
                    if (r.Hosts.Add(h)) r.LastHeard.TryAdd(h, now);
            }
        }
        if (refused is not null)
        {
            LogForwarderRoomRefused(refused);
            return false;
        }
        return true;
    }

    /// <summary>The refusal to log when there is one, an empty string when the dropped-room refusal applies,
    /// null when the room may be hosted.</summary>
    private string? RefusalForForwarderLocked(SealedObjectId room, DateTimeOffset now)
    {
        // The share is checked first, so a full share is reported even for a room that also has a
        // drop note.
        if (ForOthersBytesLocked() >= ForOthersBudget)
            return $"rooms hosted for others use their whole share of the history budget ({ForOthersBudget} bytes; Jaw:Storage:History:OthersShareOfBudget)";

        // A note left by EnforceBudget outlasts the flood of lookups that produced it — without this
        // every one of them re-created the room locally and left the node answering for messages it was never meant to hold.
        return IsDeletedLocked(room, now) || (_dropped.TryGetValue(room, out var dropped) && now - dropped < TombstoneFor)
            ? "" : null;
    }

    /// <summary>
    /// Drop a room we kept only to carry writes to its host, when the hosts it was offered have all
    /// been replaced — otherwise every room a node ever forwarded for stayed held forever, so the
    /// number of rooms kept grew with how many it had ever been sent writes to.
    /// </summary>
    public IReadOnlyList<NodeId> ReleaseForForwarder(SealedObjectId room)
    {
        IReadOnlyList<NodeId> hosts;
        lock (_lock)
        {
            // Only unwanted forwarder rooms are released. A room someone has since asked to host
            // stays.
            if (!_rooms.TryGetValue(room, out var r) || Wanted(r) || r.ForGroup != ForwarderGroup)
                return [];
            hosts = DropLocked(room, _time.GetUtcNow());
            _version++;
            Interlocked.Increment(ref _headersVersion);
        }
        // Outside the lock, so deleting the room's file can't stall hosting.
        _store.DeleteRoom(room);
        return hosts;
    }

    public IReadOnlyList<(SealedObjectId Room, IReadOnlySet<NodeId> Hosts)> UnderTarget(int max)
    {
        var now = _time.GetUtcNow();
        // A host counts as live if it was heard from within half of HostTtl. For example, with a
        // 2h TTL, heard within the last hour.
        var due = now - _options.HostTtl / 2;
        lock (_lock)
            return _rooms
                // Wanted rooms only: one kept for the forwarder exists to carry writes to
                // the host we already have — what it lacks isn't ours to fill in.
                .Where(r => Wanted(r.Value) || r.Value.Rehost)
                .Where(r => now - r.Value.ActiveSince < _options.InactiveAfter - TimeSpan.FromDays(1))
                .Where(r => r.Value.Hosts.Count(h => r.Value.LastHeard.GetValueOrDefault(h) >= due) + 1
                    < ObjectPlacement.Target)
                .Take(max)
                .Select(r => (r.Key, (IReadOnlySet<NodeId>)r.Value.Hosts.ToHashSet()))
                .ToList();
    }

    /// <summary>
    /// Have we already asked this node about this room lately? The overlay layer caps how
    /// often it looks a node up; this is the higher-level rule — a node only costs a connection
    /// once per room per interval, whether it answers or not.
    /// </summary>
    public bool MarkAsked(SealedObjectId room, NodeId node)
    {
        var now = _time.GetUtcNow();
        lock (_lock)
        {
            // An unhosted room returns false. The same node is asked at most once per
            // AskAgainAfter, per room.
            if (!_rooms.TryGetValue(room, out var r) || (r.Asked.TryGetValue(node, out var last) && now - last < AskAgainAfter))
                return false;
            if (r.Asked.Count >= MaxAskedPerRoom && !r.Asked.ContainsKey(node))
            {
                // Kept bounded, but not by clearing the lot: that would let everything asked
                // about before be asked again the moment the limit was reached — the storm
                // this exists to prevent.
                var oldest = r.Asked.MinBy(a => a.Value).Key;
                r.Asked.Remove(oldest);
                // The answered flag goes out with the asked entry, so Answered never holds a node
                // that isn't in Asked.
                r.Answered.Remove(oldest);
            }
            r.Asked[node] = now;
            // A new ask resets any earlier answer, so IsAskPending reports this question as open.
            r.Answered.Remove(node);
            return true;
        }
    }

    /// <summary>
    /// Have we asked this node lately enough that a failed connect means the question isn't
    /// settled for those who asked? Purely informational — MarkAsked decides who gets
    /// connected to.
    /// </summary>
    public bool WasAsked(SealedObjectId room, NodeId node)
    {
        var now = _time.GetUtcNow();
        lock (_lock)
            return _rooms.TryGetValue(room, out var r) && r.Asked.TryGetValue(node, out var last)
                && now - last < AskAgainAfter;
    }

    /// <summary>A question is only in flight for a while; past that, a failure is someone else's.
    /// Kept well under the wait for the reply, so a peer whose first listing was lost is
    /// forgotten about before that wait has to end, not after every retry has also been lost.</summary>
    public static readonly TimeSpan AnswerWithin = TimeSpan.FromMinutes(2);

    public bool IsAskPending(SealedObjectId room, NodeId node)
    {
        var now = _time.GetUtcNow();
        lock (_lock)
            return _rooms.TryGetValue(room, out var r)
                && r.Asked.TryGetValue(node, out var last) && now - last < AnswerWithin
                && !r.Answered.Contains(node);
    }

    /// <summary>The room answered: whatever happens with its hosts now, no one who asked
    /// is left waiting and watching for it.</summary>
    public void MarkAnswered(SealedObjectId room, NodeId node)
    {
        lock (_lock)
            if (_rooms.TryGetValue(room, out var r) && r.Asked.ContainsKey(node))
                r.Answered.Add(node);
    }

    /// <summary>How often a candidate that keeps failing is asked about again. Well above
    /// the number of tries it gets at once, so one question doesn't turn into a burst.</summary>
    public static readonly TimeSpan AskAgainAfter = TimeSpan.FromHours(1);

    /// <summary>A host is only replaced for a newcomer when it has been silent at least this long,
    /// so a room we already know isn't moved to an untried host that timed out enough times to be
    /// swept to the back; a dead room never wins this comparison — its last sync is old too.</summary>
    public static readonly TimeSpan ReplaceQuietAfter = TimeSpan.FromHours(1);

    /// <summary>Whether we host this room ourselves. The overlay layer wants rooms it doesn't —
    /// they just don't get to keep as much of it as ones we chose.</summary>
    public bool IsHosted(SealedObjectId room) { lock (_lock) return _rooms.ContainsKey(room); }

    /// <summary>Whether this room is being kept of the node's own choosing, as opposed to being held
    /// for a hosting or relaying request — which lends no allowance of its own, so a node keeps
    /// no more than it decided to when it was a neighbour hosting for a thousand people.</summary>
    public bool IsWantedHere(SealedObjectId room)
    {
        lock (_lock) return _rooms.TryGetValue(room, out var r) && Wanted(r);
    }

    public void MarkWanted(SealedObjectId room)
    {
        lock (_lock) if (_rooms.TryGetValue(room, out var r)) r.WantedAt = _time.GetUtcNow();
    }
    /// <summary>
    /// Wanted only within WantedFor after the last host or mark. After that the room counts as held
    /// for others and falls under the others' share.
    /// </summary>
    private bool Wanted(HostedRoom r) => r.WantedAt is { } wanted && _time.GetUtcNow() - wanted < _options.WantedFor;

    public IReadOnlyList<NodeId> Hosts(SealedObjectId room)
    {
        lock (_lock)
            return _rooms.TryGetValue(room, out var r) ? [.. r.Hosts] : [];
    }

    /// <summary>Hosts of a room we've heard from recently enough to still believe exist —
    /// for deciding whether we do our own hosting, as opposed to Hosts, which is what others are
    /// told and where a failed sync doesn't remove anyone.</summary>
    public IReadOnlyList<NodeId> LiveHosts(SealedObjectId room)
    {
        var since = _time.GetUtcNow() - _options.HostTtl / 2;
        lock (_lock)
            return _rooms.TryGetValue(room, out var r)
                ? [.. r.Hosts.Where(h => r.LastHeard.GetValueOrDefault(h) >= since)] : [];
    }

    /// <summary>Add another host of a room we already host, learned from a query or state pull.</summary>
    public void AddHost(SealedObjectId room, NodeId host)
    {
        var now = _time.GetUtcNow();
        lock (_lock)
        {
            if (!_rooms.TryGetValue(room, out var r)) return;
            if (r.Hosts.Contains(host))
            {
                r.LastHeard[host] = now;                    // evidence it's still there
                r.Failures.Remove(host);
                r.RetryAfter.Remove(host);
                return;
            }
            if (r.Hosts.Count >= MaxKnownHosts)
            {
                // When the list is full, the stalest host is replaced, but only if it has been
                // quiet for at least ReplaceQuietAfter. Otherwise the newcomer is dropped.
                var oldest = r.Hosts.MinBy(h => r.LastHeard.GetValueOrDefault(h));
                if (now - r.LastHeard.GetValueOrDefault(oldest) < ReplaceQuietAfter) return;
                Forget(r, oldest);
            }
            r.Hosts.Add(host);
            r.LastHeard[host] = now;
            r.Candidates.Remove(host);                      // no longer a candidate, it's a host
            // Changes marks the room as changed, so DueForSync copies to the new host.
            r.Changes++;
            _version++;
        }
    }

    /// <summary>
    /// Drop hosts we no longer believe exist. LastHeard is updated whenever a query or
    /// status mentions the room, so anything that hasn't been for longer than HostTtl has been lost.
    /// </summary>
    public int ExpireHosts()
    {
        var cutoff = _time.GetUtcNow() - _options.HostTtl;
        var dropped = 0;
        lock (_lock)
        {
            foreach (var r in _rooms.Values)
                foreach (var h in r.Hosts.Where(h => r.LastHeard.GetValueOrDefault(h) < cutoff).ToList())
                {
                    Forget(r, h);
                    dropped++;
                }
            if (dropped > 0) _version++;
        }
        return dropped;
    }

    /// <summary>
    /// A host someone suspects is gone: backed off without waiting for it to be swept a host-TTL
    /// later, each failure doubling the wait up to a cap.
    /// </summary>
    public void MarkUnreachable(SealedObjectId room, NodeId host)
    {
        lock (_lock)
        {
            if (!_rooms.TryGetValue(room, out var r) || !r.Hosts.Contains(host)) return;
            // Strikes are capped at 30, which keeps the shift below in range. The multiplier
            // itself is capped at 64 intervals: strikes 1,2,3 wait 1,2,4 intervals, and from
            // strike 7 on, 64.
            var strikes = Math.Min(r.Failures.GetValueOrDefault(host) + 1, 30);
            r.Failures[host] = strikes;
            r.RetryAfter[host] = _time.GetUtcNow() + _options.SyncInterval * Math.Min(1 << (strikes - 1), MaxRetryIntervals);
            // Clearing SyncedAt makes the host due again once its backoff ends.
            r.SyncedAt.Remove(host);                        // whatever we had from it is no good any more
        }
    }

    private static void Forget(HostedRoom r, NodeId host)
    {
        r.Hosts.Remove(host);
        r.LastHeard.Remove(host);
        r.SyncedAt.Remove(host);
        r.Failures.Remove(host);
        r.RetryAfter.Remove(host);
    }

    /// <summary>Remember other nodes that claim to host a room we host, to ask later about replacing
    /// a dead host. A known host is never a candidate; the total is capped, and the caller
    /// must have bounded the set already (a query carries up to 16 hosts, and every query may).</summary>
    public void AddCandidates(SealedObjectId room, IEnumerable<NodeId> hosts, NodeId self)
    {
        ArgumentNullException.ThrowIfNull(hosts);
        lock (_lock)
        {
            if (!_rooms.TryGetValue(room, out var r)) return;
            foreach (var h in hosts)
            {
                // Stops at the cap instead of evicting, so candidates already queued keep their
                // place.
                if (r.Candidates.Count >= MaxCandidates) return;
                if (h != self && !r.Hosts.Contains(h)) r.Candidates.Add(h);
            }
        }
    }

    /// <summary>Candidates to ask about, taken off the rooms' lists, without recording that they've been asked yet.</summary>
    public IReadOnlyList<(SealedObjectId Room, NodeId Host)> TakeCandidates(int max)
    {
        lock (_lock)
        {
            List<(SealedObjectId, NodeId)> taken = [];
            foreach (var (room, r) in _rooms)
            {
                // Each room gives up at most what is still missing from max, so the total taken
                // never goes over max.
                foreach (var host in r.Candidates.Take(max - taken.Count).ToList())
                {
                    r.Candidates.Remove(host);
                    taken.Add((room, host));
                }
                if (taken.Count >= max) break;
            }
            return taken;
        }
    }

    /// <summary>Which hosts each room has already been copied from since it last gained objects, so a
    /// new host gets copies instead of nothing — the alternative was every host holding the same
    /// everything. The same host may come back once the room has changed since.</summary>
    public IReadOnlyList<(SealedObjectId Room, NodeId Host)> DueForSync(int maxRooms, int hostsPerRoom)
    {
        var now = _time.GetUtcNow();
        // A host we haven't heard from in a while is due again even when nothing changed.
        var quiet = now - _options.HostTtl / 4;
        lock (_lock)
        {
            var due = _rooms
                .Where(r => r.Value.Hosts.Any(h => DueFor(r.Value, h)))
                .ToList();

            // Not in room order, so the same rooms don't take the whole pass every time.
            Random.Shared.Shuffle(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(due));
            List<(SealedObjectId, NodeId)> plan = [];
            foreach (var (room, r) in due.Take(maxRooms))
            {
                var candidates = r.Hosts.Where(h => DueFor(r, h)).ToArray();
                Random.Shared.Shuffle(candidates);
                foreach (var host in candidates.Take(hostsPerRoom))
                {
                    // Records the change count this host is now synced to, so it isn't due again
                    // until the room changes or goes quiet. This is written as planned, before the
                    // sync has run.
                    r.SyncedAt[host] = r.Changes;
                    plan.Add((room, host));
                }
            }
            return plan;
        }

        // A host whose backoff is still running is never due. A host never synced has the sentinel
        // -1, which never equals Changes, so it is due.
        bool DueFor(HostedRoom r, NodeId h) => r.RetryAfter.GetValueOrDefault(h) <= now
            && (r.SyncedAt.GetValueOrDefault(h, -1) != r.Changes || r.LastHeard.GetValueOrDefault(h) < quiet);
    }

    /// <summary>
    /// The rooms another node hosts for us — what this node asks it about when it leaves, so
    /// another host of each picks up the object instead of it being lost.
    /// </summary>
    public IReadOnlyList<SealedObjectId> RoomsSharedWith(NodeId host)
    {
        lock (_lock)
            return [.. _rooms.Where(r => r.Value.Hosts.Contains(host)).Select(r => r.Key)];
    }

    /// <summary>True if this user is under their posting rate limit.</summary>
    public bool TryCountPost(UserId user)
    {
        var now = _time.GetUtcNow();
        lock (_lock)
        {
            if (!_posts.TryGetValue(user, out var q))
                _posts[user] = q = new Queue<DateTimeOffset>();
            // A sliding one-minute window: timestamps older than a minute leave the queue before
            // the count is compared.
            while (q.Count > 0 && now - q.Peek() > TimeSpan.FromMinutes(1))
                q.Dequeue();
            // A refused post isn't counted, so retrying doesn't stretch the window.
            if (q.Count >= PostsPerMinuteFor(user)) return false;
            q.Enqueue(now);
            return true;
        }
    }

    /// <summary>
    /// Add items to a hosted room. Unknown items go back for relaying. Any room this node hosts is
    /// accepted — the signature rule is the same as for one it was asked to host.
    /// </summary>
    public IReadOnlyList<byte[]> Add(SealedObjectId room, IEnumerable<byte[]> items, ItemSource source,
        UserId? poster = null) => Store(room, items, source, poster: poster);
    /// <summary>Put back items recovered from our own storage after a restart.</summary>
    public IReadOnlyList<byte[]> AddRestored(SealedObjectId room, IEnumerable<byte[]> items)
        => Store(room, items, ItemSource.Restore);

    /// <summary>
    /// One page of a room, oldest first, for reading it without holding the whole thing in memory.
    /// Returns nothing for a room we don't host.
    /// </summary>
    public (IReadOnlyList<byte[]> Items, ulong Next) Page(SealedObjectId room, ulong from, int max)
        => IsHosted(room) ? _store.Page(room, from, max, Jaw.Core.Protocol.RoomMessages.MaxItemBytesPerFrame) : ([], from);

    /// <summary>The ids of the newest items we hold, up to 20,000 — for copying one node's room to another.</summary>
    public IReadOnlyList<byte[]> Ids(SealedObjectId room)
        => IsHosted(room) ? _store.NewestIds(room, Jaw.Core.Protocol.RoomMessages.MaxHaveIds)
            : (IReadOnlyList<byte[]>)[];

    /// <summary>
    /// The items from another node's list that we don't already have — what a sync round fetches.
    /// Lookups are batched on the store's side, so the question costs disk reads rather than
    /// holding every item we have in memory just to ask it.
    /// </summary>
    public IReadOnlyList<byte[]> Missing(SealedObjectId room, IEnumerable<byte[]> theirIds)
    {
        ArgumentNullException.ThrowIfNull(theirIds);
        if (!IsHosted(room)) return [];
        // Ids are compared as hex strings, since byte arrays compare by reference.
        HashSet<string> theirs = [.. theirIds.Select(Convert.ToHexString)];
        // These are items we hold that the other node didn't list, limited to our newest 20,000,
        // and looked up in batches of 256.
        var unknown = Ids(room).Where(id => !theirs.Contains(Convert.ToHexString(id))).ToList();
        return [.. unknown.Chunk(256).SelectMany(batch => _store.Find(room, batch))];
    }

    /// <summary>
    /// The bytes of these items from this room, in whatever form we hold them — which is not
    /// necessarily the same as what SyncState returns once newer state has overtaken them.
    /// </summary>
    public IReadOnlyList<byte[]> Find(SealedObjectId room, IReadOnlyCollection<byte[]> ids)
        => IsHosted(room) ? _store.Find(room, ids)
            : (IReadOnlyList<byte[]>)[];


    /// <summary>Newest messages that were removed to fit the history budget.</summary>
    public (IReadOnlyList<byte[]> Ids, long Total) Dropped(SealedObjectId room, int max)
        => IsHosted(room) ? (max > 0 ? _store.DroppedIds(room, max) : [], _store.Stats(room).Dropped)
            : (Array.Empty<byte[]>(), 0L);

    /// <summary>Integrity ticks managed objects would have received since they last heard
    /// — a managed object's state isn't advertised over gossip, so a sync is the
    /// only way to hear.</summary>
    public long LastSequence(SealedObjectId room) => _store.LastSequence(room);

    /// <summary>
    /// A managed object's current state, in the newest available form: its newest ticks,
    /// from whichever window still holds them.
    /// </summary>
    public IReadOnlyList<byte[]> StateItemsAfter(SealedObjectId room, IReadOnlyCollection<byte[]> ids, long sequence)
        => _store.StateItemsAfter(room, ids, sequence);

    /// <summary>Forget messages another object's own say-so withdrew. Non-hosted objects have
    /// nothing stored here, so there is nothing to do.</summary>
    public PurgeResult? Purge(RoomPurge purge)
    {
        ArgumentNullException.ThrowIfNull(purge);
        if (!IsHosted(purge.Room)) return null;
        // The timestamp and MaxDeleted go to the store, which also caps how many dropped ids it
        // keeps.
        var r = _store.Purge(purge.Room, purge.Items, _time.GetUtcNow().ToUnixTimeMilliseconds(), MaxDeleted);
        if (r.Removed > 0)
        {
            // Re-read rather than subtracted, so the usage figures can't drift out of step with
            // what the store actually holds.
            var u = _store.Stats(purge.Room);
            lock (_lock)
            {
                var before = _usage.GetValueOrDefault(purge.Room, Usage.Empty);
                // The drop is our recorded bytes minus what the store now holds. The clamp stops a
                // stale record from pushing the total negative.
                _totalBytes = Math.Max(0, _totalBytes - (before.MessageBytes + before.StateBytes - u.Bytes));
                // The allowance comes from the old record, because the store's stats don't carry
                // it.
                _usage[purge.Room] = new Usage(u.Bytes - u.StateBytes, u.Count - u.StateCount, u.StateBytes, u.OldestArrived, before.Allowance, u.OldestTime);
            }
            Interlocked.Increment(ref _version);
        }
        return r;
    }

    /// <summary>Stored as given — validity is checked where dates are read. Returns false if older.</summary>
    public bool SetListing(RoomListing listing)
    {
        ArgumentNullException.ThrowIfNull(listing);
        // Signature first, so an unverified listing never touches the lock.
        if (!listing.VerifySignature()) return false;   // only the object's write key can say what it's called
        lock (_lock)
        {
            if (!_rooms.TryGetValue(listing.Id, out var r)) return false;
            // Checked by version rather than by who sent it, so a listing can reach an object
            // through any neighbour that holds a newer one.
            if (r.Listing is { } current && current.Sequence >= listing.Sequence) return false;
            r.Listing = listing;
            _version++;
            return true;
        }
    }

    public RoomListing? Listing(SealedObjectId room)
    {
        lock (_lock) return _rooms.TryGetValue(room, out var r) ? r.Listing : null;
    }

    public IReadOnlyList<RoomListing> Listings()
    {
        lock (_lock) { List<RoomListing> all = []; all.AddRange(_rooms.Values.Select(r => r.Listing).OfType<RoomListing>()); return all; }
    }

    /// <summary>
    /// Order listings by recent activity and membership. The room's activity is what we
    /// know that someone says — posts and joins here — never anything the objects themselves
    /// choose to do: a room busy months ago sinks.
    /// </summary>
    public IReadOnlyList<RoomListing> RankByActivity(IEnumerable<RoomListing> listings)
    {
        ArgumentNullException.ThrowIfNull(listings);
        var now = _time.GetUtcNow();
        lock (_lock)
            return [.. listings
                .Select(l => (Listing: l, Score: Rooms.RoomRanking.Score(l.Members,
                    _rooms.TryGetValue(l.Id, out var r) ? r.LastActive : default, now)))
                .OrderByDescending(x => x.Score).ThenByDescending(x => x.Listing.Members)
                .Select(x => x.Listing)];
    }

    /// <summary>Hosted rooms including their items, for saving to disk.</summary>
    public IReadOnlyList<SavedRoom> Export()
    {
        // Message counts aren't kept: the store is the persistent form of those now, and
        // Import recounts what the store reads back rather than trusting a number written
        // while the two weren't kept apart — so an old state file loads the same way a
        // new one does.
        lock (_lock)
        {
            List<SavedRoom> rooms = [];
            rooms.AddRange(_rooms.Select(r => new SavedRoom(r.Key,
                r.Value.WantedAt?.ToUnixTimeMilliseconds() ?? 0,
                [.. r.Value.Hosts], r.Value.Listing, [],
                r.Value.LastActive.ToUnixTimeMilliseconds(),
                r.Value.ForGroup)));
            return rooms;
        }
    }

    public void Import(IEnumerable<SavedRoom> rooms)
    {
        ArgumentNullException.ThrowIfNull(rooms);
        List<(SealedObjectId, IReadOnlyList<byte[]>)> toMigrate = [];
        List<SealedObjectId> hopDropped = [];
        lock (_lock)
        {
            foreach (var saved in rooms)
            {
                // A room kept only for the forwarder isn't carried over a restart: nothing
                // would ever release it, so keeping it would be the same unbounded accumulation —
                // just persisted.
                if (saved.ForGroup == ForwarderGroup && saved.WantedAt == 0)
                {
                    hopDropped.Add(saved.Room);
                    continue;
                }
                // A missing LastActive counts as active now, so an old state file doesn't make
                // every room look inactive. CreatedAt is restart time, which restarts the
                // empty-room period.
                var r = new HostedRoom { LastActive = saved.LastActive > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(saved.LastActive) : _time.GetUtcNow(), CreatedAt = _time.GetUtcNow() };
                // -1 means wanted from now, 0 or below means never wanted, and anything else is a
                // saved millisecond time.
                r.WantedAt = saved.WantedAt == -1 ? _time.GetUtcNow()
                    : saved.WantedAt <= 0 ? null
                    : DateTimeOffset.FromUnixTimeMilliseconds(saved.WantedAt);
                r.ForGroup = saved.ForGroup;
                r.Hosts.UnionWith(saved.Hosts);
                // Restored hosts count as just heard, so they get a full HostTtl to show up before
                // ExpireHosts removes them.
                foreach (var h in saved.Hosts) r.LastHeard.TryAdd(h, _time.GetUtcNow());
                // A listing named by its bytes: state saved before that, or tampered with,
                // is dropped rather than trusted — the next one we're handed replaces it.
                if (saved.Listing is { } l && l.Id == saved.Room && l.VerifySignature())
                    r.Listing = l;
                _rooms[saved.Room] = r;
                // Collected so they can be stored after the lock is released, because Store takes
                // the lock itself.
                if (saved.Items.Count > 0) toMigrate.Add((saved.Room, saved.Items));
            }
        }
        foreach (var id in hopDropped)
            _store.DeleteRoom(id);
        if (hopDropped.Count > 0)
        {
            LogHopRoomsDropped(hopDropped.Count);
            Interlocked.Increment(ref _version);
        }
        // Old state files kept items in the state file; those move into the store on the next start,
        // where they age out under the same rules as anything else. Nothing tells them apart
        // afterwards — it's all ordinary history now, recounted from what the store reads back.
        foreach (var (room, items) in toMigrate)
        {
            // Migration items don't raise ItemsAdded, so moving old files isn't broadcast as news.
            var accepted = Store(room, items, ItemSource.Migration, notify: false);
            LogMigrated(room, accepted.Count);
        }
        if (toMigrate.Count > 0) Interlocked.Increment(ref _version);
    }

    public void EnforceBudget()
    {
        lock (_trimLock)
        {
            // The pass cap stops the loop if trimming keeps freeing bytes but never gets under the
            // budget.
            for (var pass = 0; pass < 10_000; pass++)
            {
                SealedObjectId? holding;
                long excess;
                lock (_lock)
                {
                    // Rooms kept for others first, because that is what the share applies to;
                    // once those are down, what is left over is the same whether the share exists at all.
                    excess = ForOthersBytesLocked() - ForOthersBudget;
                    // OrderBy is stable, so among rooms with the same OldestArrived the first in
                    // dictionary order is trimmed first.
                    holding = excess > 0
                        ? _usage.Where(u => u.Value.MessageBytes > 0 && _rooms.TryGetValue(u.Key, out var r) && !Wanted(r))
                            .OrderBy(u => u.Value.OldestArrived).Select(u => u.Key).FirstOrDefault()
                        : null;
                    if (holding is null)
                    {
                        // Once the others' share is under its limit, the whole budget is measured
                        // across every room, wanted ones included.
                        excess = _totalBytes - _history.Bytes;
                        holding = excess > 0
                            ? _usage.Where(u => u.Value.MessageBytes > 0)
                                .OrderBy(u => u.Value.OldestArrived).Select(u => u.Key).FirstOrDefault()
                            : null;
                    }
                }
                // The room holding the oldest messages gives up enough of them to get back under,
                // with some slack so the next item doesn't start it all again.
                if (holding is null || Trim(holding, excess + TrimSlack, long.MaxValue).Count == 0) return;
            }
        }
    }

    /// <summary>The periodic work: drop what's too old and what's over budget.</summary>
    public void Maintain()
    {
        // Age expiry runs first, so whatever it frees counts before the budget trims anything
        // else.
        ExpireOld();
        EnforceBudget();
        PruneStateWindows();
        _store.ReleaseIdle(_history.IdleAfter); // queries read file sizes and the index only, but
        // every window adds up across the rooms one node keeps.
    }

    /// <summary>Forget what is older than the oldest age the history is kept for — for rooms with
    /// something old in them, which the sweep consults the index for rather than rescanning month-old
    /// rooms when there is nothing there that could have aged out.</summary>
    public long ExpireOld()
    {
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        // The clamp keeps the cutoff at or above zero when MaxAge is longer than the clock time
        // since the epoch.
        var cutoff = now - (long)Math.Min(_history.MaxAge.TotalMilliseconds, now);
        long forgotten = 0;
        lock (_trimLock) // take turns with trimming, so the two don't race over the same index
        {
            List<SealedObjectId> due;
            lock (_lock)
                due = _usage.Where(u => u.Value.MessageCount > 0 && u.Value.OldestTime > 0 && u.Value.OldestTime < cutoff)
                    .Select(u => u.Key).ToList();
            foreach (var room in due)
            {
                long bytes = 0, count = 0;
                ExpireResult result;
                do
                {
                    result = _store.RemoveOlderThan(room, cutoff, ExpireBatch);
                    bytes += result.Bytes;
                    count += result.Count;
                }
                while (result.Count == ExpireBatch && forgotten + count < MaxExpiredPerCall);
                lock (_lock)
                {
                    if (_usage.TryGetValue(room, out var u))
                        _usage[room] = u with
                        {
                            MessageBytes = Math.Max(0, u.MessageBytes - bytes),
                            MessageCount = Math.Max(0, u.MessageCount - count),
                            OldestTime = result.OldestTimeAfter,
                            OldestArrived = result.OldestArrivedAfter,
                        };
                    // Taken from the total even when the room's usage entry has gone, because the
                    // bytes left the store.
                    _totalBytes = Math.Max(0, _totalBytes - bytes);
                }
                if (count > 0) LogExpired(room, count, _history.MaxAge.TotalDays);
                forgotten += count;
                if (forgotten >= MaxExpiredPerCall) return forgotten; // the rest waits for the next pass
            }
        }
        return forgotten;
    }

    /// <summary>Messages removed per store call, so the files are never locked for one large
    /// sweep. Returned per call too, so the bookkeeping goes with the batches rather
    /// than with however many accumulated in one place.</summary>
    private const int ExpireBatch = 1000;

    /// <summary>How many messages a single sweep pass may forget, across a whole overloaded node: the
    /// pass takes turns with trimming, so an unbounded catch-up after a long outage would
    /// hold that lock for everyone's room for as long as the node was down.</summary>
    private const int MaxExpiredPerCall = 50_000;

    private List<byte[]> Store(SealedObjectId room, IEnumerable<byte[]> items, ItemSource source,
        bool notify = true, UserId? poster = null)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Items for a room we don't host are refused as a whole.
        if (!IsHosted(room)) return [];
        var restoring = source == ItemSource.Restore;

        List<NewItem> fresh = [];
        HashSet<string> offered = [];
        // Fixed for the whole call rather than read per item, so admitting a burst of state items
        // can't slip past the bound between checks — the same reason MaxItemsPerRoom is fixed.
        var allowance = StateAllowance(room);
        // Counted in doubles so a large budget times its share can't overflow. It is capped at
        // long.MaxValue.
        var worldBytes = (long)Math.Min((double)long.MaxValue, _history.Bytes * _history.StateShareOfBudget);
        var now = _time.GetUtcNow();
        long roomState, totalState, poolState;
        lock (_lock)
        {
            roomState = _usage.TryGetValue(room, out var u) ? u.StateBytes : 0;
            // This reads every room's state. The result is a snapshot, and concurrent Store calls
            // can each pass against it.
            totalState = _usage.Values.Sum(x => x.StateBytes);
            // This account's own state rate is the one thing a single writer can be charged for: the
            // node-wide pool is shared with forwarded and relayed items, so a busy account elsewhere
            // could park its state as refused without ever attacking this one.
            poolState = poster is null ? 0 : RecentStateBy(poster, room, now);
        }
        var budget = _history.StateBytesPerAccountPerHour;
        int stateStoredAsHistory = 0;
        // The age rule is checked here rather than at the wire, so every item — local or relayed,
        // restored from our own files, imported from a migration — is held to it.
        int refusedByAge = 0;
        int refusedByWriteKey = 0;
        // The time each stored item speaks for, which is how active the room has been.
        Dictionary<string, long> activity = new(StringComparer.Ordinal);

        // A header may arrive in the same batch as the items it governs — a client that took a
        // room over sends both at once, and the announcement it owes everyone comes from whichever
        // items got accepted. Headers first, in version order, so their own items below have
        // one to check against.
        foreach (var (headerItem, _) in items.Select(b => TryDecodeFor(room, b)).OfType<SealedItem>()
            .Where(i => i.Type == SealedItemType.Header)
            .Select(i => (Item: i, Header: i.TryHeader()))
            .Where(x => x.Header is not null)
            .OrderBy(x => x.Header!.Sequence))
            TakeHeader(headerItem);
        // Header items ahead of the rest, so the items below are checked against a header that came
        // in the same batch.
        foreach (var b in items.OrderBy(b => b.Length > 1 && b[1] == (byte)SealedItemType.Header ? 0 : 1))
        {
            var item = TryDecodeFor(room, b);
            // Items that don't decode, belong to another room, or repeat an id in the batch are
            // skipped without counting as refusals.
            if (item is null || !offered.Add(Convert.ToHexString(item.Id))) continue;
            // A state or history item needs the object's own header before it means anything here:
            // that's the only way to know what it's for, what its signature must be, and how long
            // it may live. Without it we let go of it — something that comes to know is asked again;
            // one nobody holds the header for can never do anything anyway.
            if (item.Type == SealedItemType.Header ? !TakeHeader(item)
                : CheckWrite(item, source == ItemSource.App) is not null) { refusedByWriteKey++; continue; }
            var rule = ObjectItemAge.Check(item, source, now, _history);
            // -1 is the refusal value. Any other result is stored with the item as its rule.
            if (rule == ObjectItemAge.Refused) { refusedByAge++; continue; }
            bool state = item.IsState
                // The object's own allowance, not the node's default, is what bounds what this room may
                // protect: a configured raise by the object author authorises storing state beyond
                // the default for this room, instead of having it to fall back to ordinary history.
                && (allowance == 0 || roomState + b.Length <= allowance)
                && totalState + b.Length <= worldBytes
                && (poster is null || budget == 0 || poolState + b.Length <= budget);
            // State that didn't fit is still kept, as ordinary history; counted for the warning below.
            if (item.IsState && !state) stateStoredAsHistory++;
            // The running totals go up as items are admitted, so later items in the batch see the
            // earlier ones.
            if (state) { roomState += b.Length; totalState += b.Length; poolState += b.Length; }
            fresh.Add(new NewItem(item.Id, b, state, rule));

            // Posts and headers don't feed room activity, so only other item types move
            // LastActive.
            if (item.Type is SealedItemType.KeyRequest or SealedItemType.Header) continue;
            activity[Convert.ToHexString(item.Id)] = item.IsTimed
                ? item.SentAt
                : source == ItemSource.App ? now.ToUnixTimeMilliseconds() : 0;
        }
        if (refusedByAge > 0) LogRefusedByAge(room, refusedByAge, source);
        if (refusedByWriteKey > 0) LogRefusedByWriteKey(room, refusedByWriteKey, source);

        // Restoring passes a flag so the store can keep restored items as they were; it may refuse
        // or supersede some of what was offered.
        var accepted = _store.Add(room, fresh, now.ToUnixTimeMilliseconds(), restoring);
        if (accepted.Count == 0) return [];

        lock (_lock)
            if (_rooms.TryGetValue(room, out var ar))
            {
                // Changes moves on, so every host is due for sync again.
                ar.Changes++;
                // Item times are checked, so the newest of them is as good an answer to how
                // active the room has been as the wall clock we would otherwise use.
                var seen = accepted.Select(a => activity.GetValueOrDefault(Convert.ToHexString(a.Id))).DefaultIfEmpty(0).Max();
                if (seen > 0)
                {
                    // Never past what this node saw itself — a timestamp ahead of the clock is exactly
                    // what an object chooses, and the ranking says it doesn't decide its own standing.
                    var t = DateTimeOffset.FromUnixTimeMilliseconds(Math.Min(seen, now.ToUnixTimeMilliseconds()));
                    // LastActive only moves forward.
                    if (t > ar.LastActive) ar.LastActive = t;
                }
            }
        if (poster is not null)
        {
            // What the store actually kept, not what arrived: refused and superseded state
            // costs the sender nothing, or the window was the limit in name only.
            var stateBytes = accepted.Where(i => i.State).Sum(i => (long)i.Data.Length);
            if (stateBytes > 0)
                lock (_lock)
                {
                    var key = (poster, room);
                    if (!_stateByPoster.TryGetValue(key, out var window))
                        _stateByPoster[key] = window = new();
                    // Charged at now, so the hour-long window runs from when the bytes were
                    // accepted.
                    window.Enqueue((now, stateBytes));
                }
        }
        var stateStored = accepted.Where(i => i.State).Sum(i => (long)i.Data.Length);
        var posts = accepted.Where(i => !i.State).ToList();

        long messageCount;
        bool reachedNearLimit;
        lock (_lock)
        {
            var u = _usage.TryGetValue(room, out var found) ? found : Usage.Empty;
            // Restored items get arrival 1, the oldest possible nonzero value, so they are trimmed
            // first. Trim's recent-drop warning leaves them out with its greater-than-1 check.
            var arrived = restoring ? 1 : _time.GetUtcNow().ToUnixTimeMilliseconds();
            var oldestArrived = posts.Count == 0 ? u.OldestArrived
                : u.OldestArrived == 0 ? arrived
                : Math.Min(u.OldestArrived, arrived);
            var oldestTime = posts.Select(i => i.Time > 0 ? i.Time : arrived).Append(u.OldestTime).Where(t => t > 0).DefaultIfEmpty(0).Min();
            // Whether the room was already near its allowance before this batch, so the warning
            // below is given once, when it gets there.
            var nearLimit = allowance > 0 && u.StateBytes * 5 >= allowance * 4;
            u = u with
            {
                MessageBytes = u.MessageBytes + posts.Sum(i => (long)i.Data.Length),
                MessageCount = u.MessageCount + posts.Count,
                StateBytes = u.StateBytes + stateStored,
                OldestArrived = oldestArrived,
                OldestTime = oldestTime,
            };
            _usage[room] = u;
            _totalBytes += accepted.Sum(i => (long)i.Data.Length);
            messageCount = u.MessageCount;
            reachedNearLimit = !nearLimit && allowance > 0 && u.StateBytes * 5 >= allowance * 4;
        }
        // StateBytesOf re-reads under the lock, so it may include a concurrent batch.
        if (reachedNearLimit) LogStateNearLimit(room, StateBytesOf(room), allowance);
        if (stateStoredAsHistory > 0) LogStateOverAllowance(room, stateStoredAsHistory, allowance);
        var stored = accepted.Select(i => i.Data).ToList();
        if (notify)
            ItemsAdded?.Invoke(room, stored);
        // Over the item cap, the room is trimmed by count alone: a byte goal of 0 with keepCount
        // at the cap.
        if (messageCount > _options.MaxItemsPerRoom)
            lock (_trimLock) Trim(room, 0, _options.MaxItemsPerRoom);
        // TotalBytes takes the lock itself, so it is read here only after the lock above has been
        // released.
        if (TotalBytes > _history.Bytes) EnforceBudget();
        return stored;
    }

    private TrimResult Trim(SealedObjectId room, long bytes, long keepCount)
    {
        var now = _time.GetUtcNow();
        // The store does the measuring and the removals — this node's whole history was being
        // read back into memory, item for item, once every thirty seconds; now only what
        // is removed is read again, and that once.
        var r = _store.TrimOldest(
            room, bytes, keepCount, _history.MaxDroppedPerRoom, now.ToUnixTimeMilliseconds());
        lock (_lock)
        {
            if (_usage.TryGetValue(room, out var u))
                _usage[room] = u with
                {
                    MessageBytes = Math.Max(0, u.MessageBytes - r.Bytes),
                    MessageCount = Math.Max(0, u.MessageCount - r.Count),
                    OldestArrived = r.OldestArrivedAfter,
                };
            // Usage is already gone for a room dropped during the trim, but its bytes still come
            // off the total.
            _totalBytes = Math.Max(0, _totalBytes - r.Bytes);
        }
        if (r.Count > 0)
        {
            LogTrimmed(room, r.Count, r.Bytes);
            // Said at most once an hour — the dropping that follows is normal.
            if (r.NewestRemovedArrived > 1
                && now - DateTimeOffset.FromUnixTimeMilliseconds(r.NewestRemovedArrived) < _history.KeepRecent
                && now - _lastRecentWarning > TimeSpan.FromHours(1))
            {
                _lastRecentWarning = now;
                LogRecentDropped(_history.Bytes, _history.KeepRecent.TotalDays);
            }
        }
        return r;
    }

    /// <summary>Decode an item that has already been verified, or null if it belongs elsewhere.</summary>
    private static SealedItem? TryDecodeFor(SealedObjectId room, byte[] bytes)
    {
        try
        {
            var item = SealedItem.Decode(bytes);
            // Items for another room are treated the same as ones that don't decode.
            return item.Room == room ? item : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// What a user stored here in the last hour, in bytes. Called under _lock.
    /// </summary>
    private long RecentStateBy(UserId user, SealedObjectId room, DateTimeOffset now)
    {
        if (!_stateByPoster.TryGetValue((user, room), out var window)) return 0;
        while (window.Count > 0 && now - window.Peek().At > TimeSpan.FromHours(1)) window.Dequeue();
        return window.Sum(w => w.Bytes);
    }

    /// <summary>Forget rates that have aged out everywhere, so an account that stops writing doesn't
    /// leave an empty window behind.</summary>
    private void PruneStateWindows()
    {
        var now = _time.GetUtcNow();
        lock (_lock)
            foreach (var key in _stateByPoster.Keys.ToList())
                if (RecentStateBy(key.Item1, key.Item2, now) == 0) _stateByPoster.Remove(key);
    }

    /// <summary>The room's state bytes, for measuring it against its agreed allowance.</summary>
    internal long StateBytesOf(SealedObjectId room)
    {
        lock (_lock) return _usage.TryGetValue(room, out var u) ? u.StateBytes : 0;
    }

    /// <summary>The room is mostly filled with state, so a node owner may want to raise it before it
    /// silently falls back to history-only state.</summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Room {Room} is near its protected state allowance ({StateBytes} of {Allowance} bytes); a node owner may want to raise it")]
    private partial void LogStateNearLimit(SealedObjectId room, long stateBytes, long allowance);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Room {Room} is over its protected state allowance ({Allowance} bytes); {Count} new state items were stored as ordinary history")]
    private partial void LogStateOverAllowance(SealedObjectId room, int count, long allowance);

    [LoggerMessage(Level = LogLevel.Information, Message = "Room history ({Provider}): {Rooms} rooms, {Bytes} bytes stored, budget {Budget} bytes")]
    private partial void LogLoaded(string provider, int rooms, long bytes, long budget);

    [LoggerMessage(Level = LogLevel.Information, Message = "Dropped {Count} oldest items ({Bytes} bytes) from room {Room} to stay within limits")]
    private partial void LogTrimmed(SealedObjectId room, long count, long bytes);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The room history budget ({Budget} bytes) is too small to keep {Days} days of history; consider raising Jaw:Storage:History:Bytes")]
    private partial void LogRecentDropped(long budget, double days);

    [LoggerMessage(Level = LogLevel.Information, Message = "Moved {Count} items of room {Room} from the state file into the history store")]
    private partial void LogMigrated(SealedObjectId room, int count);

    [LoggerMessage(Level = LogLevel.Information, Message = "Dropped {Count} forwarder hop rooms saved before this start; forwarders keep nothing across restarts (#210)")]
    private partial void LogHopRoomsDropped(int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Couldn't host a room for the forwarder: {Reason} (#210)")]
    private partial void LogForwarderRoomRefused(string reason);

    [LoggerMessage(Level = LogLevel.Information, Message = "Dropped room {Room}: nothing new for a while (#141)")]
    private partial void LogRoomExpired(SealedObjectId room);

    [LoggerMessage(Level = LogLevel.Information, Message = "Forgot {Count} items of room {Room} older than {Days} days")]
    private partial void LogExpired(SealedObjectId room, long count, double days);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Refused {Count} items for room {Room} from {Source}: too old, timestamp in the future, or no valid receipt")]
    private partial void LogRefusedByAge(SealedObjectId room, int count, ItemSource source);

    [LoggerMessage(Level = LogLevel.Information, Message = "Refused {Count} items for object {Room} from {Source}: bad header, or not signed by its write key (#140)")]
    private partial void LogRefusedByWriteKey(SealedObjectId room, int count, ItemSource source);

    /// <summary>A room's owner deleted it: drop everything about it and remember that we did.</summary>
    public event Action<RoomDelete>? Deleted;

    /// <summary>Apply a signed deletion, and spread what we learned (or drop what we hold): our hosts
    /// stopped being asked about a room they already left.</summary>
    public (DeleteOutcome Outcome, IReadOnlyList<NodeId> Hosts) Delete(RoomDelete delete)
    {
        ArgumentNullException.ThrowIfNull(delete);
        var now = _time.GetUtcNow();
        IReadOnlyList<NodeId> hosts;
        lock (_lock)
        {
            // Already deleted here, and the received copy is still being refreshed — extend the
            // refusal so every node that drops it within its own retention window learns of it
            // before that window is up. Refreshed whatever else happened to the room since:
            // otherwise a node that had dropped its own copy when this arrived would relearn of it
            // no sooner than the pass that times out and asks again.
            if (_deleted.TryGetValue(delete.Room, out var known) && known.At > now)
            {
                // A repeat of a known deletion only extends the refusal. The copy first stored is
                // kept, and the new one isn't checked.
                _deleted[delete.Room] = (known.Delete, now + DeletedFor);
                _version++;
                return (DeleteOutcome.AlreadyDeleted, []);
            }
            var hosted = _rooms.ContainsKey(delete.Room);
            // A room we never held or dropped is left alone, so this node doesn't collect
            // deletions for strangers.
            if (!hosted && !_dropped.ContainsKey(delete.Room))
                return (DeleteOutcome.NotHere, []);
            // Checked against the current header only. With no header held, IsFrom receives null.
            if (!delete.IsFrom(_headers.GetValueOrDefault(delete.Room)?.Current))
                return (DeleteOutcome.Refused, []);

            // A room that was only dropped, not held, gets the refusal with no hosts to tell.
            hosts = hosted ? DropLocked(delete.Room, now) : [];
            if (_deleted.Count >= MaxDeleted && !_deleted.ContainsKey(delete.Room))
                _deleted.Remove(_deleted.MinBy(d => d.Value.At).Key);
            _deleted[delete.Room] = (delete, now + DeletedFor);
            _version++;
            Interlocked.Increment(ref _headersVersion);
        }
        // The file is deleted even when the room was only dropped, in case anything remained.
        _store.DeleteRoom(delete.Room);
        LogRoomDeleted(delete.Room);
        Deleted?.Invoke(delete);
        return (DeleteOutcome.Deleted, hosts);
    }

    /// <summary>The proof to tell whoever asks about the room, and the chance to remind
    /// anyone who still holds the object that it's gone. Its clock restarts with every ask that
    /// draws a reminder.</summary>
    public RoomDelete? Remind(SealedObjectId room)
    {
        var now = _time.GetUtcNow();
        lock (_lock)
        {
            if (!_deleted.TryGetValue(room, out var known)) return null;
            // An expired refusal is removed when it is looked up, instead of waiting for the next
            // expiry pass.
            if (known.At <= now) { _deleted.Remove(room); _version++; return null; }
            // Each reminder extends the refusal by a full DeletedFor from now.
            _deleted[room] = (known.Delete, now + DeletedFor);
            _version++;
            return known.Delete;
        }
    }

    /// <summary>Whether this room has been deleted and the refusal not yet aged out.</summary>
    public bool IsDeleted(SealedObjectId room)
    {
        lock (_lock) return IsDeletedLocked(room, _time.GetUtcNow());
    }

    private bool IsDeletedLocked(SealedObjectId room, DateTimeOffset now) =>
        _deleted.TryGetValue(room, out var d) && d.At > now;

    /// <summary>Drop refusals that have aged out, to keep the table bounded.</summary>
    private void ForgetExpiredDeletesLocked(DateTimeOffset now)
    {
        foreach (var room in _deleted.Where(d => d.Value.At <= now).Select(d => d.Key).ToList())
            _deleted.Remove(room);
    }

    /// <summary>Current deletions as (bytes, milliseconds) for the state file.</summary>
    public IReadOnlyList<(byte[] Delete, long DeletedFor)> ExportDeletes()
    {
        lock (_lock)
        {
            List<(byte[] Delete, long DeletedFor)> all = [];
            all.AddRange(_deleted.Select(d => (d.Value.Delete.Encode(), d.Value.At.ToUnixTimeMilliseconds())));
            return all;
        }
    }

    public void ImportDeletes(IEnumerable<(byte[] Delete, long DeletedFor)> saved)
    {
        ArgumentNullException.ThrowIfNull(saved);
        var now = _time.GetUtcNow();
        lock (_lock)
            // Bounded when read as well as when kept, so a file can't hold more refusals than a
            // node will itself keep.
            foreach (var (bytes, ms) in saved.Take(MaxDeleted))
            {
                var at = DateTimeOffset.FromUnixTimeMilliseconds(ms);
                // Expired refusals are skipped, and only deletions whose signature verifies are
                // restored.
                if (at <= now) continue;
                var delete = DecodeDelete(bytes);
                // A later entry for the same room overwrites an earlier one, so the count can stay
                // below the number read.
                if (delete?.VerifySignature() is true)
                    _deleted[delete.Room] = (delete, at);
            }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Deleted room {Room} at its owner's request (#212)")]
    private partial void LogRoomDeleted(SealedObjectId room);

    /// <summary>How long a deleted room's refusal to be hosted is remembered — the same
    /// as a dropped room's note.</summary>
    public static readonly TimeSpan DeletedFor = TombstoneFor;

    private static RoomDelete? DecodeDelete(byte[] bytes)
    {
        try { return RoomDelete.Decode(bytes); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Message and state figures are kept apart. Times are Unix milliseconds, with 0 for none. A
    /// null Allowance means the configured default.
    /// </summary>
    private sealed record Usage(long MessageBytes, long MessageCount, long StateBytes, long OldestArrived, long? Allowance, long OldestTime = 0)
    {
        public static Usage Empty { get; } = new(0, 0, 0, 0, null);
    }

    private sealed class HostedRoom
    {
        public DateTimeOffset? WantedAt { get; set; }
        public RoomListing? Listing { get; set; }
        public DateTimeOffset LastActive { get; set; }
        public DateTimeOffset CreatedAt { get; init; }
        /// <summary>
        /// default means never active, so a new room is judged by when it was created.
        /// </summary>
        public DateTimeOffset ActiveSince => LastActive == default ? CreatedAt : LastActive;
        public string? ForGroup { get;  set; }
        public bool Rehost { get; set; }
        public long Changes { get;  set; }
        public HashSet<NodeId> Hosts { get; } = new();
        /// <summary>
        /// The change count each host was last planned for. It is compared with Changes to decide
        /// whether the host is due.
        /// </summary>
        public Dictionary<NodeId, long> SyncedAt { get; } = new();
        public HashSet<NodeId> Candidates { get; } = new();      // other nodes that claim to host it
        public Dictionary<NodeId, DateTimeOffset> LastHeard { get; } = new();
        /// <summary>Syncs that failed outright, counted so a host that keeps failing backs off
        /// instead of being retried every interval. Cleared when it succeeds or is forgotten.</summary>
        public Dictionary<NodeId, int> Failures { get; } = new();
        public Dictionary<NodeId, DateTimeOffset> RetryAfter { get; } = new();
        /// <summary>Nodes we've sent a query to about this room, so each is only asked once a
        /// reasonable while rather than on every tick. DateTimeOffset so it can be bounded by age.</summary>
        public Dictionary<NodeId, DateTimeOffset> Asked { get; } = new();
        /// <summary>Who has answered a query about this room since it was set by a neighbour — whether
        /// or not we then connected to them. Checked alongside Asked, because a failed connect
        /// only means the question isn't settled for those who asked, not for the node that raised it.</summary>
        public HashSet<NodeId> Answered { get; } = new();
    }
}
