using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Server.Clients;
using Jaw.Server.Persistence;
using Jaw.Server.Updates;

namespace Jaw.Server.Storage.Files;

/// <summary>
/// The file pieces this node holds, by the SHA-256 of their bytes: pieces its accounts stored (counted against each
/// uploader's share and the node's file budget) and pieces fetched from other nodes for them (counted against the
/// budget for those). Never whole files: a piece is encrypted, and only the attachment in a room holds its key.
/// <para>
/// A stored piece is held for the retention its file's size earns (<see cref="FileStorageOptions"/>); storing it again
/// holds it again from then. Budgets are the owners' (<see cref="NodeSettings"/>) or else the configured ones; when one
/// is full the oldest pieces go first, and an account over its share is refused.
/// </para>
/// <para>
/// Each piece is a file under data/pieces with a small file beside it of when it was stored, until when it is held,
/// whether it was fetched and who stored it, so a restart keeps both.
/// </para>
/// </summary>
public sealed partial class PieceStore
{
    private const string PieceExtension = ".piece";
    private const string InfoExtension = ".info";

    private readonly FileStorageOptions _options;
    private readonly NodeSettings _settings;
    private readonly HomeUsers _homeUsers;
    private readonly TimeProvider _time;
    private readonly ILogger<PieceStore> _logger;
    private readonly string _directory;
    /// <summary>Keyed by the lowercase hex of the piece's hash; read and changed only under _lock.</summary>
    private readonly Dictionary<string, Entry> _entries = [];
    private readonly Lock _lock = new();

