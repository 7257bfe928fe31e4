using Jaw.Core.Objects;
using Microsoft.Data.Sqlite;

namespace Jaw.Server.Storage.History;

/// <summary>
/// Room history in SQLite, one file per room in the rooms folder, opened when the room is used and closed again once
/// it has sat idle, so a node with many rooms holds only the busy ones open. The file list is the index of rooms.
/// Positions are taken from the clock in milliseconds and never repeat within a room, so a position also says when an
/// item arrived here and can be set against the times ownership records carry.
/// </summary>
internal sealed class SqliteRoomHistoryStore : IRoomHistoryStore, IDisposable
{
    /// <summary>
    /// Rooms finds rooms by this extension, so the side files SQLite names after it with a suffix
    /// are never taken for rooms.
    /// </summary>
    private const string Extension = ".sqlite";
    /// <summary>Ids per lookup, well under SQLite's limit on parameters.</summary>
    private const int Batch = 256;
    /// <summary>
    /// Run on every open; IF NOT EXISTS makes that harmless. The arrival index serves TrimOldest's
    /// oldest-first scan of messages, and the time index serves RemoveOlderThan's.
    /// </summary>
    private const string Schema =
        "PRAGMA journal_mode = WAL; PRAGMA synchronous = NORMAL;" +
        "CREATE TABLE IF NOT EXISTS items (seq INTEGER PRIMARY KEY, id BLOB NOT NULL UNIQUE, data BLOB NOT NULL," +
        " size INTEGER NOT NULL, state INTEGER NOT NULL, time INTEGER NOT NULL, arrived INTEGER NOT NULL);" +
        "CREATE INDEX IF NOT EXISTS items_by_arrival ON items (state, arrived, seq);" +
        "CREATE INDEX IF NOT EXISTS items_by_time ON items (state, time, seq);" +
        // Messages trimmed to fit the budget, and items their room's owners withdrew.
        "CREATE TABLE IF NOT EXISTS dropped (id BLOB PRIMARY KEY, arrived INTEGER NOT NULL, at INTEGER NOT NULL) WITHOUT ROWID;" +
        "CREATE TABLE IF NOT EXISTS purged (id BLOB PRIMARY KEY, at INTEGER NOT NULL) WITHOUT ROWID;" +
        // The last position given out, the room's own state allowance, and how many messages were ever dropped.
        "CREATE TABLE IF NOT EXISTS meta (name TEXT PRIMARY KEY, value INTEGER NOT NULL) WITHOUT ROWID;";

    private readonly string _folder;
    /// <summary>Guards the open-file table. Taken before a room's own lock, never while one is held.</summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// A handle is added or removed only under _lock. Its connection is closed only under the
    /// handle's own lock.
    /// </summary>
    private readonly Dictionary<SealedObjectId, Handle> _open = new();

    public SqliteRoomHistoryStore(string folder)
    {
        _folder = folder;
        SecretFile.EnsureDirectory(folder);
    }

    public string Name => "SQLite";

    public IReadOnlyList<SealedObjectId> Rooms()
    {
        lock (_lock)
        {
            // Open rooms count too, and the set keeps a room that is both open and on disk from
            // appearing twice.
            HashSet<SealedObjectId> rooms = [.. _open.Keys];
            // Files whose name isn't a room id in hex are passed over.
            foreach (var file in Directory.EnumerateFiles(_folder, "*" + Extension))
                if (RoomOf(Path.GetFileNameWithoutExtension(file)) is { } room)
                    rooms.Add(room);
            return [.. rooms];
        }
    }

