using System.Globalization;
using System.Security.Cryptography;
using Jaw.Core.Protocol;
using Jaw.Core.Updates;
using Jaw.Server.Persistence;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Updates;

/// <summary>
/// The software releases this node holds and serves (SPEC section 17.6): each one a bundle verified under the release
/// key pinned in <see cref="ReleaseRoot"/>, and its files, which arrive one after another (over HTTP from a publisher,
/// or in chunks from a peer) and are kept only when they match the signed manifest. A release counts as held once every
/// file is stored. On disk: <c>releases/&lt;product&gt;/&lt;release&gt;/</c> under the data directory, the bundle beside a
/// folder of the files.
/// </summary>
public sealed partial class ReleaseStore
{
    private const string BundleFile = "release.bundle";
    private const string FilesFolder = "files";
    private const string PartSuffix = ".part";

    private readonly string _root;
    private readonly TimeProvider _time;
    private readonly ILogger<ReleaseStore> _logger;
    private readonly Lock _lock = new();
    private readonly Dictionary<(string Product, ulong Release), Entry> _releases = [];

    /// <summary>One release, held or still arriving: <see cref="File"/> is the first file not yet stored (the file count
    /// once all are), <see cref="Offset"/> how much of it has arrived in chunks.</summary>
    private sealed class Entry(ReleaseBundle bundle, string folder)
    {
        public ReleaseBundle Bundle { get; } = bundle;
        public string Folder { get; } = folder;
        public int File { get; set; }
        public long Offset { get; set; }
        public bool Complete => File == Bundle.Manifest.Files.Count;
        public string PathOf(int file) => Path.Combine(Folder, FilesFolder, Bundle.Manifest.Files[file].Name);
    }

