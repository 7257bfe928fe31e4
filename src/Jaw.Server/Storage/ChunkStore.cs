using System.Collections;
using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Storage;
using Jaw.Server.Persistence;

namespace Jaw.Server.Storage;

/// <summary>
/// The chunks this node holds, per storage id: the storage's signed manifest entries (<see cref="ChunkManifestEntry"/>,
/// the newest epoch only) and the chunks themselves, each kept only when it matches its entry's hash, size and Merkle
/// root. A storage is either one this node is the root of (<see cref="Publish"/>), which it keeps, or one it hosts for
/// a root (<see cref="Host"/>), which goes once its root has not challenged it for <see cref="StorageOptions.HostTtl"/>.
/// <para>
/// On disk under data/chunks, a folder per storage: its manifest (when the root last challenged it is the file's time)
/// and a file per chunk.
/// </para>
/// </summary>
public sealed partial class ChunkStore
{
    private const string ManifestFile = "manifest";
    private const string ChunkExtension = ".chunk";

    private readonly StorageOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<ChunkStore> _logger;
    private readonly string _directory;
    /// <summary>Keyed by the storage id's hex; read and changed only under _lock.</summary>
    private readonly Dictionary<string, Stored> _storages = [];
    private readonly Lock _lock = new();

    /// <summary>What became of a chunk handed in.</summary>
    public enum PutResult
    {
        Stored,
        Known,
        /// <summary>No entry of a storage this node keeps names it.</summary>
        NotWanted,
        /// <summary>The bytes aren't what the entry signed: another hash, size or Merkle root.</summary>
        Mismatch,
        /// <summary>The chunk budget has no room for it.</summary>
        Full,
    }

