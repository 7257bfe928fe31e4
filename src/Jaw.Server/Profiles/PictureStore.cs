using System.Security.Cryptography;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Profiles;
using Jaw.Core.Records;
using Jaw.Core.Rooms;
using Jaw.Server.Clients;
using Jaw.Server.Objects;
using Jaw.Server.Persistence;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Profiles;

/// <summary>
/// The pictures this node holds, by the hash of their bytes.
/// <para>
/// A picture is kept while a home user's profile names it, while it is the current
/// profile's, or while a room this node hosts or a home user published names it; one uploaded
/// for none of that stays a short while and then goes.
/// </para>
/// <para>
/// In memory and on disk, so the pictures survive a restart.
/// </para>
/// </summary>
public sealed partial class PictureStore
{
    private readonly ProfileOptions _options;
    private readonly TimeProvider _time;
    private readonly RecordDirectory<UserId, UserProfile> _profiles;
    private readonly HomeUsers _homeUsers;
    private readonly LocalNodeProfile _nodeProfile;
    private readonly RecordDirectory<SealedObjectId, RoomListing> _listings;
    private readonly ObjectStore _rooms;
    private readonly ILogger<PictureStore> _logger;

    private readonly string _directory;
    /// <summary>
    /// Keyed by picture name. Get and PutRemote form it as the lowercase hex of a 32-byte SHA-256,
    /// which is 64 characters. Read and changed only under _lock.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = [];
    private readonly Lock _lock = new();

    public PictureStore(ProfileOptions options, NodeDataPaths paths, TimeProvider time,
                        RecordDirectory<UserId, UserProfile> profiles, HomeUsers homeUsers,
                        LocalNodeProfile nodeProfile, RecordDirectory<SealedObjectId, RoomListing> listings,
                        ObjectStore rooms, ILogger<PictureStore> logger)
    {
        ArgumentNullException.ThrowIfNull(paths);

        _options = options;
        _time = time;
        _profiles = profiles;
        _homeUsers = homeUsers;
        _nodeProfile = nodeProfile;
        _listings = listings;
        _rooms = rooms;
        _logger = logger;
        _directory = Path.Combine(paths.StateDirectory, "pictures");
        SecretFile.EnsureDirectory(paths.StateDirectory);
        SecretFile.EnsureDirectory(_directory);

        // Pictures from before a restart come back as ordinary entries, judged by the
        // same rules as any other.
        foreach (var path in Directory.EnumerateFiles(_directory, "*.pic"))
        {
            var file = new FileInfo(path);
            var name = Path.GetFileNameWithoutExtension(path);

            // Only what this store could have written itself: anything empty or larger than
            // any accepted picture is skipped.
            if (name.Length != 64 || file.Length is <= 0 or > ProfilePicture.MaxBytes)
            {
                continue;
            }

            // Restored entries have no uploader, so Sweep never ages them out. Only EnforceCache
            // removes them, and the least recently written go first.
            var modified = new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeMilliseconds();
            _entries[name] = new Entry((int)file.Length, StoredMs: modified, UsedMs: modified, Uploader: null);
        }
    }

    /// <summary>How many pictures are kept right now.</summary>
    public int Count
    {
        get { using var scope = _lock.EnterScope(); return _entries.Count; }
    }

    /// <summary>The limits in force.</summary>
    public ProfileOptions Options => _options;

    /// <summary>Whether these exact bytes are here, so an upload need not happen.</summary>
    public bool Has(PictureRef picture)
    {
        ArgumentNullException.ThrowIfNull(picture);
        using var scope = _lock.EnterScope();
        // The length must match too, so an entry under the same name with a different size counts
        // as absent.
        return _entries.TryGetValue(picture.Name, out var entry) && entry.Length == picture.Length;
    }

    /// <summary>
    /// Keeps an uploaded picture, naming who uploaded it.
    /// </summary>
    /// <returns>
    /// Null on success; otherwise why not, so the sender can be told.
    /// </returns>
    public string? Put(UserId uploader, byte[] image)
    {
        ArgumentNullException.ThrowIfNull(uploader);
        ArgumentNullException.ThrowIfNull(image);

        if (!IsPicture(image))
        {
            return "Pictures must be 128 × 128 PNGs of at most 72 KB, or 96 × 96 " +
                   "for rooms (the app crops and converts them).";
        }

        var name = PictureRef.For(image).Name;
        var now = NowMs();

        using var scope = _lock.EnterScope();
        // A repeat upload is not counted against the limit or rewritten. It restarts the lifetime
        // and makes this user the uploader, even for a restored or fetched picture.
        if (_entries.TryGetValue(name, out var existing))
        {
            _entries[name] = existing with { UsedMs = now, StoredMs = now, Uploader = uploader };
            return null;
        }

        // Counts this user's uploads that are still within their lifetime and not yet pinned. With
        // the defaults, a ninth such upload inside one hour is refused.
        var cutoff = now - (long)_options.UnusedUploadLifetime.TotalMilliseconds;
        var pinned = Pinned();
        var mine = _entries.Count(e => e.Value.Uploader == uploader &&
                                       e.Value.StoredMs >= cutoff && !pinned.Contains(e.Key));
        if (mine >= _options.MaxUnusedUploadsPerUser)
        {
            return "Too many new pictures at once; try again in a while.";
        }

        // The file is written before the entry is added, so a failed write leaves no entry. Put
        // never enforces the cache bound; that waits for Sweep or PutRemote.
        Write(name, image);
        _entries[name] = new Entry(image.Length, now, now, uploader);
        return null;
    }

