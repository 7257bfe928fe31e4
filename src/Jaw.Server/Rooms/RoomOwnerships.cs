using System.Formats.Cbor;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Records;
using Jaw.Core.Rooms;
using Jaw.Server.Persistence;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Rooms;

/// <summary>
/// The ownership records this node holds for rooms, each with when it was first seen here, since an enacted removal
/// waits from then (<see cref="RoomOwnershipLog.RemovalWait"/>): who owns a room now, how much of its state the
/// owners' snapshots keep, and whose listings may speak for it. Kept in the state folder, a file per room, and the
/// room's file rewritten when its records change.
/// </summary>
public sealed partial class RoomOwnerships
{
    /// <summary>
    /// How long before its record a snapshot's own items may have arrived here: they are posted before the record is
    /// signed, and the owner's clock and this node's may differ by up to the skew a request is allowed.
    /// </summary>
    public static readonly TimeSpan SnapshotLead = TimeSpan.FromMinutes(10);

    private readonly string _folder;
    private readonly TimeProvider _time;
    private readonly ILogger<RoomOwnerships> _logger;
    private readonly Lock _lock = new();
    /// <summary>Per room, its records in the order they came, keyed by the hex of their id, with when each was first seen.</summary>
    private readonly Dictionary<SealedObjectId, Dictionary<string, (RoomOwnershipRecord Record, long FirstSeen)>> _rooms = new();

