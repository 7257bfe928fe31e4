using Jaw.Core.Objects;

namespace Jaw.Core.Forwarding;

/// <summary>
/// Replay protection by ForwardLayer nonce within a Room.
///
/// All forwarded layers of one Room on a node land in one <see cref="ReplayGuard"/>. A Room may
/// fill its own bucket; it cannot evict another Room's nonces.
/// </summary>
public sealed class ReplayGuards
{
    /// <summary>Default bound on the number of Rooms with a guard.</summary>
    public const int MaxRooms = 1_000;

    readonly Dictionary<SealedObjectId, ReplayGuard> _guards;
    int _perRoom;
    int _maxRooms;

    public ReplayGuards(int perRoom, int maxRooms = MaxRooms)
    {
        _perRoom = perRoom;
        _maxRooms = maxRooms;
        _guards = new Dictionary<SealedObjectId, ReplayGuard>();
    }

    /// <summary>False when the layer is a replay, or its Room's bucket is full.</summary>
    public bool TryAccept(SealedObjectId room, ForwardLayer layer, DateTimeOffset now)
    {
        // A guard is created on first use, and each Room gets its own, so one Room filling up
        // cannot push out another Room's nonces.
        if (!_guards.TryGetValue(room, out var guard))
        {
            // Bounded separately so requests for many distinct Rooms cannot allocate
            // unbounded guards.
            if (_guards.Count >= _maxRooms)
                return false;
            // Every guard shares the same per-room bound; a guard removed by Forget is created
            // again empty.
            guard = _guards[room] = new ReplayGuard(_perRoom);
        }
        return guard.TryAccept(layer, now);
    }

    /// <summary>
    /// Forget a Room's nonces.
    /// </summary>
    public void Forget(SealedObjectId room) => _guards.Remove(room);
}