    public ReleaseStore(NodeDataPaths paths, TimeProvider time, ILogger<ReleaseStore> logger)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _root = Path.Combine(paths.DataDirectory, "releases");
        _time = time;
        _logger = logger;
        Load();
    }

    /// <summary>A release's last file was stored: it is held from now on.</summary>
    public event Action<ReleaseBundle>? Completed;

    /// <summary>The newest held release of each product.</summary>
    public IReadOnlyDictionary<string, ulong> LatestPerProduct()
    {
        lock (_lock)
            return _releases.Values.Where(e => e.Complete)
                .GroupBy(e => e.Bundle.Manifest.Product)
                .ToDictionary(g => g.Key, g => g.Max(e => e.Bundle.Manifest.Release));
    }

    /// <summary>Every held release, the highest release number first.</summary>
    public IReadOnlyList<ReleaseBundle> Held()
    {
        lock (_lock)
            return [.. _releases.Values.Where(e => e.Complete).Select(e => e.Bundle)
                .OrderByDescending(b => b.Manifest.Release)];
    }

    /// <summary>A held release, or null while any of its files is missing (or it isn't here at all).</summary>
    public ReleaseBundle? Get(string product, ulong release)
    {
        lock (_lock)
            return _releases.TryGetValue((product, release), out var entry) && entry.Complete ? entry.Bundle : null;
    }

    /// <summary>A release whose files are still arriving, or null.</summary>
    public ReleaseBundle? Receiving(string product, ulong release)
    {
        lock (_lock)
            return _releases.TryGetValue((product, release), out var entry) && !entry.Complete ? entry.Bundle : null;
    }

    /// <summary>Where a release still arriving continues: its first missing file and the bytes of it already here. Null
    /// when the release isn't arriving.</summary>
    public ReleaseMessages.ChunkRef? Next(string product, ulong release)
    {
        lock (_lock)
            return _releases.TryGetValue((product, release), out var entry) && !entry.Complete
                ? new ReleaseMessages.ChunkRef(product, release, entry.File, entry.Offset)
                : null;
    }

    /// <summary>
    /// Takes a submitted bundle: refused unless it verifies under the pinned release root (the reason says why), already
    /// had when every file is here, otherwise kept and receiving its files.
    /// </summary>
    public (ReleaseAccept Accept, string Reason) Begin(ReleaseBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var check = ReleaseVerifier.Check(bundle, ReleaseRoot.Keys, _time.GetUtcNow());
        if (check != ReleaseCheck.Ok)
        {
            LogRefused(bundle.Manifest.Product, bundle.Manifest.Release, check);
            return (ReleaseAccept.Refused, Why(check));
        }

        var manifest = bundle.Manifest;
        lock (_lock)
        {
            if (_releases.TryGetValue((manifest.Product, manifest.Release), out var known))
                return (known.Complete ? ReleaseAccept.AlreadyHave : ReleaseAccept.Receiving, "");
            var folder = Path.Combine(_root, manifest.Product, manifest.Release.ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(Path.Combine(folder, FilesFolder));
            StateFile.Write(Path.Combine(folder, BundleFile), bundle.Encode());
            _releases[(manifest.Product, manifest.Release)] = new Entry(bundle, folder);
        }
        LogReceiving(manifest.Product, manifest.Version, manifest.Release);
        return (ReleaseAccept.Receiving, "");
    }

    /// <summary>
    /// Stores one whole file of a release that is arriving, read from <paramref name="content"/>: kept only when its
    /// size and SHA-256 are the manifest's. True when the file is stored (by this call or one that came first).
    /// </summary>
    public async Task<bool> WriteFileAsync(string product, ulong release, int file, Stream content,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);
        ReleaseFile expected;
        string temporary;
        lock (_lock)
        {
            if (!_releases.TryGetValue((product, release), out var entry) || entry.Complete || entry.File != file)
                return false;
            expected = entry.Bundle.Manifest.Files[file];
            temporary = $"{entry.PathOf(file)}.{Guid.NewGuid():N}.upload";
        }

        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long size = 0;
            await using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
            {
                var buffer = new byte[81920];
                for (int count; (count = await content.ReadAsync(buffer, cancellationToken)) > 0;)
                {
                    // Bytes past the signed size are never written.
                    size += count;
                    if (size > expected.Size)
                        return false;
                    hash.AppendData(buffer, 0, count);
                    await target.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                }
                target.Flush(flushToDisk: true);
            }
            if (size != expected.Size || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), expected.Sha256))
                return false;

            ReleaseBundle? completed;
            lock (_lock)
            {
                if (!_releases.TryGetValue((product, release), out var entry))
                    return false;
                // Chunks of the same file a peer was sending meanwhile give way to the whole verified file.
                if (entry.Complete || entry.File != file)
                    return entry.Complete || entry.File > file;
                File.Move(temporary, entry.PathOf(file), overwrite: true);
                File.Delete(entry.PathOf(file) + PartSuffix);
                completed = Stored(entry);
            }
            Announce(completed);
            return true;
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// Appends a chunk a peer sent to the file it belongs to. A chunk that isn't for the place a release arriving here
    /// continues at is left alone (another source got there first) and counts as taken; false only when the bytes
    /// contradict the signed manifest, and then that file starts over.
    /// </summary>
    public bool WriteChunk(ReleaseMessages.Chunk chunk)
    {
        ArgumentNullException.ThrowIfNull(chunk);
        var at = chunk.Ref;
        ReleaseBundle? completed;
        lock (_lock)
        {
            if (!_releases.TryGetValue((at.Product, at.Release), out var entry) || entry.Complete
                || entry.File != at.File || entry.Offset != at.Offset)
                return true;
            var expected = entry.Bundle.Manifest.Files[at.File];
            var part = entry.PathOf(at.File) + PartSuffix;
            if (at.Offset + chunk.Bytes.Length > expected.Size || (chunk.Bytes.Length == 0 && at.Offset < expected.Size))
            {
                Restart(entry, part);
                return false;
            }
            using (var file = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write))
            {
                file.SetLength(at.Offset);
                file.Seek(at.Offset, SeekOrigin.Begin);
                file.Write(chunk.Bytes);
                file.Flush(flushToDisk: true);
            }
            entry.Offset += chunk.Bytes.Length;
            if (entry.Offset < expected.Size)
                return true;
            bool matches;
            using (var written = File.OpenRead(part))
                matches = CryptographicOperations.FixedTimeEquals(SHA256.HashData(written), expected.Sha256);
            if (!matches)
            {
                Restart(entry, part);
                return false;
            }
            File.Move(part, entry.PathOf(at.File), overwrite: true);
            completed = Stored(entry);
        }
        Announce(completed);
        return true;
    }

    /// <summary>Up to <see cref="ReleaseMessages.ChunkSize"/> bytes of a held release's file from an offset, or null
    /// when this node doesn't hold that release, file or offset.</summary>
    public byte[]? ReadChunk(ReleaseMessages.ChunkRef at)
    {
        ArgumentNullException.ThrowIfNull(at);
        string path;
        long size;
        lock (_lock)
        {
            if (!_releases.TryGetValue((at.Product, at.Release), out var entry) || !entry.Complete
                || at.File < 0 || at.File >= entry.Bundle.Manifest.Files.Count)
                return null;
            size = entry.Bundle.Manifest.Files[at.File].Size;
            path = entry.PathOf(at.File);
        }
        if (at.Offset < 0 || at.Offset > size || (at.Offset == size && size > 0))
            return null;
        var bytes = new byte[Math.Min(ReleaseMessages.ChunkSize, size - at.Offset)];
        using var file = File.OpenHandle(path);
        return RandomAccess.Read(file, bytes, at.Offset) == bytes.Length ? bytes : null;
    }

    /// <summary>Opens a held release's file for reading, or null when this node doesn't hold that release.</summary>
    public Stream? OpenFile(string product, ulong release, int file)
    {
        lock (_lock)
            return _releases.TryGetValue((product, release), out var entry) && entry.Complete
                   && file >= 0 && file < entry.Bundle.Manifest.Files.Count
                ? File.OpenRead(entry.PathOf(file))
                : null;
    }

    /// <summary>The file now awaited is stored: the release moves on to its next file. Returns the bundle when that was
    /// its last.</summary>
    private static ReleaseBundle? Stored(Entry entry)
    {
        entry.File++;
        entry.Offset = 0;
        return entry.Complete ? entry.Bundle : null;
    }

    private static void Restart(Entry entry, string part)
    {
        File.Delete(part);
        entry.Offset = 0;
    }

    private void Announce(ReleaseBundle? completed)
    {
        if (completed is null)
            return;
        LogHeld(completed.Manifest.Product, completed.Manifest.Version, completed.Manifest.Release);
        Completed?.Invoke(completed);
    }

    /// <summary>What the store held before this start, each bundle verified again: a release whose certificate has
    /// expired since is no longer served. A latest-release statement is short-lived by design and is not checked
    /// again.</summary>
    private void Load()
    {
        if (!Directory.Exists(_root))
            return;
        foreach (var folder in Directory.EnumerateDirectories(_root).SelectMany(Directory.EnumerateDirectories))
        {
            try
            {
                if (StateFile.Read(Path.Combine(folder, BundleFile)) is not { } bytes)
                    continue;
                var bundle = ReleaseBundle.Decode(bytes);
                var manifest = bundle.Manifest;
                var check = ReleaseVerifier.Check(bundle with { Latest = null }, ReleaseRoot.Keys, _time.GetUtcNow());
                if (check != ReleaseCheck.Ok || folder != Path.Combine(_root, manifest.Product,
                        manifest.Release.ToString(CultureInfo.InvariantCulture)))
                {
                    LogUnloadable(folder, check.ToString());
                    continue;
                }
                var entry = new Entry(bundle, folder);
                // Files are checked as they are stored; here a file counts when its size is right.
                while (!entry.Complete && new FileInfo(entry.PathOf(entry.File)) is { Exists: true } stored
                       && stored.Length == manifest.Files[entry.File].Size)
                    entry.File++;
                // A part as long as its file never matched (or was cut off before it was kept): it starts over.
                if (!entry.Complete && new FileInfo(entry.PathOf(entry.File) + PartSuffix) is { Exists: true } part
                    && part.Length < manifest.Files[entry.File].Size)
                    entry.Offset = part.Length;
                _releases[(manifest.Product, manifest.Release)] = entry;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
            {
                LogUnloadable(folder, e.Message);
            }
        }
        LogLoaded(_releases.Count(r => r.Value.Complete));
    }

    /// <summary>Why a bundle isn't taken, in words for whoever submitted it.</summary>
    private static string Why(ReleaseCheck check) => check switch
    {
        ReleaseCheck.UnknownRoot => "Not signed by the Jaw release key.",
        ReleaseCheck.BadCertificate => "The release key's certificate doesn't verify.",
        ReleaseCheck.CertificateExpired => "The key that signed it has expired.",
        ReleaseCheck.KeyRevoked => "The key that signed it has been withdrawn.",
        ReleaseCheck.BadManifest => "The manifest isn't signed by the certified release key, or is out of limits.",
        ReleaseCheck.BadLatest => "Its latest-release statement doesn't vouch for this release.",
        _ => $"Refused ({check}).",
    };

    [LoggerMessage(Level = LogLevel.Information, Message = "Loaded {Count} held releases")]
    private partial void LogLoaded(int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Release folder {Folder} was not loaded: {Reason}")]
    private partial void LogUnloadable(string folder, string reason);

    [LoggerMessage(Level = LogLevel.Information, Message = "Refused release {Product} {Release}: {Check}")]
    private partial void LogRefused(string product, ulong release, ReleaseCheck check);

    [LoggerMessage(Level = LogLevel.Information, Message = "Receiving release {Product} {Version} ({Release})")]
    private partial void LogReceiving(string product, string version, ulong release);

    [LoggerMessage(Level = LogLevel.Information, Message = "Holding release {Product} {Version} ({Release})")]
    private partial void LogHeld(string product, string version, ulong release);
}
