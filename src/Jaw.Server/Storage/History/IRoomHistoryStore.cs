using Jaw.Core.Objects;

namespace Jaw.Server.Storage.History;

/// <summary>
/// Where a node keeps the items of the rooms it stores, room by room, in the order they arrived. The object store
/// decides what is taken and what must go; this only keeps, measures, pages and removes, on disk, so nothing needs a
/// room's whole history in memory. Times are Unix milliseconds, with 0 for none.
/// </summary>
public interface IRoomHistoryStore
{
    /// <summary>What keeps the history, for the log.</summary>
    string Name { get; }

    /// <summary>Every room with history stored.</summary>
    IReadOnlyList<SealedObjectId> Rooms();

    /// <summary>A room's totals; all zero for a room with nothing stored.</summary>
    RoomHistoryStats Stats(SealedObjectId room);

    /// <summary>The room's own state allowance, or null for the configured default.</summary>
    long? StateAllowance(SealedObjectId room);

    /// <summary>Stores the room's own state allowance (null forgets it), so it outlives a restart.</summary>
    void SetStateAllowance(SealedObjectId room, long? bytes);

    /// <summary>Closes the files of rooms not used for this long; zero closes all of them.</summary>
    void ReleaseIdle(TimeSpan idleFor);

    /// <summary>Forgets everything about a room, its file included.</summary>
    void DeleteRoom(SealedObjectId room);

    /// <summary>
    /// Items after the position <paramref name="from"/>, oldest first, at most <paramref name="max"/> of them and about
    /// <paramref name="maxBytes"/> (always one, however large); <c>Next</c> is the position to ask from next time, or
    /// <paramref name="from"/> when there was nothing newer.
    /// </summary>
    (IReadOnlyList<byte[]> Items, ulong Next) Page(SealedObjectId room, ulong from, int max, int maxBytes);

    /// <summary>The ids of the newest items, newest first.</summary>
    IReadOnlyList<byte[]> NewestIds(SealedObjectId room, int max);

    /// <summary>The stored items with these ids, oldest first; ids not held are left out.</summary>
    IReadOnlyList<byte[]> Find(SealedObjectId room, IReadOnlyCollection<byte[]> ids);

    /// <summary>The ids of the newest messages trimmed to fit the budget, newest first.</summary>
    IReadOnlyList<byte[]> DroppedIds(SealedObjectId room, int max);

    /// <summary>The last position given to an item of this room, 0 when none was.</summary>
    long LastSequence(SealedObjectId room);

    /// <summary>Those of these ids that are stored as state at a position after <paramref name="sequence"/>.</summary>
    IReadOnlyList<byte[]> StateItemsAfter(SealedObjectId room, IReadOnlyCollection<byte[]> ids, long sequence);

    /// <summary>
    /// Removes these items and notes their ids, so they aren't taken again; at most <paramref name="maxDeleted"/> notes
    /// are kept per room, the oldest going first.
    /// </summary>
    PurgeResult Purge(SealedObjectId room, IReadOnlyList<byte[]> items, long nowMs, int maxDeleted);

    /// <summary>Removes up to <paramref name="max"/> messages dated before <paramref name="cutoffMs"/>, oldest first; state stays.</summary>
    ExpireResult RemoveOlderThan(SealedObjectId room, long cutoffMs, int max);

    /// <summary>
    /// Stores what is new among <paramref name="items"/> and returns those, in the order given. Items already held or
    /// purged are refused, and so are messages trimmed before unless <paramref name="restoring"/>: a restored item is
    /// taken back, dated as arrived at 1 so it is the first to go again.
    /// </summary>
    IReadOnlyList<NewItem> Add(SealedObjectId room, IReadOnlyList<NewItem> items, long nowMs, bool restoring);

    /// <summary>
    /// Removes the earliest arrived messages until at least <paramref name="bytes"/> are gone and no more than
    /// <paramref name="keepCount"/> remain, noting their ids as dropped (at most <paramref name="maxDropped"/> notes).
    /// </summary>
    TrimResult TrimOldest(SealedObjectId room, long bytes, long keepCount, int maxDropped, long nowMs);
}

/// <summary>A room's totals: everything stored, the state part of it, the oldest message, and how many were dropped.</summary>
public sealed record RoomHistoryStats(
    long Bytes, long Count, long StateBytes, long StateCount, long OldestArrived, long OldestTime, long Dropped);

/// <summary>An item to store: its id, its bytes, whether it is protected state, and its date (0: its arrival).</summary>
public sealed record NewItem(byte[] Id, byte[] Data, bool State, long Time);

/// <summary>How many stored items a purge removed, and how many of its ids were new to the notes.</summary>
public sealed record PurgeResult(long Removed, int NewNotes);

/// <summary>What a trim removed, the oldest arrival left among the messages, and the newest arrival it removed.</summary>
public sealed record TrimResult(long Bytes, long Count, long OldestArrivedAfter, long NewestRemovedArrived);

/// <summary>What an expiry removed, and the oldest date and arrival left among the messages.</summary>
public sealed record ExpireResult(long Bytes, long Count, long OldestTimeAfter, long OldestArrivedAfter);
