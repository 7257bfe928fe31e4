using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Storage;
using Jaw.Server.Peers;

namespace Jaw.Server.Storage;

/// <summary>
/// Keeps copies of the storages this node is the root of on other nodes, and holds copies for other roots
/// (<see cref="StorageMessages"/>):
/// <list type="bullet">
/// <item>a root with fewer than <see cref="StorageOptions.Replicas"/> hosts tells a peer which chunks it has
/// (<see cref="FrameType.StorageHave"/>); a peer with room answers that it will host them
/// (<see cref="FrameType.HostRequest"/>) and gets the signed manifest entries (<see cref="FrameType.ManifestEntries"/>);</item>
/// <item>the host then asks for the chunks it lacks one at a time (<see cref="FrameType.ChunkRequest"/>,
/// <see cref="FrameType.ChunkData"/>) and keeps each only if it matches its entry;</item>
/// <item>every <see cref="StorageOptions.ChallengeInterval"/> the root asks each host for one leaf of one chunk with its
/// Merkle path (<see cref="FrameType.StorageChallenge"/>, <see cref="FrameType.StorageProof"/>); a host that can't be
/// asked, doesn't answer by the next round or answers wrong is no longer counted, and a peer takes its place.</item>
/// </list>
/// Any node serves the chunks it holds, so a root that lost one gets it back from a host the same way.
/// </summary>
public sealed partial class ChunkReplication(ChunkStore store, StorageOptions options, ILogger<ChunkReplication> logger)
    : IPeerProtocol
{
    private readonly ILogger _logger = logger;
    /// <summary>Per storage this node is the root of: its hosts, each with the challenge it still owes (null: none).</summary>
    private readonly Dictionary<PublicKey, Dictionary<NodeId, StorageMessages.Challenge?>> _hosts = [];
    private readonly Lock _lock = new();

    /// <summary>The hosts counted for a storage this node is the root of.</summary>
    public IReadOnlyList<NodeId> Hosts(PublicKey id)
    {
        using var scope = _lock.EnterScope();
        return _hosts.TryGetValue(id, out var hosts) ? [.. hosts.Keys] : [];
    }

    /// <summary>A peer that came up may host what lacks hosts.</summary>
    public void OnConnected(PeerSession session, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(session);
        foreach (var id in store.Rooted)
        {
            if (Hosts(id) is var hosts && hosts.Count < options.Replicas && !hosts.Contains(session.PeerId))
                Offer(session.PeerId, id, peers);
        }
    }

    public void OnDisconnected(PeerSession session)
    {
    }

    /// <summary>
    /// One round for every storage this node is the root of: a host that still owes the last challenge, or can't be
    /// sent this one, is no longer counted; each other host is challenged; and while hosts are lacking, connected peers
    /// that aren't hosts are offered the storage.
    /// </summary>
    public void Round(PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(peers);
        foreach (var id in store.Rooted)
        {
            var entries = store.Entries(id);
            if (entries.Count == 0)
                continue;
            using (_lock.EnterScope())
            {
                var hosts = HostsOf(id);
                foreach (var (host, owed) in hosts.ToList())
                {
                    var entry = entries[Random.Shared.Next(entries.Count)];
                    var challenge = new StorageMessages.Challenge(id, entry.Index,
                        (uint)Random.Shared.NextInt64(Math.Max(1, entry.LeafCount)),
                        (uint)Random.Shared.NextInt64(uint.MaxValue));
                    if (owed is not null
                        || !peers.TrySend(host, new Frame(FrameType.StorageChallenge, body: StorageMessages.Encode(challenge))))
                    {
                        hosts.Remove(host);
                        LogHostDropped(host, id);
                        continue;
                    }
                    hosts[host] = challenge;
                }
            }
            var counted = Hosts(id);
            foreach (var peer in peers.ConnectedPeers.Select(p => p.PeerId).Where(p => !counted.Contains(p))
                         .Take(options.Replicas - counted.Count))
                Offer(peer, id, peers);
        }
    }

    public bool TryHandle(PeerSession session, Frame frame, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frame);
        switch (frame.Type)
        {
            case FrameType.StorageHave:
            {
                var have = StorageMessages.DecodeHave(frame.Body);
                // A storage is taken on while the chunk budget has room; one kept already is confirmed.
                if (have.ManifestLength > 0 && (store.Keeps(have.StorageId) || store.HasRoom))
                {
                    store.Host(have.StorageId);
                    session.Send(new Frame(FrameType.HostRequest,
                        body: StorageMessages.Encode(new StorageMessages.HostRequest(have.StorageId))));
                }
                return true;
            }
            case FrameType.HostRequest:
            {
                var id = StorageMessages.DecodeHostRequest(frame.Body).StorageId;
                if (!store.Rooted.Contains(id))
                    return true;
                using (_lock.EnterScope())
                {
                    var hosts = HostsOf(id);
                    if (!hosts.ContainsKey(session.PeerId) && hosts.Count >= options.Replicas)
                        return true;
                    hosts.TryAdd(session.PeerId, null);
                }
                foreach (var window in store.Entries(id).Chunk(StorageMessages.MaxEntriesPerFrame))
                    session.Send(new Frame(FrameType.ManifestEntries,
                        body: StorageMessages.Encode(new StorageMessages.ManifestEntries(id, window))));
                return true;
            }
            case FrameType.ManifestEntries:
            {
                var entries = StorageMessages.DecodeManifestEntries(frame.Body);
                if (store.AddEntries(entries.StorageId, entries.Entries) > 0)
                    WantNext(session, entries.StorageId);
                return true;
            }
            case FrameType.ChunkRequest:
            {
                var wanted = StorageMessages.DecodeChunkRequest(frame.Body);
                if (store.Get(wanted.StorageId, wanted.Index) is { } data)
                    session.Send(new Frame(FrameType.ChunkData,
                        body: StorageMessages.Encode(new StorageMessages.ChunkData(wanted.StorageId, wanted.Index, data))));
                return true;
            }
            case FrameType.ChunkData:
            {
                var chunk = StorageMessages.DecodeChunkData(frame.Body);
                switch (store.Put(chunk.StorageId, chunk.Index, chunk.Data))
                {
                    case ChunkStore.PutResult.Stored or ChunkStore.PutResult.Known:
                        WantNext(session, chunk.StorageId);
                        break;
                    case ChunkStore.PutResult.Mismatch:
                        // Bytes that aren't what the storage id signed are the sender's fault; it isn't asked again.
                        LogBadChunk(session.PeerId, chunk.StorageId, chunk.Index);
                        session.RecordInvalid();
                        break;
                }
                return true;
            }
            case FrameType.StorageChallenge:
            {
                if (store.Prove(StorageMessages.DecodeChallenge(frame.Body)) is { } proof)
                    session.Send(new Frame(FrameType.StorageProof, body: StorageMessages.Encode(proof)));
                return true;
            }
            case FrameType.StorageProof:
            {
                var proof = StorageMessages.DecodeProof(frame.Body);
                using var scope = _lock.EnterScope();
                if (!_hosts.TryGetValue(proof.StorageId, out var hosts)
                    || !hosts.TryGetValue(session.PeerId, out var owed) || owed is null)
                    return true;
                if (owed.Index == proof.Index && owed.LeafIndex == proof.LeafIndex && owed.ChallengeId == proof.ChallengeId
                    && store.Verify(proof))
                {
                    hosts[session.PeerId] = null;
                }
                else
                {
                    hosts.Remove(session.PeerId);
                    LogHostDropped(session.PeerId, proof.StorageId);
                    session.RecordInvalid();
                }
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>Tells a peer which chunks of a storage this node has, so it may offer to host them.</summary>
    private void Offer(NodeId peer, PublicKey id, PeerManager peers)
    {
        if (store.Have(id) is { } have)
            peers.TrySend(peer, new Frame(FrameType.StorageHave, body: StorageMessages.Encode(have)));
    }

    /// <summary>Asks the peer for the lowest chunk of the storage not here yet; nothing once every one is.</summary>
    private void WantNext(PeerSession session, PublicKey id)
    {
        if (store.Missing(id) is [var next, ..])
            session.Send(new Frame(FrameType.ChunkRequest,
                body: StorageMessages.Encode(new StorageMessages.ChunkRequest(id, next))));
    }

    private Dictionary<NodeId, StorageMessages.Challenge?> HostsOf(PublicKey id)
    {
        if (!_hosts.TryGetValue(id, out var hosts))
            _hosts[id] = hosts = [];
        return hosts;
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Peer {Peer} sent chunk {Index} of storage {Storage} that doesn't match its entry")]
    private partial void LogBadChunk(NodeId peer, PublicKey storage, uint index);

    [LoggerMessage(Level = LogLevel.Information, Message = "Peer {Peer} no longer counts as a host of storage {Storage}: it didn't prove it holds it")]
    private partial void LogHostDropped(NodeId peer, PublicKey storage);
}