    /// <summary>
    /// Keeps a picture fetched from another node, but only bytes that match the hash this node
    /// asked for. The cache bound is then enforced as for any other picture.
    /// </summary>
    /// <returns>Whether the picture was kept.</returns>
    public bool PutRemote(byte[] expectedHash, byte[] image)
    {
        ArgumentNullException.ThrowIfNull(expectedHash);
        ArgumentNullException.ThrowIfNull(image);

        // The hash is checked first, so only the bytes that were asked for are inspected as a
        // picture.
        if (expectedHash.Length != SHA256.HashSizeInBytes
            || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(image), expectedHash)
            || !IsPicture(image))
        {
            return false;
        }

        var name = Convert.ToHexString(expectedHash).ToLowerInvariant();

        using var scope = _lock.EnterScope();
        // A picture already here is left as it is, uploader included.
        if (!_entries.ContainsKey(name))
        {
            Write(name, image);
            var now = NowMs();
            _entries[name] = new Entry(image.Length, now, now, Uploader: null);
            // A fetched picture counts as unused at once unless pinned. The result is true even if
            // this enforcement evicts it, as happens with PictureCacheBytes 0.
            EnforceCache(Pinned());
        }

        return true;
    }

    /// <summary>Whether the bytes are a picture this store accepts at all.</summary>
    private static bool IsPicture(ReadOnlySpan<byte> image) =>
        ProfilePicture.Inspect(image) is not null || RoomPicture.IsAcceptable(image);

    /// <summary>Returns the picture, or null if it is not here; marks it as used.</summary>
    public byte[]? Get(byte[] hash)
    {
        ArgumentNullException.ThrowIfNull(hash);
        if (hash.Length != SHA256.HashSizeInBytes)
        {
            return null;
        }

        var name = Convert.ToHexString(hash).ToLowerInvariant();

        using var scope = _lock.EnterScope();
        if (!_entries.TryGetValue(name, out var entry))
        {
            return null;
        }

        // UsedMs moves only after a successful read. An IOException drops the entry, so Has and
        // Get stop reporting it.
        try
        {
            var bytes = File.ReadAllBytes(PathOf(name));
            _entries[name] = entry with { UsedMs = NowMs() };
            return bytes;
        }
        catch (IOException)
        {
            _entries.Remove(name);
            return null;
        }
    }

    /// <summary>
    /// Removes uploads nothing uses any longer and which are past their lifetime, and enforces
    /// the cache bound.
    /// </summary>
    /// <returns>How many were removed.</returns>
    public int Sweep()
    {
        using var scope = _lock.EnterScope();

        var before = _entries.Count;
        var pinned = Pinned();
        var cutoff = NowMs() - (long)_options.UnusedUploadLifetime.TotalMilliseconds;
        // Only uploads age out here; restored and fetched pictures go only through EnforceCache.
        // ToList copies the matches because Remove changes _entries.
        foreach (var (name, _) in _entries.Where(e => e.Value.Uploader is not null &&
                                                      e.Value.StoredMs < cutoff && !pinned.Contains(e.Key)).ToList())
        {
            Remove(name);
        }

        EnforceCache(pinned);

        var removed = before - _entries.Count;
        if (removed > 0)
        {
            LogSwept(removed);
        }

        return removed;
    }

    /// <summary>The pictures something still uses.</summary>
    private HashSet<string> Pinned()
    {
        var pinned = new HashSet<string>(StringComparer.Ordinal);

        foreach (var id in _homeUsers.All)
        {
            if (_profiles.TryGet(id, out var profile) && profile?.Picture is { } picture)
            {
                pinned.Add(picture.Name);
            }
        }

        if (_nodeProfile.Current?.Picture is { } own)
        {
            pinned.Add(own.Name);
        }

        // Rooms this node hosts, and rooms a home user published.
        foreach (var listing in _listings.All)
        {
            if (listing.Picture is { } picture && (_rooms.IsHosted(listing.Id) || _homeUsers.Contains(listing.PublishedBy)))
            {
                pinned.Add(picture.Name);
            }
        }

        return pinned;
    }

    private void EnforceCache(HashSet<string> pinned)
    {
        var cutoff = NowMs() - (long)_options.UnusedUploadLifetime.TotalMilliseconds;
        // The bound counts only unused bytes, and pinned pictures and uploads within their
        // lifetime are never evicted. With 64 MiB (67,108,864 bytes) and 1,000 unused pictures of
        // 73,728 bytes (73,728,000 in all), the 90 least recently used go.
        bool IsUnused(KeyValuePair<string, Entry> e) => !pinned.Contains(e.Key)
                                                       && (e.Value.Uploader is null || e.Value.StoredMs < cutoff);
        var total = _entries.Where(IsUnused).Sum(e => (long)e.Value.Length);
        while (total > _options.PictureCacheBytes)
        {
            var oldest = _entries.Where(IsUnused).MinBy(e => e.Value.UsedMs);
            if (oldest.Key is null)
            {
                break;
            }

            // Remove drops the entry even when the file stays on disk, so the total stays in step.
            total -= oldest.Value.Length;
            Remove(oldest.Key);
        }
    }

    private void Write(string name, byte[] image)
    {
        StateFile.Write(PathOf(name), image);
    }

    private void Remove(string name)
    {
        try
        {
            File.Delete(PathOf(name));
        }
        catch (IOException)
        {
            // Left on disk; a restart picks it up again.
        }

        _entries.Remove(name);
    }

    private string PathOf(string name) => Path.Combine(_directory, name + ".pic");

    private long NowMs() => _time.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>One stored picture.</summary>
    private sealed record Entry(int Length, long StoredMs, long UsedMs, UserId? Uploader);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Removed {Count} pictures no profile here uses")]
    private partial void LogSwept(int count);
}