    public ChunkStore(StorageOptions options, NodeDataPaths paths, TimeProvider time, ILogger<ChunkStore> logger)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _options = options;
        _time = time;
        _logger = logger;
        _directory = paths.ChunksDirectory;
        SecretFile.EnsureDirectory(paths.DataDirectory);
        SecretFile.EnsureDirectory(_directory);
        Load();
    }

    /// <summary>The bytes of every chunk held.</summary>
    public long TotalBytes
    {
        get { using var scope = _lock.EnterScope(); return _storages.Values.Sum(s => s.Bytes); }
    }

    /// <summary>The storages this node is the root of.</summary>
    public IReadOnlyList<PublicKey> Rooted
    {
        get { using var scope = _lock.EnterScope(); return [.. _storages.Values.Where(s => s.Rooted).Select(s => s.Id)]; }
    }

    /// <summary>Whether this node keeps the storage, as its root or a host.</summary>
    public bool Keeps(PublicKey id)
    {
        using var scope = _lock.EnterScope();
        return _storages.ContainsKey(Name(id));
    }

    /// <summary>Whether the chunk budget has room left.</summary>
    public bool HasRoom => _options.Bytes == 0 || TotalBytes < _options.Bytes;

    /// <summary>
    /// Makes this node the root of a storage: its signed entries and every chunk they name, each of which must match
    /// its entry. A newer epoch of a storage already kept replaces it.
    /// </summary>
    /// <returns>Null when kept; otherwise why not.</returns>
    public string? Publish(IReadOnlyList<(ChunkManifestEntry Entry, byte[] Data)> chunks)
    {
        ArgumentNullException.ThrowIfNull(chunks);
        if (chunks.Count == 0 || chunks.Select(c => c.Entry.StorageId).Distinct().Count() != 1)
            return "A storage is published whole, one storage id at a time.";
        var id = chunks[0].Entry.StorageId;
        if (chunks.Any(c => !c.Entry.Matches(c.Data)))
            return "A chunk doesn't match its manifest entry.";
        Host(id);
        if (AddEntries(id, [.. chunks.Select(c => c.Entry)]) != chunks.Count)
            return "The manifest entries aren't all signed by the storage id, in its current epoch.";
        foreach (var (entry, data) in chunks)
        {
            if (Put(id, entry.Index, data) is PutResult.Full)
                return "This node has no room for these chunks.";
        }
        using var scope = _lock.EnterScope();
        var stored = _storages[Name(id)];
        stored.Rooted = true;
        SaveManifest(stored);
        return null;
    }

    /// <summary>Starts keeping a storage for its root; its entries and chunks come next. A storage kept already stays
    /// as it is.</summary>
    public void Host(PublicKey id)
    {
        ArgumentNullException.ThrowIfNull(id);
        using var scope = _lock.EnterScope();
        if (_storages.ContainsKey(Name(id)))
            return;
        var stored = new Stored(id, NowMs());
        Directory.CreateDirectory(Folder(stored));
        SaveManifest(stored);
        _storages[Name(id)] = stored;
    }

    /// <summary>
    /// Takes the entries of a storage this node keeps that verify: signed by the storage id, within the manifest's
    /// bounds. Entries of a newer epoch replace the storage's older ones and their chunks; older ones are ignored.
    /// </summary>
    /// <returns>How many were taken.</returns>
    public int AddEntries(PublicKey id, IReadOnlyList<ChunkManifestEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(entries);
        using var scope = _lock.EnterScope();
        if (!_storages.TryGetValue(Name(id), out var stored))
            return 0;
        var taken = 0;
        foreach (var entry in entries.OrderByDescending(e => e.Epoch))
        {
            if (entry.StorageId != id || entry.Index >= StorageMessages.MaxManifestLength
                || entry.Size > StorageMessages.MaxChunkSize || !entry.VerifySignature() || entry.Epoch < stored.Epoch)
                continue;
            if (entry.Epoch > stored.Epoch)
            {
                foreach (var index in stored.Held.ToList())
                    RemoveChunk(stored, index);
                stored.Entries.Clear();
                stored.Epoch = entry.Epoch;
            }
            // An entry signed anew for an index held already stands only if it names the same chunk.
            if (stored.Entries.TryGetValue(entry.Index, out var had) && !had.ChunkId.AsSpan().SequenceEqual(entry.ChunkId))
                RemoveChunk(stored, entry.Index);
            stored.Entries[entry.Index] = entry;
            taken++;
        }
        if (taken > 0)
            SaveManifest(stored);
        return taken;
    }

    /// <summary>Keeps a chunk of a storage kept here, if it is the one its entry signed.</summary>
    public PutResult Put(PublicKey id, uint index, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(data);
        using var scope = _lock.EnterScope();
        if (!_storages.TryGetValue(Name(id), out var stored) || !stored.Entries.TryGetValue(index, out var entry))
            return PutResult.NotWanted;
        if (!entry.Matches(data))
            return PutResult.Mismatch;
        if (stored.Held.Contains(index))
            return PutResult.Known;
        if (_options.Bytes > 0 && _storages.Values.Sum(s => s.Bytes) + data.Length > _options.Bytes)
            return PutResult.Full;
        StateFile.Write(ChunkPath(stored, index), data);
        stored.Held.Add(index);
        return PutResult.Stored;
    }

    /// <summary>The chunk, or null when it isn't here.</summary>
    public byte[]? Get(PublicKey id, uint index)
    {
        using var scope = _lock.EnterScope();
        if (!_storages.TryGetValue(Name(id), out var stored) || !stored.Held.Contains(index))
            return null;
        try
        {
            return File.ReadAllBytes(ChunkPath(stored, index));
        }
        catch (IOException)
        {
            stored.Held.Remove(index);
            return null;
        }
    }

    /// <summary>The storage's entries, in index order; empty when it isn't kept here.</summary>
    public IReadOnlyList<ChunkManifestEntry> Entries(PublicKey id)
    {
        using var scope = _lock.EnterScope();
        return _storages.TryGetValue(Name(id), out var stored) ? [.. stored.Entries.Values.OrderBy(e => e.Index)] : [];
    }

    /// <summary>The indexes the storage's entries name whose chunks aren't here, lowest first.</summary>
    public IReadOnlyList<uint> Missing(PublicKey id)
    {
        using var scope = _lock.EnterScope();
        return _storages.TryGetValue(Name(id), out var stored)
            ? [.. stored.Entries.Keys.Where(i => !stored.Held.Contains(i)).Order()]
            : [];
    }

    /// <summary>Which chunks of the storage are here, as a Have names them; null when it isn't kept here.</summary>
    public StorageMessages.Have? Have(PublicKey id)
    {
        using var scope = _lock.EnterScope();
        if (!_storages.TryGetValue(Name(id), out var stored))
            return null;
        var length = stored.Entries.Count == 0 ? 0 : (int)stored.Entries.Keys.Max() + 1;
        var chunks = new BitArray(length);
        foreach (var index in stored.Held)
            chunks[(int)index] = true;
        return new StorageMessages.Have(id, (uint)length, chunks);
    }

    /// <summary>
    /// The answer to a root's challenge: the leaf asked for and its path to the chunk's Merkle root. Null when the
    /// chunk isn't here or has no such leaf. Being challenged keeps a hosted storage for another
    /// <see cref="StorageOptions.HostTtl"/>.
    /// </summary>
    public StorageMessages.Proof? Prove(StorageMessages.Challenge challenge)
    {
        ArgumentNullException.ThrowIfNull(challenge);
        if (Get(challenge.StorageId, challenge.Index) is not { } data)
            return null;
        var leaves = MerkleTree.ChunkLeaves(data);
        if (challenge.LeafIndex >= leaves.Count)
            return null;
        using (_lock.EnterScope())
        {
            if (_storages.TryGetValue(Name(challenge.StorageId), out var stored))
            {
                stored.TouchedMs = NowMs();
                File.SetLastWriteTimeUtc(Path.Combine(Folder(stored), ManifestFile), _time.GetUtcNow().UtcDateTime);
            }
        }
        return new StorageMessages.Proof(challenge.StorageId, challenge.Index, challenge.LeafIndex, challenge.ChallengeId,
            leaves[(int)challenge.LeafIndex], MerkleTree.InclusionProof(leaves, (int)challenge.LeafIndex));
    }

    /// <summary>Whether a host's proof shows the leaf is part of the chunk the storage's entry signed.</summary>
    public bool Verify(StorageMessages.Proof proof)
    {
        ArgumentNullException.ThrowIfNull(proof);
        using var scope = _lock.EnterScope();
        return _storages.TryGetValue(Name(proof.StorageId), out var stored)
               && stored.Entries.TryGetValue(proof.Index, out var entry)
               && MerkleTree.VerifyInclusion(entry.MerkleRoot, proof.LeafIndex, entry.LeafCount, proof.Leaf, proof.Path);
    }

    /// <summary>Lets go of the hosted storages their roots haven't challenged within
    /// <see cref="StorageOptions.HostTtl"/>; a storage this node is the root of stays.</summary>
    /// <returns>How many went.</returns>
    public int Sweep()
    {
        var cutoff = NowMs() - (long)_options.HostTtl.TotalMilliseconds;
        using var scope = _lock.EnterScope();
        var stale = _storages.Where(s => !s.Value.Rooted && s.Value.TouchedMs < cutoff).ToList();
        foreach (var (name, stored) in stale)
        {
            try
            {
                Directory.Delete(Folder(stored), recursive: true);
            }
            catch (IOException)
            {
                // Left on disk; the next start reads it back and it goes again.
            }
            _storages.Remove(name);
        }
        if (stale.Count > 0)
            LogSwept(stale.Count);
        return stale.Count;
    }

    private void RemoveChunk(Stored stored, uint index)
    {
        File.Delete(ChunkPath(stored, index));
        stored.Held.Remove(index);
    }

    private void SaveManifest(Stored stored)
    {
        var w = new CborWriter(CborConformanceMode.Canonical);
        w.WriteStartArray(3);
        w.WriteUInt32(stored.Epoch);
        w.WriteBoolean(stored.Rooted);
        w.WriteStartArray(stored.Entries.Count);
        foreach (var entry in stored.Entries.Values) w.WriteByteString(entry.Encode());
        w.WriteEndArray();
        w.WriteEndArray();
        var path = Path.Combine(Folder(stored), ManifestFile);
        StateFile.Write(path, w.Encode());
        File.SetLastWriteTimeUtc(path, DateTimeOffset.FromUnixTimeMilliseconds(stored.TouchedMs).UtcDateTime);
    }

    /// <summary>Reads back what was kept before a restart; a chunk counts as here when its file has its entry's size.</summary>
    private void Load()
    {
        foreach (var folder in Directory.EnumerateDirectories(_directory))
        {
            var manifest = Path.Combine(folder, ManifestFile);
            try
            {
                var id = new PublicKey(Convert.FromHexString(Path.GetFileName(folder)));
                var r = new CborReader(File.ReadAllBytes(manifest), CborConformanceMode.Canonical);
                r.ReadStartArray();
                var stored = new Stored(id, new DateTimeOffset(File.GetLastWriteTimeUtc(manifest)).ToUnixTimeMilliseconds())
                {
                    Epoch = r.ReadUInt32(),
                    Rooted = r.ReadBoolean(),
                };
                for (var n = r.ReadStartArray() ?? throw new FormatException("Indefinite array."); n > 0; n--)
                {
                    var entry = ChunkManifestEntry.Decode(r.ReadByteString());
                    stored.Entries[entry.Index] = entry;
                    if (new FileInfo(ChunkPath(stored, entry.Index)) is { Exists: true } chunk && chunk.Length == entry.Size)
                        stored.Held.Add(entry.Index);
                }
                r.ReadEndArray();
                r.ReadEndArray();
                _storages[Name(id)] = stored;
            }
            catch (Exception e) when (e is IOException or CborContentException or InvalidOperationException
                                          or FormatException or ArgumentException)
            {
                LogUnreadable(folder, e.Message);
            }
        }
    }

    private static string Name(PublicKey id) => Convert.ToHexString(id.Bytes).ToLowerInvariant();

    private string Folder(Stored stored) => Path.Combine(_directory, Name(stored.Id));

    private string ChunkPath(Stored stored, uint index) => Path.Combine(Folder(stored), index + ChunkExtension);

    private long NowMs() => _time.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>One storage kept here: its epoch, entries by index, the chunks held, whether this node is its root, and
    /// when its root last challenged this node.</summary>
    private sealed class Stored(PublicKey id, long touchedMs)
    {
        public PublicKey Id { get; } = id;
        public uint Epoch { get; set; }
        public bool Rooted { get; set; }
        public long TouchedMs { get; set; } = touchedMs;
        public Dictionary<uint, ChunkManifestEntry> Entries { get; } = [];
        public HashSet<uint> Held { get; } = [];
        public long Bytes => Held.Sum(i => (long)Entries[i].Size);
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Let go of {Count} hosted storages their roots no longer challenge")]
    private partial void LogSwept(int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Chunk storage {Folder} was skipped: its manifest couldn't be read ({Reason})")]
    private partial void LogUnreadable(string folder, string reason);
}