    public PieceStore(FileStorageOptions options, NodeDataPaths paths, NodeSettings settings, HomeUsers homeUsers,
        TimeProvider time, ILogger<PieceStore> logger)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _options = options;
        _settings = settings;
        _homeUsers = homeUsers;
        _time = time;
        _logger = logger;
        _directory = Path.Combine(paths.DataDirectory, "pieces");
        SecretFile.EnsureDirectory(paths.DataDirectory);
        SecretFile.EnsureDirectory(_directory);
        Load();
    }

    /// <summary>The limits in force.</summary>
    public FileStorageOptions Options => _options;

    /// <summary>The budgets in force: the owners' when they set some, else the configured ones.</summary>
    public NodeSettingsMessages.Budgets Budgets => _settings.Current ?? _options.Budgets;

    /// <summary>The bytes of every piece held, stored and fetched.</summary>
    public long TotalBytes
    {
        get { using var scope = _lock.EnterScope(); return _entries.Values.Sum(e => (long)e.Length); }
    }

    /// <summary>
    /// Stores a piece an account uploaded, of a file of <paramref name="fileSize"/> bytes, and holds it for the
    /// retention that size earns; a piece already here is held again from now and counted for this account too.
    /// </summary>
    /// <returns>Null when stored, with <paramref name="known"/> telling whether it was here already; otherwise why
    /// not.</returns>
    public string? Put(UserId uploader, long fileSize, byte[] piece, out bool known)
    {
        ArgumentNullException.ThrowIfNull(uploader);
        ArgumentNullException.ThrowIfNull(piece);
        known = false;
        var budgets = Budgets;
        if (budgets.MaxFileBytes > 0 && fileSize > budgets.MaxFileBytes)
            return $"This node takes files up to {budgets.MaxFileBytes} bytes.";
        // The size claimed earns the piece its retention, so it must be one the piece could be part of: at most one
        // plain piece of it plus the 16-byte tag.
        if (piece.Length > Math.Min(fileSize, FileAttachment.PieceSize) + 16)
            return "That piece is larger than a file of that size has.";

        var name = Convert.ToHexString(SHA256.HashData(piece)).ToLowerInvariant();
        var now = NowMs();
        var retention = fileSize >= _options.LargeFileBytes ? _options.LargeFileRetention : _options.Retention;
        var keepUntil = now + (long)retention.TotalMilliseconds;
        using var scope = _lock.EnterScope();
        _entries.TryGetValue(name, out var existing);
        known = existing is not null;
        if (existing is null || !existing.Uploaders.Contains(uploader))
        {
            var share = budgets.ShareFilesEqually ? budgets.FileBytes / Math.Max(1, _homeUsers.Count) : budgets.UserFileBytes;
            var used = _entries.Values.Where(e => e.Uploaders.Contains(uploader)).Sum(e => (long)e.Length);
            if (share > 0 && used + piece.Length > share)
                return "Your files on this node are at their limit.";
            if (budgets.FileBytes > 0 && piece.Length > budgets.FileBytes)
                return "This node has no room for files that large.";
        }

        var entry = existing is null
            ? new Entry(piece.Length, now, keepUntil, Remote: false, [uploader])
            : existing with
            {
                StoredMs = now, KeepUntilMs = Math.Max(existing.KeepUntilMs, keepUntil), Remote = false,
                Uploaders = existing.Uploaders.Contains(uploader) ? existing.Uploaders : [.. existing.Uploaders, uploader],
            };
        Write(name, entry, existing is null ? piece : null);
        _entries[name] = entry;
        // The oldest of the others give way when the budget is full, never the piece just stored.
        Trim(remote: false, budgets.FileBytes, keep: name);
        return null;
    }

    /// <summary>Keeps a piece fetched from another node, but only bytes that match the hash this node asked for; the
    /// budget for fetched pieces is then enforced.</summary>
    /// <returns>Whether the bytes are the piece asked for.</returns>
    public bool PutRemote(byte[] expectedHash, byte[] piece)
    {
        ArgumentNullException.ThrowIfNull(expectedHash);
        ArgumentNullException.ThrowIfNull(piece);
        if (expectedHash.Length != SHA256.HashSizeInBytes || piece.Length is 0 or > FileMessages.MaxPieceBytes
            || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(piece), expectedHash))
            return false;
        var name = Name(expectedHash);
        var budget = Budgets.RemoteFileBytes;
        using var scope = _lock.EnterScope();
        // A piece already here keeps what it has; one larger than the whole budget is handed on but not kept.
        if (!_entries.ContainsKey(name) && (budget == 0 || piece.Length <= budget))
        {
            var now = NowMs();
            var entry = new Entry(piece.Length, now, now + (long)_options.LargeFileRetention.TotalMilliseconds, Remote: true, []);
            Write(name, entry, piece);
            _entries[name] = entry;
            Trim(remote: true, budget, keep: name);
        }
        return true;
    }

    /// <summary>The piece, or null when it isn't here.</summary>
    public byte[]? Get(byte[] hash)
    {
        ArgumentNullException.ThrowIfNull(hash);
        var name = Name(hash);
        using var scope = _lock.EnterScope();
        if (!_entries.ContainsKey(name))
            return null;
        try
        {
            return File.ReadAllBytes(PathOf(name, PieceExtension));
        }
        catch (IOException)
        {
            // Gone from disk: it isn't here any more.
            Remove(name);
            return null;
        }
    }

    /// <summary>Removes the pieces past their retention, then the oldest of any budget an owner has lowered below
    /// what is held.</summary>
    /// <returns>How many went.</returns>
    public int Sweep()
    {
        var budgets = Budgets;
        var now = NowMs();
        using var scope = _lock.EnterScope();
        var before = _entries.Count;
        foreach (var name in _entries.Where(e => e.Value.KeepUntilMs <= now).Select(e => e.Key).ToList())
            Remove(name);
        Trim(remote: false, budgets.FileBytes, keep: null);
        Trim(remote: true, budgets.RemoteFileBytes, keep: null);
        var removed = before - _entries.Count;
        if (removed > 0)
            LogSwept(removed);
        return removed;
    }

    /// <summary>Removes the oldest stored (or fetched) pieces until they fit <paramref name="budget"/> (0: no
    /// limit); <paramref name="keep"/> stays.</summary>
    private void Trim(bool remote, long budget, string? keep)
    {
        if (budget <= 0)
            return;
        var total = _entries.Values.Where(e => e.Remote == remote).Sum(e => (long)e.Length);
        foreach (var (name, entry) in _entries.Where(e => e.Value.Remote == remote && e.Key != keep)
                     .OrderBy(e => e.Value.StoredMs).ToList())
        {
            if (total <= budget)
                break;
            total -= entry.Length;
            Remove(name);
        }
    }

    /// <summary>Writes the piece (when given) and then its info, so an info file always has its piece.</summary>
    private void Write(string name, Entry entry, byte[]? piece)
    {
        if (piece is not null)
            StateFile.Write(PathOf(name, PieceExtension), piece);
        var w = new CborWriter(CborConformanceMode.Canonical);
        w.WriteStartArray(4);
        w.WriteInt64(entry.StoredMs);
        w.WriteInt64(entry.KeepUntilMs);
        w.WriteBoolean(entry.Remote);
        w.WriteStartArray(entry.Uploaders.Count);
        foreach (var user in entry.Uploaders) w.WriteByteString(user.Key.Bytes);
        w.WriteEndArray();
        w.WriteEndArray();
        StateFile.Write(PathOf(name, InfoExtension), w.Encode());
    }

    private void Remove(string name)
    {
        try
        {
            File.Delete(PathOf(name, InfoExtension));
            File.Delete(PathOf(name, PieceExtension));
        }
        catch (IOException)
        {
            // Left on disk; the next start reads it back and it goes again when due.
        }
        _entries.Remove(name);
    }

    /// <summary>Reads back what was held before a restart; a piece whose info can't be read is skipped.</summary>
    private void Load()
    {
        foreach (var info in Directory.EnumerateFiles(_directory, "*" + InfoExtension))
        {
            var name = Path.GetFileNameWithoutExtension(info);
            var piece = new FileInfo(PathOf(name, PieceExtension));
            try
            {
                if (name.Length != 2 * SHA256.HashSizeInBytes || !piece.Exists || piece.Length is 0 or > FileMessages.MaxPieceBytes)
                    continue;
                var r = new CborReader(File.ReadAllBytes(info), CborConformanceMode.Canonical);
                r.ReadStartArray();
                var stored = r.ReadInt64();
                var keepUntil = r.ReadInt64();
                var remote = r.ReadBoolean();
                var uploaders = new UserId[r.ReadStartArray() ?? throw new FormatException("Indefinite array.")];
                for (var i = 0; i < uploaders.Length; i++) uploaders[i] = new UserId(new PublicKey(r.ReadByteString()));
                r.ReadEndArray();
                r.ReadEndArray();
                _entries[name] = new Entry((int)piece.Length, stored, keepUntil, remote, uploaders);
            }
            catch (Exception e) when (e is IOException or CborContentException or InvalidOperationException
                                          or FormatException or ArgumentException)
            {
                LogUnreadable(name, e.Message);
            }
        }
    }

    private static string Name(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();

    private string PathOf(string name, string extension) => Path.Combine(_directory, name + extension);

    private long NowMs() => _time.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>One piece held: its length, when it was last stored, until when it is held, whether it was fetched
    /// from another node, and the accounts that stored it.</summary>
    private sealed record Entry(int Length, long StoredMs, long KeepUntilMs, bool Remote, IReadOnlyList<UserId> Uploaders);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Removed {Count} file pieces past their retention or over a budget")]
    private partial void LogSwept(int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "File piece {Name} was skipped: its info couldn't be read ({Reason})")]
    private partial void LogUnreadable(string name, string reason);
}
