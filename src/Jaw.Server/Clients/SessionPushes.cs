using Jaw.Core.Objects;
using Jaw.Core.Rooms;
using Jaw.Server.Objects;
using Jaw.Server.Rooms;

namespace Jaw.Server.Clients;

/// <summary>
/// The node-wide registry of the node's sessions.
///
/// Every connected session can hear from every room, hence one handler for
/// items taken in, one for signals relayed, one for data received temporarily, one for room deletions.
/// Each looks through <see cref="SessionSubscriptions"/> for who is <i>watching</i> the room
/// concerned and reaches only them; every session shares the one copy of
/// the data and keeps only a <i>record</i>, see <see cref="SessionSubscriptions"/>.
/// </summary>
/// <remarks>
/// Watching has a price. A hosted room's items only stay
/// past the host's retention if somebody watches the room (<see cref="ObjectStore.IsWatched"/>):
/// nobody watching, nobody is wanting them.
/// </remarks>
public sealed class SessionPushes : IDisposable
{
    /// <summary>
    /// The callbacks a session gives to receive deliveries. Deleted is optional; a session without
    /// it is simply not told about deletions.
    /// </summary>
    public sealed record Pusher(
        Action<SealedObjectId, IReadOnlyList<byte[]>> Items,
        Action<SealedObjectId, byte[], object?> Live,
        Action<SealedObjectId, byte[]> Temporary,
        Action<RoomDelete>? Deleted = null);

    readonly SessionSubscriptions _subscriptions;
    readonly ObjectStore _rooms;
    readonly LiveRelay _live;
    readonly TemporaryStore _temporary;
    /// <summary>
    /// Ordinal comparison, since ids are hex strings produced by Open.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, Pusher> _sessions = new(StringComparer.Ordinal);

    public SessionPushes(SessionSubscriptions subscriptions, ObjectStore rooms, LiveRelay live, TemporaryStore temporary)
    {
        _subscriptions = subscriptions;
        _rooms = rooms;
        _live = live;
        _temporary = temporary;
        _rooms.ItemsAdded += OnItems;
        _live.Received += OnLive;
        _temporary.EntryAdded += OnTemporary;
        _rooms.Deleted += OnDeleted;
        // Handing over IsWatched lets the store ask whether a room is watched without a dependency
        // back on this class.
        _rooms.IsWatched = _subscriptions.IsWatched;
    }
    // A connected session registers its pusher under a fresh random id.

    public string Open(Pusher pusher)
    {
        ArgumentNullException.ThrowIfNull(pusher);
        // 16 random bytes give a 32-character hex id, which is unlikely to collide with an open
        // one.
        var id = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        _sessions[id] = pusher;
        return id;
    }
    
    public void Watch(string session, SealedObjectId room) => _subscriptions.Add(session, room);

    public bool Watches(string session, SealedObjectId room) => _subscriptions.Watches(session, room);

    public void Close(string session)
    {
        // The session leaves the registry first, so events arriving between the two steps find no
        // pusher and skip it.
        _sessions.TryRemove(session, out _);
        _subscriptions.RemoveSession(session);
    }

    public void Dispose()
    {
        _rooms.ItemsAdded -= OnItems;
        _live.Received -= OnLive;
        _temporary.EntryAdded -= OnTemporary;
        _rooms.Deleted -= OnDeleted;
        // Dispose undoes every hookup made in the constructor.
        _rooms.IsWatched = null;
    }

    /// <summary>
    /// Tell one session that a room was deleted.
    /// </summary>
    public void TellDeleted(string session, RoomDelete delete)
    {
        ArgumentNullException.ThrowIfNull(delete);
        _sessions.GetValueOrDefault(session)?.Deleted?.Invoke(delete);
    }

    void OnDeleted(RoomDelete delete)
    {
        // Unlike Watching, this does not mark the room as wanted, because the room is being
        // deleted.
        foreach (var pusher in _subscriptions.SessionsFor(delete.Room)
                     .Select(s => _sessions.GetValueOrDefault(s)).OfType<Pusher>())
            pusher.Deleted?.Invoke(delete);
    }

    void OnItems(SealedObjectId room, IReadOnlyList<byte[]> items)
    {
        foreach (var pusher in Watching(room))
            pusher.Items(room, items);
    }

    void OnLive(SealedObjectId room, byte[] item, object? origin)
    {
        foreach (var pusher in Watching(room))
            pusher.Live(room, item, origin);
    }

    void OnTemporary(SealedObjectId room, byte[] entry)
    {
        foreach (var pusher in Watching(room))
            pusher.Temporary(room, entry);
    }

    /// <summary>
    /// Subscriptions whose session is no longer registered are dropped. A room counts as wanted
    /// only when at least one live pusher remains.
    /// </summary>
    List<Pusher> Watching(SealedObjectId room)
    {
        var pushers = _subscriptions
            .SessionsFor(room)
            .Select(s => _sessions.GetValueOrDefault(s))
            .OfType<Pusher>()
            .ToList();
        if (pushers.Count > 0) _rooms.MarkWanted(room);  // somebody is watching
        return pushers;
    }
    
}
