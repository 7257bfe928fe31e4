using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Objects;
using Jaw.Server.Persistence;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Objects;

/// <summary>One node's temporary entries and pickups for the rooms it hosts, held in memory and flushed to disk;
/// a room without a budget of its own shares the node's.</summary>
public sealed partial class TemporaryStore
{
    private readonly ObjectStore _rooms;
    private readonly TemporaryOptions _options;
    private readonly Storage.History.HistoryOptions _history;
    private readonly TimeProvider _time;
    private readonly ILogger<TemporaryStore> _logger;
    private readonly string _folder;
    private readonly Lock _lock = new();
    private readonly Dictionary<SealedObjectId, RoomEntries> _byRoom = new();
    private readonly Dictionary<SealedObjectId, long> _budgets = [];
    private readonly HashSet<SealedObjectId> _dirty = [];
    private long _bytes;

    public TemporaryStore(ObjectStore rooms, TemporaryOptions options, Storage.History.HistoryOptions history,
        NodeDataPaths paths, TimeProvider time, ILogger<TemporaryStore> logger)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _rooms = rooms;
        _options = options;
        _history = history;
        _time = time;
        _logger = logger;
        _folder = Path.Combine(paths.DataDirectory, "temporary");
    }

    /// <summary>A new, verified entry was taken in; the stream nodes must hear about it.</summary>
    public event Action<SealedObjectId, byte[]>? EntryAdded;

    /// <summary>Takes in an entry. What's stored is the bytes that came in, checked; an entry we already have
    /// or one a held pickup collects is <see cref="TemporaryResult.Known"/>.</summary>
    public TemporaryOutcome<TemporaryEntry> AddEntry(byte[] bytes, bool fromApp)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        TemporaryEntry entry;
        try
        {
            entry = TemporaryEntry.Decode(bytes);
        }
        catch (FormatException bad)
        {
            return Refused<TemporaryEntry>(bad.Message);
        }

        if (!_rooms.IsHosted(entry.Room))
            return Refused<TemporaryEntry>("Ask this node to host the room first.");

        var writers = _rooms.WriteKeys(entry.Room, fromApp);
        if (writers.Count == 0)
            return Refused<TemporaryEntry>("This room has no write key yet, so it can't take temporary entries.");
        if (!writers.Any(entry.IsSignedBy))
            return Refused<TemporaryEntry>("Not signed by this object's current write key.");

        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        var skew = (long)_history.ClockSkew.TotalMilliseconds;
        if (entry.ExpiresAt <= now)
            return Refused<TemporaryEntry>("This entry has expired.");
        // The ceiling allows the full lifetime plus skew, so a sender whose clock runs ahead by up
        // to the skew is not refused for an entry of maximum lifetime.
        if (entry.ExpiresAt > now + (long)TemporaryEntry.MaxLifetime.TotalMilliseconds + skew)
            return Refused<TemporaryEntry>($"A temporary entry lives at most {TemporaryEntry.MaxLifetime.TotalDays:0} days.");
        // Only entries from an app have their send time checked; ones relayed from other nodes may
        // have been sent long ago and still be valid.
        if (fromApp && Math.Abs(entry.SentAt - now) > skew)
            return Refused<TemporaryEntry>($"Your device's clock is more than {_history.ClockSkew.TotalMinutes:0} minutes off. Set it to the right time and try again.");

        var id = Convert.ToHexString(entry.Id);
        lock (_lock)
        {
            var room = RoomFor(entry.Room);
            // Sweeping first frees the bytes of expired items before Fits runs and keeps an
            // expired duplicate from counting as Known.
            Sweep(entry.Room, room, now);
            if (room.Entries.ContainsKey(id))
                return new(TemporaryResult.Known, entry);
            // An entry whose pickup is already held has been collected, so taking it in again
            // would bring back something a reader already removed.
            if (room.Pickups.Values.Any(p => p.Pickup.Collects(entry)))
                return new(TemporaryResult.Known, entry);
            if (!Fits(entry.Room, room, bytes.Length))
                return Refused<TemporaryEntry>("This room's space for temporary entries on this node is full; try again later.");

            // Positions only grow and are never reused, which lets Page use them as a cursor that
            // never skips or repeats an entry.
            room.Entries[id] = (entry, bytes, room.Next++);
            Count(room, bytes.Length);
            MarkDirty(entry.Room, room);
        }

        // Raised outside the lock so handlers can call back into the store without waiting on it.
        EntryAdded?.Invoke(entry.Room, bytes);
        return new(TemporaryResult.Added, entry);
    }

    /// <summary>Takes in a pickup signed by its own key; it removes the entry it collects, its bytes counted
    /// like an entry's so they're swept and flushed with them.</summary>
    public TemporaryOutcome<TemporaryPickup> AddPickup(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        TemporaryPickup pickup;
        try
        {
            pickup = TemporaryPickup.Decode(bytes);
        }
        catch (FormatException bad)
        {
            return Refused<TemporaryPickup>(bad.Message);
        }

        if (!pickup.Verify())
            return Refused<TemporaryPickup>("The pickup isn't signed by its key.");
        if (!_rooms.IsHosted(pickup.Room))
            return Refused<TemporaryPickup>("Ask this node to host the room first.");

        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        if (pickup.ExpiresAt <= now)
            return new(TemporaryResult.Known, pickup);

        var id = Convert.ToHexString(pickup.EntryId);
        lock (_lock)
        {
            var room = RoomFor(pickup.Room);
            Sweep(pickup.Room, room, now);
            if (room.Pickups.ContainsKey(pickup.Key))
                return new(TemporaryResult.Known, pickup);

            var held = room.Entries.TryGetValue(id, out var e) && pickup.Collects(e.Entry);
            // A pickup for a held entry lives exactly as long as that entry, so a copy of the
            // entry arriving later is still answered Known; one for an unseen entry is capped at
            // the longest an entry could still arrive for, the max lifetime plus skew from now.
            var until = held ? e.Entry.ExpiresAt : Math.Min(pickup.ExpiresAt, now + (long)TemporaryEntry.MaxLifetime.TotalMilliseconds + (long)_history.ClockSkew.TotalMilliseconds);
            if (held)
            {
                room.Entries.Remove(id);
                Count(room, -e.Bytes.Length);
            }

            // A pickup that removed its entry is taken in without the space check, since its own
            // bytes replace the entry's; only a pickup for an entry not held must fit.
            if (!held && !Fits(pickup.Room, room, bytes.Length))
            {
                // The room may already have changed in Sweep, so it is still marked for the next
                // flush before refusing.
                MarkDirty(pickup.Room, room);
                return Refused<TemporaryPickup>("This room's space for temporary entries on this node is full.");
            }

            room.Pickups[pickup.Key] = (pickup, bytes, until);
            Count(room, bytes.Length);
            MarkDirty(pickup.Room, room);
        }

        return new(TemporaryResult.Added, pickup);
    }

    /// <summary>Entries newer than the cursor, oldest first, whole and up to a cap; an empty page means caught up.</summary>
    public TemporaryMessages.Page Page(SealedObjectId room, ulong after)
    {
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        lock (_lock)
        {
            if (!_byRoom.TryGetValue(room, out var held))
                return new([], 0);
            // A cursor at or past the next free position has nothing newer; answering before the
            // sweep keeps a caught-up reader from doing the work.
            if (after >= held.Next)
                return new([], 0);
            Sweep(room, held, now);

            var entries = new List<byte[]>();
            var bytes = 0;
            var cursor = after;
            // Entries keep their position from when they came in, so sorting by it gives arrival
            // order even after others were removed.
            foreach (var (_, item, index) in held.Entries.Values.Where(e => e.Index > after).OrderBy(e => e.Index))
            {
                if (entries.Count >= TemporaryMessages.MaxBatchCount)
                    break;
                // A single entry bigger than the byte cap stops the page at that entry, and when
                // it comes first the page is empty with cursor 0, the same as caught up.
                if (bytes + item.Length > TemporaryMessages.MaxBatchBytes)
                    break;
                entries.Add(item);
                bytes += item.Length;
                cursor = index;
            }
            // The cursor is the last position returned, or the one asked with when nothing newer
            // fit; a caller passing it back resumes right after.
            return new(entries, cursor);
        }
    }

    /// <summary>Everything a room holds, swept first: its entries oldest first, then its pickups; for bringing
    /// another holder up to date.</summary>
    public (IReadOnlyList<byte[]> Entries, IReadOnlyList<byte[]> Pickups) Export(SealedObjectId room)
    {
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        lock (_lock)
        {
            if (!_byRoom.TryGetValue(room, out var held))
                return ([], []);
            Sweep(room, held, now);
            IReadOnlyList<byte[]> entries = [.. held.Entries.Values.OrderBy(e => e.Index).Select(e => e.Bytes)];
            IReadOnlyList<byte[]> pickups = [.. held.Pickups.Values.Select(p => p.Bytes)];
            return (entries, pickups);
        }
    }

    /// <summary>Sweeps every room and drops the ones no longer hosted; run from the clock.</summary>
    public int SweepAll()
    {
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        var dropped = 0;
        lock (_lock)
        {
            // Copied first because rooms are removed from the dictionary while it is walked.
            foreach (var (id, room) in _byRoom.ToList())
            {
                dropped += Sweep(id, room, now);
                if (!_rooms.IsHosted(id))
                {
                    // Subtracting the room's whole count keeps the node total right when the room
                    // leaves.
                    Count(room, -room.Bytes);
                    _byRoom.Remove(id);
                    // Clearing the mark stops a later Flush from writing the file that Delete just
                    // removed.
                    _dirty.Remove(id);
                    Delete(id);
                }
            }
        }

        return dropped;
    }

    /// <summary>Bytes a room's entries and pickups hold right now; 0 when it has none.</summary>
    public long BytesOf(SealedObjectId room)
    {
        lock (_lock)
        {
            return _byRoom.TryGetValue(room, out var held) ? held.Bytes : 0;
        }
    }

    public void Load()
    {
        if (!Directory.Exists(_folder))
            return;
        LoadBudgets();
        foreach (var file in Directory.EnumerateFiles(_folder, "*.cbor"))
        {
            try
            {
                var reader = new CborReader(File.ReadAllBytes(file), CborConformanceMode.Canonical);
                reader.ReadStartArray();
                var id = new SealedObjectId(reader.ReadByteString());
                var positioned = ReadPositioned(reader);
                var pickups = ReadList(reader);
                var next = reader.ReadUInt64();
                reader.ReadEndArray();
                // Files of rooms no longer hosted are removed rather than loaded.
                if (!_rooms.IsHosted(id))
                {
                    Delete(id);
                    continue;
                }
                lock (_lock)
                {
                    var room = RoomFor(id);
                    foreach (var (index, bytes) in positioned)
                    {
                        var entry = TemporaryEntry.Decode(bytes);
                        room.Entries[Convert.ToHexString(entry.Id)] = (entry, bytes, index);
                        Count(room, bytes.Length);
                    }
                    // Next is never lower than one past the highest loaded position, so a file
                    // whose stored counter lags still hands out fresh positions.
                    room.Next = Math.Max(next, positioned.Count == 0 ? 1UL : positioned.Max(e => e.Index) + 1);
                    foreach (var bytes in pickups)
                    {
                        var pickup = TemporaryPickup.Decode(bytes);
                        // The time a pickup was kept until is not stored, so it is rebuilt from
                        // now, capped by the pickup's own expiry; unlike AddPickup, no skew is
                        // added.
                        room.Pickups[pickup.Key] = (pickup, bytes,
                            Math.Min(pickup.ExpiresAt, _time.GetUtcNow().ToUnixTimeMilliseconds() + (long)TemporaryEntry.MaxLifetime.TotalMilliseconds));
                        Count(room, bytes.Length);
                    }
                }
            }
            catch (Exception bad) when (bad is IOException or UnauthorizedAccessException or CborContentException or OverflowException or InvalidOperationException or FormatException or ArgumentException)
            {
                LogUnreadable(Path.GetFileName(file), bad.Message);
            }
        }
    }

    /// <summary>Reads the entries of a room's file, each a position beside its bytes.</summary>
    private static List<(ulong Index, byte[] Bytes)> ReadPositioned(CborReader r)
    {
        var count = r.ReadStartArray() ?? throw new FormatException("Indefinite array.");
        var entries = new List<(ulong, byte[])>(count);
        for (var k = 0; k < count; k++)
        {
            r.ReadStartArray();
            entries.Add((r.ReadUInt64(), r.ReadByteString()));
            r.ReadEndArray();
        }
        r.ReadEndArray();
        return entries;
    }

    private static List<byte[]> ReadList(CborReader r)
    {
        var count = r.ReadStartArray() ?? throw new FormatException("Indefinite array.");
        var items = new List<byte[]>(count);
        for (var k = 0; k < count; k++)
            items.Add(r.ReadByteString());
        r.ReadEndArray();
        return items;
    }

    /// <summary>The room's held state, made on first use; the caller holds the lock.</summary>
    private RoomEntries RoomFor(SealedObjectId room)
        => _byRoom.TryGetValue(room, out var held) ? held : _byRoom[room] = new();

    /// <summary>Whether another entry of this many bytes fits under the room's cap, the node's, the node's byte
    /// history and the room's item limit; the caller holds the lock.</summary>
    private bool Fits(SealedObjectId id, RoomEntries room, int bytes)
    {
        // A room without its own cap falls back to the node's per-room cap, or no room limit when
        // that is unset.
        var roomCap = _budgets.TryGetValue(id, out var own) ? own : _options.BytesPerRoom ?? long.MaxValue;
        return room.Bytes + bytes <= roomCap
            && _bytes + bytes <= (_options.Bytes ?? long.MaxValue)
            && _rooms.TotalBytes + _bytes + bytes <= _history.Bytes
            && room.Entries.Count < _rooms.MaxItemsPerRoom;
    }

    private string BudgetsPath => Path.Combine(_folder, "budgets.state");

    /// <summary>A room's own temporary cap, or the node's when it has none.</summary>
    public long BudgetOf(SealedObjectId room)
    {
        lock (_lock)
            return _budgets.TryGetValue(room, out var bytes) ? bytes : _options.BytesPerRoom ?? _history.Bytes;
    }

    /// <summary>Whether a room has its own cap, against the node's.</summary>
    public bool HasOwnBudget(SealedObjectId room)
    {
        lock (_lock)
            return _budgets.ContainsKey(room);
    }

    /// <summary>Gives a room its own cap for temporary entries, or back to the node's with null; never above
    /// the node's cap, persisted so it survives a restart.</summary>
    public void SetBudget(SealedObjectId room, long? bytes)
    {
        byte[] state;
        lock (_lock)
        {
            if (bytes is { } set)
                _budgets[room] = Math.Clamp(set, 0, _options.Bytes ?? _history.Bytes);
            else
                _budgets.Remove(room);

            var w = new CborWriter(CborConformanceMode.Canonical);
            w.WriteStartArray(_budgets.Count);
            foreach (var (id, value) in _budgets)
            {
                w.WriteStartArray(2);
                w.WriteByteString(id.Bytes);
                w.WriteInt64(value);
                w.WriteEndArray();
            }
            w.WriteEndArray();
            // Encoded under the lock and written outside it, so a slow disk doesn't hold up
            // takers-in.
            state = w.Encode();
        }
        try
        {
            SecretFile.EnsureDirectory(_folder);
            StateFile.Write(BudgetsPath, state);
        }
        catch (Exception bad) when (bad is IOException or UnauthorizedAccessException)
        {
            LogUnsaved(bad.Message);
        }
    }

    private void LoadBudgets()
    {
        try
        {
            var bytes = StateFile.Read(BudgetsPath);
            if (bytes is null)
                return;
            var reader = new CborReader(bytes.AsMemory(), CborConformanceMode.Canonical);
            // An indefinite-length array reads as no rooms.
            var rooms = reader.ReadStartArray() ?? 0;
            lock (_lock)
            {
                for (var k = 0; k < rooms; k++)
                {
                    reader.ReadStartArray();
                    // Budgets read back are clamped again, since the node's cap may have been
                    // lowered since they were saved.
                    _budgets[new SealedObjectId(reader.ReadByteString())] = Math.Clamp(reader.ReadInt64(), 0, _options.Bytes ?? _history.Bytes);
                    reader.ReadEndArray();
                }
            }
        }
        catch (Exception bad) when (bad is IOException or UnauthorizedAccessException or CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            LogUnreadable("budgets.state", bad.Message);
        }
    }

    /// <summary>Adds to both totals; the caller holds the lock.</summary>
    private void Count(RoomEntries room, long bytes)
    {
        room.Bytes += bytes;
        _bytes += bytes;
    }

    /// <summary>Drops a room's expired entries and pickups, returning how many; the caller holds the lock.</summary>
    private int Sweep(SealedObjectId id, RoomEntries room, long now)
    {
        var dropped = 0;
        foreach (var (key, e) in room.Entries.Where(e => e.Value.Entry.ExpiresAt <= now).ToList())
        {
            room.Entries.Remove(key);
            Count(room, -e.Bytes.Length);
            dropped++;
        }
        foreach (var (key, p) in room.Pickups.Where(p => p.Value.Until <= now).ToList())
        {
            room.Pickups.Remove(key);
            Count(room, -p.Bytes.Length);
            dropped++;
        }
        if (dropped > 0)
            MarkDirty(id, room);
        return dropped;
    }

    /// <summary>Marks a room's file for the next flush, entries or pickups to write, nothing to delete it;
    /// the caller holds the lock.</summary>
    private void MarkDirty(SealedObjectId id, RoomEntries room) => _dirty.Add(id);

    /// <summary>Brings the disk to what the store holds for the rooms that changed since the last flush;
    /// returns how many rooms it wrote or deleted.</summary>
    public int Flush()
    {
        List<(SealedObjectId Id, byte[]? Bytes)> writes;
        lock (_lock)
        {
            // Encoded under the lock, written outside it.
            writes = _dirty.Select(id => (Id: id, Bytes: _byRoom.TryGetValue(id, out var room) && (room.Entries.Count > 0 || room.Pickups.Count > 0) ? Encode(id, room) : null)).ToList();
            // Cleared under the same lock the state was encoded in, so a change made after this
            // point marks the room again for the next flush.
            _dirty.Clear();
        }
        foreach (var (id, bytes) in writes)
        {
            if (bytes is null)
            {
                Delete(id);
                continue;
            }
            try
            {
                SecretFile.EnsureDirectory(_folder);
                StateFile.Write(PathFor(id), bytes);
            }
            catch (Exception bad) when (bad is IOException or UnauthorizedAccessException)
            {
                LogUnsaved(bad.Message);
            }
        }

        return writes.Count;
    }

    /// <summary>A room's state, entries first with their positions, pickups after,
    /// whole, enough to open quickly and pick the stream back up where it left off.</summary>
    private static byte[] Encode(SealedObjectId id, RoomEntries room)
    {
        var w = new CborWriter(CborConformanceMode.Canonical);
        w.WriteStartArray(4);
        w.WriteByteString(id.Bytes);
        w.WriteStartArray(room.Entries.Count);
        // Written in position order so a reload and Export see the same order as Page.
        foreach (var e in room.Entries.Values.OrderBy(e => e.Index))
        {
            w.WriteStartArray(2);
            w.WriteUInt64(e.Index);
            w.WriteByteString(e.Bytes);
            w.WriteEndArray();
        }
        w.WriteEndArray();
        w.WriteStartArray(room.Pickups.Count);
        foreach (var p in room.Pickups.Values)
            w.WriteByteString(p.Bytes);
        w.WriteEndArray();
        // Next is saved too, so positions handed out before a restart are not reused after it,
        // even if the entries at the top were removed.
        w.WriteUInt64(room.Next);
        w.WriteEndArray();
        return w.Encode();
    }

    private void Delete(SealedObjectId id)
    {
        try
        {
            File.Delete(PathFor(id));
        }
        catch (Exception bad) when (bad is IOException or UnauthorizedAccessException)
        {
            LogUnsaved(bad.Message);
        }
    }

    private string PathFor(SealedObjectId id) => Path.Combine(_folder, Convert.ToHexString(id.Bytes).ToLowerInvariant() + ".cbor");
    private static TemporaryOutcome<T> Refused<T>(string problem) where T : class
        => new(TemporaryResult.Refused, null, problem);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A temporary-entry file ({File}) couldn't be read and was skipped: {Problem}")]
    private partial void LogUnreadable(string file, string problem);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Temporary entries couldn't be saved: {Problem}")]
    private partial void LogUnsaved(string problem);

    /// <summary>One room's entries, keyed by the hex of their id, and its pickups, keyed by their key,
    /// with running bytes and the next free position.</summary>
    private sealed class RoomEntries
    {
        public Dictionary<string, (TemporaryEntry Entry, byte[] Bytes, ulong Index)> Entries { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, (TemporaryPickup Pickup, byte[] Bytes, long Until)> Pickups { get; } = new(StringComparer.Ordinal);
        public long Bytes { get; set; }
        public ulong Next { get; set; } = 1;
    }
}