    public RoomHistoryStats Stats(SealedObjectId room) => Use(room, false, c =>
    {
        // state is 0 or 1, so size * state sums the state bytes alone. The oldest arrival and date
        // ignore state items. The dropped figure is the running total from meta, not the count of
        // notes still kept, which are capped.
        using var query = Command(c, null,
            "SELECT COALESCE(SUM(size), 0), COUNT(*), COALESCE(SUM(size * state), 0), COALESCE(SUM(state), 0)," +
            " COALESCE(MIN(CASE state WHEN 0 THEN arrived END), 0), COALESCE(MIN(CASE state WHEN 0 THEN time END), 0)," +
            " (SELECT COALESCE(MAX(value), 0) FROM meta WHERE name = 'dropped') FROM items");
        using var r = query.ExecuteReader();
        // An aggregate with no GROUP BY always yields one row, so this read always finds one.
        r.Read();
        return new RoomHistoryStats(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), r.GetInt64(3), r.GetInt64(4),
            r.GetInt64(5), r.GetInt64(6));
    }, new RoomHistoryStats(0, 0, 0, 0, 0, 0, 0));

    public long? StateAllowance(SealedObjectId room) => Use(room, false, c => Meta(c, null, "allowance"), null);

    /// <summary>
    /// A negative allowance is stored as 0.
    /// </summary>
    public void SetStateAllowance(SealedObjectId room, long? bytes) =>
        // Forgetting an allowance of a room with no file has nothing to forget, so it makes none.
        Use(room, bytes is not null, c => SetMeta(c, null, "allowance", bytes is { } b ? Math.Max(0, b) : null), 0);

    public void ReleaseIdle(TimeSpan idleFor)
    {
        // This is the same monotonic clock LastUsed is set from, so changes to the wall clock
        // neither close nor keep files.
        var now = Environment.TickCount64;
        lock (_lock)
            foreach (var (room, handle) in _open.ToList())
            {
                // A room in use right now isn't idle.
                if (!handle.Lock.TryEnter()) continue;
                try
                {
                    // With idleFor zero no handle passes this test, so every room not in use is
                    // closed. Example: last used 400 000 ms ago against five minutes (300 000 ms)
                    // closes the file.
                    if (now - handle.LastUsed < idleFor.TotalMilliseconds) continue;
                    // Clearing the connection before removing the handle makes a Use that already
                    // took the handle from the table retry and open the file again.
                    Close(handle);
                    _open.Remove(room);
                }
                finally { handle.Lock.Exit(); }
            }
    }

    public void DeleteRoom(SealedObjectId room)
    {
        // Held throughout, so nothing opens the file again while it is being deleted.
        lock (_lock)
        {
            // Taking the room's lock waits for work under way on it to finish before the file is
            // closed.
            if (_open.Remove(room, out var handle))
                lock (handle.Lock) Close(handle);
            var path = PathFor(room);
            // The side files SQLite keeps beside the database go with it.
            foreach (var file in new[] { path, path + "-wal", path + "-shm", path + "-journal" })
            {
                // Best effort, like the rest of the node's file removal: a file left behind is found again by Rooms.
                try { File.Delete(file); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    public (IReadOnlyList<byte[]> Items, ulong Next) Page(SealedObjectId room, ulong from, int max, int maxBytes) =>
        Use(room, false, c =>
        {
            // seq is a signed 64-bit column. A from past long.MaxValue is capped there, so it
            // finds nothing newer rather than wrapping negative and finding everything.
            using var query = Command(c, null, "SELECT seq, data FROM items WHERE seq > $from ORDER BY seq LIMIT $max",
                ("$from", (long)Math.Min(from, long.MaxValue)), ("$max", max));
            using var r = query.ExecuteReader();
            List<byte[]> items = [];
            long bytes = 0;
            var next = from;
            while (r.Read())
            {
                var data = r.GetFieldValue<byte[]>(1);
                // The first item always goes, so one larger than the page can't stop the reader for good.
                if (items.Count > 0 && bytes + data.Length > maxBytes) break;
                items.Add(data);
                bytes += data.Length;
                // Next is the last position handed out, so a page cut short by maxBytes resumes at
                // the first item left out.
                next = (ulong)r.GetInt64(0);
            }
            return ((IReadOnlyList<byte[]>)items, next);
        }, ([], from));

    public IReadOnlyList<byte[]> NewestIds(SealedObjectId room, int max) => Use(room, false,
        c => Column(c, null, "SELECT id FROM items ORDER BY seq DESC LIMIT $max", ("$max", max)), []);

    public IReadOnlyList<byte[]> Find(SealedObjectId room, IReadOnlyCollection<byte[]> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // No ids asks nothing and opens no file.
        return ids.Count == 0 ? [] : Use(room, false, c =>
        {
            List<(long Seq, byte[] Data)> found = [];
            // At most Batch parameters go in each query, and separate batches come back in no
            // shared order.
            foreach (var batch in ids.Chunk(Batch))
            {
                using var query = Command(c, null, "");
                query.CommandText = $"SELECT seq, data FROM items WHERE id IN {InList(query, batch)}";
                using var r = query.ExecuteReader();
                while (r.Read()) found.Add((r.GetInt64(0), r.GetFieldValue<byte[]>(1)));
            }
            // Sorting by position afterwards puts the whole answer oldest first, whatever order
            // the batches returned.
            return (IReadOnlyList<byte[]>)[.. found.OrderBy(f => f.Seq).Select(f => f.Data)];
        }, []);
    }

    /// <summary>
    /// Notes from one trim share its time, so arrival orders them within a trim.
    /// </summary>
    public IReadOnlyList<byte[]> DroppedIds(SealedObjectId room, int max) => Use(room, false,
        c => Column(c, null, "SELECT id FROM dropped ORDER BY at DESC, arrived DESC LIMIT $max", ("$max", max)), []);

    public long LastSequence(SealedObjectId room) => Use(room, false, c => Meta(c, null, "sequence") ?? 0, 0);

    public IReadOnlyList<byte[]> StateItemsAfter(SealedObjectId room, IReadOnlyCollection<byte[]> ids, long sequence)
    {
        ArgumentNullException.ThrowIfNull(ids);
        return ids.Count == 0 ? [] : Use(room, false, c =>
        {
            List<byte[]> found = [];
            foreach (var batch in ids.Chunk(Batch))
            {
                // $after plus up to Batch ids makes 257 parameters at most.
                using var query = Command(c, null, "", ("$after", sequence));
                query.CommandText = $"SELECT id FROM items WHERE state = 1 AND seq > $after AND id IN {InList(query, batch)}";
                using var r = query.ExecuteReader();
                while (r.Read()) found.Add(r.GetFieldValue<byte[]>(0));
            }
            return (IReadOnlyList<byte[]>)found;
        }, []);
    }

    public PurgeResult Purge(SealedObjectId room, IReadOnlyList<byte[]> items, long nowMs, int maxDeleted)
    {
        ArgumentNullException.ThrowIfNull(items);
        // A room without a file gets one, so the notes are kept even for a room not yet stored.
        return Use(room, true, c =>
        {
            using var tx = c.BeginTransaction();
            long removed = 0;
            var notes = 0;
            foreach (var id in items)
            {
                // The note is written even for an id not held, so the item is refused should it
                // arrive later. INSERT OR IGNORE yields 0 for an id already noted, so notes counts
                // only new ones.
                notes += Exec(c, tx, "INSERT OR IGNORE INTO purged (id, at) VALUES ($id, $at)", ("$id", id), ("$at", nowMs));
                removed += Exec(c, tx, "DELETE FROM items WHERE id = $id", ("$id", id));
            }
            // The newest notes are the ones kept.
            Exec(c, tx, "DELETE FROM purged WHERE id IN (SELECT id FROM purged ORDER BY at DESC, id LIMIT -1 OFFSET $keep)",
                ("$keep", Math.Max(0, maxDeleted)));
            // The removals, the notes and the pruning above commit together or not at all. In the
            // pruning, LIMIT -1 means no limit, so every note past the newest maxDeleted goes, and
            // maxDeleted 0 clears them all.
            tx.Commit();
            return new PurgeResult(removed, notes);
        }, new PurgeResult(0, 0));
    }

    public ExpireResult RemoveOlderThan(SealedObjectId room, long cutoffMs, int max) => Use(room, false, c =>
    {
        using var tx = c.BeginTransaction();
        List<long> gone = [];
        long bytes = 0;
        // Positions are collected first and deleted only once the reader is closed, so the table
        // isn't changed under an open read. Earliest dated goes first, and state items are never
        // selected.
        using (var query = Command(c, tx, "SELECT seq, size FROM items WHERE state = 0 AND time < $cutoff ORDER BY time, seq LIMIT $max",
                   ("$cutoff", cutoffMs), ("$max", max)))
        using (var r = query.ExecuteReader())
            while (r.Read())
            {
                gone.Add(r.GetInt64(0));
                bytes += r.GetInt64(1);
            }
        foreach (var seq in gone)
            Exec(c, tx, "DELETE FROM items WHERE seq = $seq", ("$seq", seq));
        // Read after the deletes and inside the transaction, so it reports what is left: 0 for
        // both when no message remains.
        var (time, arrived) = OldestMessage(c, tx);
        tx.Commit();
        return new ExpireResult(bytes, gone.Count, time, arrived);
    }, new ExpireResult(0, 0, 0, 0));

    public IReadOnlyList<NewItem> Add(SealedObjectId room, IReadOnlyList<NewItem> items, long nowMs, bool restoring)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Nothing to add makes no file for the room.
        if (items.Count == 0) return [];
        var arrived = restoring ? 1 : nowMs;
        return Use(room, true, c =>
        {
            using var tx = c.BeginTransaction();
            // The last position given out lives in meta, so positions keep rising even after the
            // newest items are removed.
            var sequence = Meta(c, tx, "sequence") ?? 0;
            List<NewItem> accepted = [];
            foreach (var item in items)
            {
                // What the room's owners withdrew never comes back.
                if (Exists(c, tx, "SELECT 1 FROM purged WHERE id = $id", item.Id)) continue;
                // A message trimmed for the budget comes back only when asked for: relayed in again as new, it would
                // push out the next-oldest and be offered back once more on the next sync.
                if (restoring) Exec(c, tx, "DELETE FROM dropped WHERE id = $id", ("$id", item.Id));
                else if (Exists(c, tx, "SELECT 1 FROM dropped WHERE id = $id", item.Id)) continue;
                // Each position is at least the clock and always past the last one given. Items in
                // the same millisecond, or after the clock steps back, still get rising positions.
                // Example: last 5000 and now 5000 gives three items 5001, 5002 and 5003; now 9000
                // gives 9000, 9001 and 9002.
                var seq = Math.Max(nowMs, sequence + 1);
                // id is UNIQUE, so an item already held, or repeated within this call, inserts
                // nothing. It is then left out without using up a position. An item with no date
                // of its own takes its arrival, so a restored undated item is dated 1.
                if (Exec(c, tx, "INSERT OR IGNORE INTO items (seq, id, data, size, state, time, arrived)" +
                        " VALUES ($seq, $id, $data, $size, $state, $time, $arrived)",
                        ("$seq", seq), ("$id", item.Id), ("$data", item.Data), ("$size", item.Data.Length),
                        ("$state", item.State ? 1 : 0), ("$time", item.Time > 0 ? item.Time : arrived),
                        ("$arrived", arrived)) == 0)
                    continue;
                sequence = seq;
                accepted.Add(item);
            }
            // Written only when something was taken, so a call that takes nothing leaves meta
            // untouched.
            if (accepted.Count > 0) SetMeta(c, tx, "sequence", sequence);
            tx.Commit();
            return (IReadOnlyList<NewItem>)accepted;
        }, []);
    }

    public TrimResult TrimOldest(SealedObjectId room, long bytes, long keepCount, int maxDropped, long nowMs) =>
        Use(room, false, c =>
        {
            using var tx = c.BeginTransaction();
            // Counted before the scan, so the loop can tell how many messages would remain.
            var remaining = Scalar(c, tx, "SELECT COUNT(*) FROM items WHERE state = 0");
            List<(long Seq, byte[] Id, long Arrived)> gone = [];
            long removed = 0, newest = 0;
            // Removal goes on while either limit is unmet and stops when messages run out.
            // Example: bytes 0 and keepCount 100 with 120 messages removes the 20 earliest; bytes
            // 500 with messages of 200 removes three, 600 bytes. Rows are collected before any
            // delete.
            using (var query = Command(c, tx, "SELECT seq, id, size, arrived FROM items WHERE state = 0 ORDER BY arrived, seq"))
            using (var r = query.ExecuteReader())
                while ((removed < bytes || remaining - gone.Count > keepCount) && r.Read())
                {
                    gone.Add((r.GetInt64(0), r.GetFieldValue<byte[]>(1), r.GetInt64(3)));
                    removed += r.GetInt64(2);
                    newest = Math.Max(newest, r.GetInt64(3));
                }
            foreach (var (seq, id, arrived) in gone)
            {
                Exec(c, tx, "DELETE FROM items WHERE seq = $seq", ("$seq", seq));
                // REPLACE refreshes the note of an item that was restored and then trimmed again,
                // so it counts as newly dropped.
                Exec(c, tx, "INSERT OR REPLACE INTO dropped (id, arrived, at) VALUES ($id, $arrived, $at)",
                    ("$id", id), ("$arrived", arrived), ("$at", nowMs));
            }
            if (gone.Count > 0)
            {
                // A running total of drops, not reduced when notes are pruned below.
                SetMeta(c, tx, "dropped", (Meta(c, tx, "dropped") ?? 0) + gone.Count);
                // Keeps the newest maxDropped notes; 0 clears them all.
                Exec(c, tx, "DELETE FROM dropped WHERE id IN (SELECT id FROM dropped ORDER BY at DESC, arrived DESC LIMIT -1 OFFSET $keep)",
                    ("$keep", Math.Max(0, maxDropped)));
            }
            var (_, oldest) = OldestMessage(c, tx);
            tx.Commit();
            return new TrimResult(removed, gone.Count, oldest, newest);
        }, new TrimResult(0, 0, 0, 0));

    public void Dispose()
    {
        lock (_lock)
        {
            // Room locks are taken inside _lock, in the order the field's rule sets, so each close
            // waits for work on that room.
            foreach (var handle in _open.Values)
                lock (handle.Lock) Close(handle);
            _open.Clear();
        }
    }

    /// <summary>
    /// Runs <paramref name="work"/> on the room's open file, opening it first when needed. A room without a file answers
    /// <paramref name="none"/> unless <paramref name="create"/> says to make one.
    /// </summary>
    private T Use<T>(SealedObjectId room, bool create, Func<SqliteConnection, T> work, T none)
    {
        ArgumentNullException.ThrowIfNull(room);
        // Loops again only when the handle found was closed before its lock could be taken.
        while (true)
        {
            Handle? handle;
            lock (_lock)
            {
                if (!_open.TryGetValue(room, out handle))
                {
                    // Without create, a room with neither an open handle nor a file answers none
                    // and makes no file.
                    if (!create && !File.Exists(PathFor(room))) return none;
                    // Opened under _lock, so two callers can't both open the same room and leave
                    // one connection untracked.
                    _open[room] = handle = new Handle(Open(PathFor(room)));
                }
            }
            lock (handle.Lock)
            {
                // Closed as idle between the two locks: open it again.
                if (handle.Connection is not { } connection) continue;
                handle.LastUsed = Environment.TickCount64;
                // work runs under the room's lock, so one connection is never used from two
                // threads at once, while other rooms go on meanwhile.
                return work(connection);
            }
        }
    }

    private static SqliteConnection Open(string path)
    {
        // No pooling: closing a room's connection is what releases its file.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString());
        connection.Open();
        Exec(connection, null, Schema);
        return connection;
    }

    private static void Close(Handle handle)
    {
        handle.Connection?.Dispose();
        handle.Connection = null;
    }

    /// <summary>
    /// Lowercase hex of the id; RoomOf reads these names back.
    /// </summary>
    private string PathFor(SealedObjectId room) =>
        Path.Combine(_folder, Convert.ToHexString(room.Bytes).ToLowerInvariant() + Extension);

    private static SealedObjectId? RoomOf(string name)
    {
        // Two hex digits per byte. A name of any other length, or with characters that aren't hex,
        // isn't a room.
        try { return name.Length == SealedObjectId.Length * 2 ? new SealedObjectId(Convert.FromHexString(name)) : null; }
        catch (Exception e) when (e is FormatException or ArgumentException) { return null; }
    }

    private static (long Time, long Arrived) OldestMessage(SqliteConnection c, SqliteTransaction tx)
    {
        using var query = Command(c, tx, "SELECT COALESCE(MIN(time), 0), COALESCE(MIN(arrived), 0) FROM items WHERE state = 0");
        using var r = query.ExecuteReader();
        r.Read();
        return (r.GetInt64(0), r.GetInt64(1));
    }

    private static long? Meta(SqliteConnection c, SqliteTransaction? tx, string name)
    {
        using var query = Command(c, tx, "SELECT value FROM meta WHERE name = $name", ("$name", name));
        // No row gives null; SQLite integers read as long.
        return query.ExecuteScalar() is long value ? value : null;
    }

    private static int SetMeta(SqliteConnection c, SqliteTransaction? tx, string name, long? value) => value is { } v
        ? Exec(c, tx, "INSERT OR REPLACE INTO meta (name, value) VALUES ($name, $value)", ("$name", name), ("$value", v))
        : Exec(c, tx, "DELETE FROM meta WHERE name = $name", ("$name", name));

    private static bool Exists(SqliteConnection c, SqliteTransaction tx, string sql, byte[] id)
    {
        using var query = Command(c, tx, sql, ("$id", id));
        return query.ExecuteScalar() is not null;
    }

    private static long Scalar(SqliteConnection c, SqliteTransaction tx, string sql)
    {
        using var query = Command(c, tx, sql);
        return query.ExecuteScalar() is long value ? value : 0;
    }

    private static List<byte[]> Column(SqliteConnection c, SqliteTransaction? tx, string sql, params (string, object)[] values)
    {
        using var query = Command(c, tx, sql, values);
        using var r = query.ExecuteReader();
        List<byte[]> column = [];
        while (r.Read()) column.Add(r.GetFieldValue<byte[]>(0));
        return column;
    }

    private static int Exec(SqliteConnection c, SqliteTransaction? tx, string sql, params (string, object)[] values)
    {
        using var command = Command(c, tx, sql, values);
        return command.ExecuteNonQuery();
    }

    private static SqliteCommand Command(SqliteConnection c, SqliteTransaction? tx, string sql, params (string Name, object Value)[] values)
    {
        var command = c.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in values)
            command.Parameters.AddWithValue(name, value);
        return command;
    }

    /// <summary>The parameter list "($i0, $i1, …)" for these ids, added to the command.</summary>
    private static string InList(SqliteCommand command, byte[][] ids)
    {
        for (var i = 0; i < ids.Length; i++)
            command.Parameters.AddWithValue($"$i{i}", ids[i]);
        // Three ids give ($i0, $i1, $i2). The names are numbered within one batch, and each batch
        // has its own command.
        return $"({string.Join(", ", ids.Select((_, i) => $"$i{i}"))})";
    }

    private sealed class Handle(SqliteConnection connection)
    {
        public SqliteConnection? Connection { get; set; } = connection;
        public long LastUsed { get; set; } = Environment.TickCount64;
        public Lock Lock { get; } = new();
    }
}
