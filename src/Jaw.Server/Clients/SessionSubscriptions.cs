/*
 * Keeps (session, room) watch pairs in a private SQLite file under the node's data directory, so
 * SessionPushes can find who to reach for a room and whether any watcher remains. The file is
 * throwaway: matching files already in the folder are removed at startup, and it and its side
 * files are deleted on dispose. The one unpooled connection is shared, so every public call runs
 * under a single lock.
 */
using System.Globalization;
using Jaw.Core.Objects;
using Jaw.Server.Persistence;
using Microsoft.Data.Sqlite;

namespace Jaw.Server.Clients;

public sealed class SessionSubscriptions : IDisposable
    {
        public const string FolderName = "cache";
        public const string FileName = "subscriptions.db";

        readonly SqliteConnection _db;
        readonly Lock _lock = new();
        
        public SessionSubscriptions(NodeDataPaths paths)
        {
            ArgumentNullException.ThrowIfNull(paths);

            var folder = Path.Combine(paths.DataDirectory, FolderName);
            SecretFile.EnsureDirectory(folder);
            // The pattern also matches the -wal and -shm side files, so watches never carry over;
            // a file that cannot be deleted is skipped.
            foreach (var file in Directory.EnumerateFiles(folder, "subscriptions*"))
                TryDelete(file);
            FilePath = Path.Combine(folder, FileName);
            // CREATE TABLE below has no IF NOT EXISTS, so a leftover file would make it fail; a
            // unique name gives an empty database instead.
            if (File.Exists(FilePath)) FilePath = Path.Combine(folder, $"subscriptions-{Guid.NewGuid():N}.db");
            _db = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = FilePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
            }.ToString());
            _db.Open();
            // Synchronous OFF gives up durability for speed, which costs nothing for a file
            // deleted on close. The primary key serves per-session lookups and rules out
            // duplicates; the index serves lookups by room alone.
            Run("PRAGMA journal_mode = WAL; PRAGMA synchronous = OFF;" +
                "CREATE TABLE watches (session TEXT NOT NULL, room BLOB NOT NULL, PRIMARY KEY (session, room)) WITHOUT ROWID;" +
                "CREATE INDEX watches_by_room ON watches (room);");
        }
        
        public string FilePath { get; }

        /// <summary>
        /// One subscription per session &amp; room. A repeated one is ignored.
        /// A session may watch many rooms; a room may have many watchers.
        /// </summary>
        public void Add(string session, SealedObjectId room)
        {
            ArgumentException.ThrowIfNullOrEmpty(session);
            ArgumentNullException.ThrowIfNull(room);
            using var _ = _lock.EnterScope();
            using var add = _db.CreateCommand();
            // OR IGNORE turns a repeated pair into a no-op instead of a primary-key error.
            add.CommandText = "INSERT OR IGNORE INTO watches (session, room) VALUES ($s, $r)";
            add.Parameters.AddWithValue("$s", session);
            // Rooms are stored as raw bytes, so every lookup must bind the same byte form for
            // equality to match.
            add.Parameters.AddWithValue("$r", room.Bytes.ToArray());
            add.ExecuteNonQuery();
        }

        /// <summary>Drops every room a session watches, to stop delivery to a closed one.</summary>
        public void RemoveSession(string session)
        {
            ArgumentException.ThrowIfNullOrEmpty(session);
            using var _ = _lock.EnterScope();
            using var remove = _db.CreateCommand();
            // An unknown session deletes nothing and raises no error.
            remove.CommandText = "DELETE FROM watches WHERE session = $s";
            remove.Parameters.AddWithValue("$s", session);
            remove.ExecuteNonQuery();
        }
        
        /// <summary>The sessions watching a room.</summary>
        public IReadOnlyList<string> SessionsFor(SealedObjectId room)
        {
            ArgumentNullException.ThrowIfNull(room);
            using var _ = _lock.EnterScope();
            using var query = _db.CreateCommand();
            query.CommandText = "SELECT session FROM watches WHERE room = $r";
            query.Parameters.AddWithValue("$r", room.Bytes.ToArray());
            using var reader = query.ExecuteReader();
            // Read fully while the lock is held, so callers iterate after release; an unwatched
            // room gives an empty list.
            var sessions = new List<string>();
            while (reader.Read()) sessions.Add(reader.GetString(0));
            return sessions;
        }

        /// <summary> A given session watching a given room.</summary>
        public bool Watches(string session, SealedObjectId room)
        {
            using var _ = _lock.EnterScope();
            using var query = _db.CreateCommand();
            query.CommandText = "SELECT 1 FROM watches WHERE session = $s AND room = $r";
            query.Parameters.AddWithValue("$s", session);
            query.Parameters.AddWithValue("$r", room.Bytes.ToArray());
            // ExecuteScalar gives null when no row matches, so non-null means the pair exists.
            return query.ExecuteScalar() is not null;
        }

        /// <summary>
        /// Some session watching a room, which keeps its items worth holding.
        /// </summary>
        public bool IsWatched(SealedObjectId room)
        {
            ArgumentNullException.ThrowIfNull(room);
            using var _ = _lock.EnterScope();
            using var query = _db.CreateCommand();
            // LIMIT 1 stops at the first match, since only existence matters for the store's
            // retention check.
            query.CommandText = "SELECT 1 FROM watches WHERE room = $r LIMIT 1";
            query.Parameters.AddWithValue("$r", room.Bytes.ToArray());
            return query.ExecuteScalar() is not null;
        }

        /// <summary>The live subscriptions.</summary>
        public int Count
        {
            get
            {
                using var _ = _lock.EnterScope();
                using var count = _db.CreateCommand();
                count.CommandText = "SELECT COUNT(*) FROM watches";
                // SQLite returns the count as a 64-bit integer; Convert throws if it exceeds int
                // range.
                return Convert.ToInt32(count.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        public void Dispose()
        {
            // Closing under the lock keeps any running query from overlapping; file deletion
            // follows outside it.
            using (_lock.EnterScope())
                _db.Dispose();
            DeleteFiles(FilePath);
        }

        void Run(string sql)
        {
            using var command = _db.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        static void DeleteFiles(string path)
        {
            // Covers the database and the WAL, shared-memory and rollback journal files SQLite may
            // leave beside it.
            foreach (var file in new[] { path, path + "-wal", path + "-shm", path + "-journal" })
                TryDelete(file);
        }

        static void TryDelete(string file)
        {
            // I/O and access errors are swallowed, so cleanup never throws.
            try { File.Delete(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