    public RoomOwnerships(NodeDataPaths paths, TimeProvider time, ILogger<RoomOwnerships> logger)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _folder = Path.Combine(paths.StateDirectory, "room-owners");
        _time = time;
        _logger = logger;
        Load();
    }

    private string PathFor(SealedObjectId room) =>
        Path.Combine(_folder, Convert.ToHexString(room.Bytes).ToLowerInvariant() + ".state");

    /// <summary>Takes a verified record this node doesn't hold yet; false when it changes nothing.</summary>
    public bool Add(RoomOwnershipRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (!record.Verify()) return false;
        var id = Convert.ToHexString(record.Id);
        lock (_lock)
        {
            var held = _rooms.GetValueOrDefault(record.Room);
            // A room's log is read no further than MaxRecords, so keeping more would change nothing either.
            if (held is not null && (held.ContainsKey(id) || held.Count >= RoomOwnershipLog.MaxRecords)) return false;
            if (held is null) _rooms[record.Room] = held = new(StringComparer.Ordinal);
            held[id] = (record, _time.GetUtcNow().ToUnixTimeMilliseconds());
            Save(record.Room, held);
        }
        return true;
    }

    /// <summary>The room's owners now, by the records held for it under this creator.</summary>
    public IReadOnlySet<UserId> Owners(SealedObjectId room, UserId creator)
    {
        ArgumentNullException.ThrowIfNull(room);
        ArgumentNullException.ThrowIfNull(creator);
        return OwnersWith(room, creator, []);
    }

    /// <summary>The room's owners now, under the creator its records name; none when no record is held for it.</summary>
    public IReadOnlySet<UserId> Owners(SealedObjectId room)
    {
        ArgumentNullException.ThrowIfNull(room);
        UserId? creator;
        lock (_lock)
            creator = _rooms.GetValueOrDefault(room)?.Values.Select(h => h.Record.Creator).FirstOrDefault();
        return creator is null ? new HashSet<UserId>() : Owners(room, creator);
    }

    /// <summary>
    /// The position from which the room's state is kept whatever a purge asks: the newest two snapshots the owners
    /// recorded and everything since the older one (A.15.3). Null when no snapshot is recorded.
    /// </summary>
    public long? StateKeptAfter(SealedObjectId room)
    {
        lock (_lock)
        {
            if (!_rooms.TryGetValue(room, out var held)) return null;
            var newest = held.Values.Select(h => h.Record).Where(r => r.Change == OwnershipChange.Snapshot)
                .Select(r => r.At).OrderDescending().Take(2).ToList();
            return newest.Count == 0 ? null : newest[^1] - (long)SnapshotLead.TotalMilliseconds;
        }
    }

    /// <summary>Drops every record of a room that was deleted.</summary>
    public void Forget(SealedObjectId room)
    {
        lock (_lock)
            if (_rooms.Remove(room))
            {
                try { File.Delete(PathFor(room)); }
                catch (Exception bad) when (bad is IOException or UnauthorizedAccessException) { LogUnsaved(bad.Message); }
            }
    }

    /// <summary>
    /// Whether a listing may stand in the directory: a creator's own (v1) always; one published for the room (v2)
    /// when its device is the publisher's, by the device list held for them, and the publisher owns the room now by the
    /// records held here together with the proof it carries.
    /// </summary>
    public bool MayPublish(RoomListing listing, RecordDirectory<UserId, DeviceList> devices)
    {
        ArgumentNullException.ThrowIfNull(listing);
        ArgumentNullException.ThrowIfNull(devices);
        if (!listing.IsV2) return true;
        var publisher = listing.Publisher!;
        // Without a device list for the publisher, only their own key may sign.
        var device = devices.TryGet(publisher, out var list) && list is not null
            ? listing.IsAuthorizedBy(list) : listing.PublisherDevice == publisher.Key;
        return device && OwnersWith(listing.Id, listing.Creator, listing.Proof).Contains(publisher);
    }

    private IReadOnlySet<UserId> OwnersWith(SealedObjectId room, UserId creator, IReadOnlyList<RoomOwnershipRecord> more)
    {
        Dictionary<string, (RoomOwnershipRecord Record, long FirstSeen)> held;
        lock (_lock)
            held = _rooms.TryGetValue(room, out var found) ? new(found, StringComparer.Ordinal) : new(StringComparer.Ordinal);
        var now = _time.GetUtcNow();
        // A record not held here is seen for the first time now.
        List<RoomOwnershipRecord> records = [.. held.Values.Select(h => h.Record),
            .. more.Where(r => !held.ContainsKey(Convert.ToHexString(r.Id)))];
        return RoomOwnershipLog.CurrentOwners(room, creator, records,
            r => held.TryGetValue(Convert.ToHexString(r.Id), out var h) ? DateTimeOffset.FromUnixTimeMilliseconds(h.FirstSeen) : now,
            now);
    }

    /// <summary>Writes a room's records with when each was first seen; the caller holds the lock.</summary>
    private void Save(SealedObjectId room, Dictionary<string, (RoomOwnershipRecord Record, long FirstSeen)> held)
    {
        var w = new CborWriter(CborConformanceMode.Canonical);
        w.WriteStartArray(held.Count);
        foreach (var (record, firstSeen) in held.Values)
        {
            w.WriteStartArray(2);
            w.WriteByteString(record.Encode());
            w.WriteInt64(firstSeen);
            w.WriteEndArray();
        }
        w.WriteEndArray();
        try
        {
            SecretFile.EnsureDirectory(_folder);
            StateFile.Write(PathFor(room), w.Encode());
        }
        catch (Exception bad) when (bad is IOException or UnauthorizedAccessException)
        {
            LogUnsaved(bad.Message);
        }
    }

    private void Load()
    {
        if (!Directory.Exists(_folder)) return;
        foreach (var file in Directory.EnumerateFiles(_folder, "*.state"))
        {
            try
            {
                var r = new CborReader(File.ReadAllBytes(file), CborConformanceMode.Canonical);
                var count = r.ReadStartArray() ?? throw new FormatException("Indefinite array.");
                for (var k = 0; k < count; k++)
                {
                    r.ReadStartArray();
                    var record = RoomOwnershipRecord.Decode(r.ReadByteString());
                    var firstSeen = r.ReadInt64();
                    r.ReadEndArray();
                    if (!_rooms.TryGetValue(record.Room, out var held)) _rooms[record.Room] = held = new(StringComparer.Ordinal);
                    held[Convert.ToHexString(record.Id)] = (record, firstSeen);
                }
                r.ReadEndArray();
            }
            catch (Exception bad) when (bad is IOException or UnauthorizedAccessException or CborContentException
                                            or InvalidOperationException or FormatException)
            {
                LogUnreadable(Path.GetFileName(file), bad.Message);
            }
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Room ownership records couldn't be saved: {Problem}")]
    private partial void LogUnsaved(string problem);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A room ownership file ({File}) couldn't be read and was skipped: {Problem}")]
    private partial void LogUnreadable(string file, string problem);
}
