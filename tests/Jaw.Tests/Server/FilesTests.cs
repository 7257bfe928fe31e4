/*
 * Runs real nodes to upload, fetch and expire encrypted file pieces, and runs two peer-linked test
 * nodes to copy chunk storages between them. Each test gets its own temporary chunk directory and
 * its own fake clock. Advancing the clock pushes piece retention and host lifetimes past their
 * limits without waiting. The helpers follow the client's path: register a device, encrypt the
 * file and put its pieces, then download through RoomService, which looks the pieces up by hash on
 * the named hosts.
 */
using System.Security.Cryptography;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Core.Storage;
using Jaw.Server;
using Jaw.Server.Peers;
using Jaw.Server.Persistence;
using Jaw.Server.Storage;
using Jaw.Server.Storage.Files;
using Jaw.Tests.ClientUI;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jaw.Tests.Server;

// File pieces through the nodes of ClientEndpointTests, stored and fetched by the client's own NodeConnection and
// RoomService; chunk storage between two peer-linked nodes of PeerLinkTests.
public sealed class FilesTests : IAsyncLifetime
{
    /// <summary>
    /// Configuration key prefix; joined with a setting name it gives keys such as
    /// "Jaw:Storage:Files:FetchTimeout".
    /// </summary>
    private const string Files = "Jaw:Storage:Files:";
    private readonly ClientEndpointTests _nodes = new();
    /// <summary>
    /// Chunk stores built by Chunks live under this directory, in subfolders named after each
    /// store.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("jaw-chunks-").FullName;
    /// <summary>
    /// Shared by the retention test's node and by every ChunkStore from Chunks, so a single Advance
    /// ages all of them together.
    /// </summary>
    private readonly RoomHistoryTests.Clock _clock = new();

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // The nodes are disposed before the temporary tree is deleted.
        await _nodes.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task AFileAClientUploadsToItsHomeNodeComesBackWholeToAnotherClient()
    {
        var (ana, _) = await _nodes.CreateAsync("Ana");
        var (bo, _) = await _nodes.CreateAsync("Bo");
        // Ana is made an owner, and she is the one who reads the node's settings at the end.
        var node = await _nodes.StartAsync(new() { ["Jaw:Owners"] = ana.UserId!.ToString() });
        var up = await ConnectAsync(node, ana);
        // The 1,000,000-byte file in the limits test already yields at least two pieces, so this
        // larger file is split into several pieces.
        var data = RandomNumberGenerator.GetBytes(1_300_000);

        var (file, pieces) = await UploadAsync(up, data);
        Assert.Equal(data, await DownloadAsync(await ConnectAsync(node, bo), bo, file));
        // Stored again, a piece is held again and counted once.
        Assert.Equal("Already here.", (await up.PutPieceAsync(data.Length, pieces[0])).Message);
        // Usage is the sum of the stored ciphertext piece lengths, not data.Length, so a second
        // put of pieces[0] that added its bytes again would break this equality.
        Assert.Equal(pieces.Sum(p => p.Length), (await up.GetNodeSettingsAsync())!.FilesUsedBytes);
    }

    [Fact]
    public async Task ANodeFetchesAPieceItLacksFromAPeerThatHoldsIt()
    {
        var (ana, _) = await _nodes.CreateAsync("Ana");
        var (bo, _) = await _nodes.CreateAsync("Bo");
        var a = await _nodes.StartAsync(name: "a");
        // Only b is given a's record, so b knows where to reach a but a never learns of b; the
        // three-second timeout bounds b's wait on that peer.
        var b = await _nodes.StartAsync(new() { [Files + "FetchTimeout"] = "00:00:03" }, "b");
        b.Get<RecordDirectory<NodeId, NodeRecord>>().Merge(
            NodeRecord.Create(a.Get<NodeIdentity>().Key, [a.PeerEndpoint.ToString()], 1, DateTimeOffset.UtcNow));
        var data = RandomNumberGenerator.GetBytes(700_000);
        var (file, _) = await UploadAsync(await ConnectAsync(a, ana), data);

        var down = await ConnectAsync(b, bo);
        Assert.Equal(data, await DownloadAsync(down, bo, file));
        // Pieces that b fetched from a during the download are kept in b's own PieceStore.
        Assert.All(file.PieceHashes, h => Assert.NotNull(b.Get<PieceStore>().Get(h)));
        // A piece none of the hosts has is not found.
        Assert.Null(await down.GetPieceAsync(SHA256.HashData(data), file.Hosts));
    }

    [Fact]
    public async Task PiecesPastTheRetentionTheirFileSizeEarnsAreRemoved()
    {
        var (ana, _) = await _nodes.CreateAsync("Ana");
        // With the threshold at 1000, the piece declared for a 1000-byte file counts as large, and
        // the one for a 100-byte file does not.
        var settings = new Dictionary<string, string?> { [Files + "LargeFileBytes"] = "1000" };
        var node = await _nodes.StartAsync(settings, time: _clock);
        var up = await ConnectAsync(node, ana);
        byte[] small = RandomNumberGenerator.GetBytes(100), large = RandomNumberGenerator.GetBytes(1016);
        Assert.True((await up.PutPieceAsync(100, small)).Ok);
        // A 1016-byte piece is accepted for a 1000-byte file, so a piece may be at least 16 bytes
        // larger than its file.
        Assert.True((await up.PutPieceAsync(1000, large)).Ok);

        // One minute past the default large-file retention: only the large piece is over its
        // limit, so Sweep reports 1.
        _clock.Advance(new FileStorageOptions().LargeFileRetention + TimeSpan.FromMinutes(1));
        Assert.Equal(1, node.Get<PieceStore>().Sweep());
        // An empty host list means the node answers only from its own store.
        Assert.Null(await up.GetPieceAsync(SHA256.HashData(large), []));
        Assert.Equal(small, await up.GetPieceAsync(SHA256.HashData(small), []));

        // What is held, and what isn't, stays so after a restart.
        await node.DisposeAsync();
        // Started again with the same settings but without the fake clock; the result has to come
        // from what the store persisted.
        var again = (await _nodes.StartAsync(settings)).Get<PieceStore>();
        Assert.Equal(small, again.Get(SHA256.HashData(small)));
        Assert.Null(again.Get(SHA256.HashData(large)));
    }

    [Fact]
    public async Task AnUploadOverAShareOrALimitOrUnlikeItsFileIsRefusedUntilTheOwnerLiftsTheLimits()
    {
        var (ana, _) = await _nodes.CreateAsync("Ana");
        var (bo, _) = await _nodes.CreateAsync("Bo");
        // Each user may store 600,000 bytes, and a file may be at most 1,000,000 bytes.
        var node = await _nodes.StartAsync(new()
        {
            ["Jaw:Owners"] = ana.UserId!.ToString(),
            [Files + "BytesPerUser"] = "600000",
            [Files + "MaxFileBytes"] = "1000000",
        });
        var up = await ConnectAsync(node, ana);
        Assert.Equal(1_000_000, (await up.GetFileLimitsAsync())!.MaxFileBytes);
        var pieces = FileAttachment.Encrypt(RandomNumberGenerator.GetBytes(1_000_000)).pieces;
        // The first piece fits under the share, but adding the second would go over it, which is
        // the first refusal below.
        Assert.True((await up.PutPieceAsync(1_000_000, pieces[0])).Ok);

        // Declared file size, piece and expected message fragment: over the user's share, a size
        // above MaxFileBytes, and a 100-byte piece claimed for a 10-byte file.
        foreach (var (size, piece, words) in new[]
                 {
                     (1_000_000L, pieces[1], "at their limit"),
                     (2_000_000L, new byte[100], "takes files up to 1000000"),
                     (10L, new byte[100], "larger than a file of that size"),
                 })
        {
            var refused = await up.PutPieceAsync(size, piece);
            Assert.Equal(ClientStatus.Refused, refused.Status);
            Assert.Contains(words, refused.Message);
        }
        // Bo connects but never registers, so he is refused before any limit is checked.
        var stranger = await _nodes.ConnectAsync(node, bo.Device!);
        Assert.Equal(ClientStatus.NotRegistered, (await stranger.PutPieceAsync(100, new byte[100])).Status);

        // The owner sets every budget to zero, and the piece refused for being over the share is
        // then accepted.
        Assert.True((await up.SetNodeSettingsAsync(new NodeSettingsMessages.Budgets(0, 0, 0, false, 0, 0, 0))).Ok);
        Assert.True((await up.PutPieceAsync(1_000_000, pieces[1])).Ok);
    }

    [Fact]
    public async Task AStorageIsCopiedToAPeerThatProvesItHoldsItAndIsLetGoOnceItsRootStopsAsking()
    {
        // Both are assigned inside the protocol factories while each node starts.
        PeerChunks a = null!, b = null!;
        await using var nodeA = await PeerLinkTests.TestNode.StartAsync(Path.Combine(_root, "a"), null, protocols: _ => [a = Chunks("a")]);
        // nodeB is not disposed by scope, because the test disposes it partway through to make it
        // unreachable.
        var nodeB = await PeerLinkTests.TestNode.StartAsync(Path.Combine(_root, "b"), null, protocols: _ => [b = Chunks("b")]);
        using var key = SigningKeyPair.Generate();
        // Three chunks of 3000, 1024 and 10 bytes, each signed by key with its index; Publish
        // returns null on success.
        var chunks = new[] { 3000, 1024, 10 }.Select(RandomNumberGenerator.GetBytes)
            .Select((data, i) => (Entry: ChunkManifestEntry.Create(key, 1, (uint)i, data), Data: data)).ToList();
        Assert.Null(a.Store.Publish(chunks));

        nodeA.Nodes.Merge(nodeB.Local.Record);
        Assert.True(await nodeA.Connector.EnsureConnectedAsync(nodeB.Id, CancellationToken.None));
        // B has the whole storage once all three entries are known and none of their chunks is
        // missing.
        await Person.Until(() => b.Store.Entries(key.PublicKey).Count == 3 && b.Store.Missing(key.PublicKey).Count == 0);
        Assert.Equal(chunks.Select(c => c.Data), Enumerable.Range(0, 3).Select(i => b.Store.Get(key.PublicKey, (uint)i)));
        // With Replicas = 1, B alone is enough as a host.
        Assert.Equal([nodeB.Id], a.Replication.Hosts(key.PublicKey));

        // A round's challenge is answered with a proof that holds, so the next round still counts B; once B can't be
        // reached it no longer counts.
        a.Replication.Round(nodeA.Peers);
        // Waits up to ten seconds for A to receive B's answer to the challenge.
        await a.Proofs.Task.WaitAsync(TimeSpan.FromSeconds(10));
        a.Replication.Round(nodeA.Peers);
        Assert.Equal([nodeB.Id], a.Replication.Hosts(key.PublicKey));
        await nodeB.DisposeAsync();
        await Person.Until(() => nodeA.Peers.ConnectedPeers.Count == 0);
        a.Replication.Round(nodeA.Peers);
        Assert.Empty(a.Replication.Hosts(key.PublicKey));

        // Unchallenged for longer than a host keeps it, B lets the storage go; its root keeps it.
        _clock.Advance(new StorageOptions().HostTtl + TimeSpan.FromMinutes(1));
        // After the host lifetime passes, B sweeps out the one storage it hosted; A, its root,
        // removes nothing.
        Assert.Equal((1, 0), (b.Store.Sweep(), a.Store.Sweep()));
        Assert.False(b.Store.Keeps(key.PublicKey));
    }

    [Fact]
    public void AChunkOrEntryOrProofNotWhatTheStorageIdSignedIsRefused()
    {
        // A bare store with no node, so every check is local.
        var store = Chunks("a").Store;
        using var key = SigningKeyPair.Generate();
        using var other = SigningKeyPair.Generate();
        var data = RandomNumberGenerator.GetBytes(2500);
        var entry = ChunkManifestEntry.Create(key, 1, 0, data);
        var tampered = (byte[])data.Clone();
        // Flipping one bit at byte 7 keeps the length but breaks the signed hash.
        tampered[7] ^= 1;

        Assert.NotNull(store.Publish([(entry, tampered)]));
        Assert.Null(store.Publish([(entry, data)]));
        // An entry signed by other but relabelled with key's StorageId is rejected, and none is
        // added.
        Assert.Equal(0, store.AddEntries(key.PublicKey, [ChunkManifestEntry.Create(other, 1, 1, data) with { StorageId = key.PublicKey }]));
        store.Host(other.PublicKey);
        store.AddEntries(other.PublicKey, [ChunkManifestEntry.Create(other, 1, 0, data)]);
        // other's storage is hosted and its entry is known, so the tampered data reaches the hash
        // check and is rejected as Mismatch.
        Assert.Equal(ChunkStore.PutResult.Mismatch, store.Put(other.PublicKey, 0, tampered));

        var proof = store.Prove(new StorageMessages.Challenge(key.PublicKey, 0, 2, 9))!;
        Assert.True(store.Verify(proof));
        // A leaf of the same length made from tampered bytes no longer verifies.
        Assert.False(store.Verify(proof with { Leaf = tampered[..proof.Leaf.Length] }));
    }

    /// <summary>A connection of the person's device, registered with the node.</summary>
    private async Task<NodeConnection> ConnectAsync(ClientEndpointTests.Node node, IdentityService who)
    {
        var connection = await _nodes.ConnectAsync(node, who.Device!);
        // The node refuses piece calls from an unregistered device, so registration must succeed
        // first.
        Assert.True((await ClientEndpointTests.RegisterAsync(connection, who, node)).Ok);
        return connection;
    }

    /// <summary>Encrypts the file and stores its pieces on the connection's node, as the client's upload does; the
    /// attachment names that node as its host.</summary>
    private static async Task<(FileAttachment File, IReadOnlyList<byte[]> Pieces)> UploadAsync(NodeConnection connection, byte[] data)
    {
        var (key, pieces) = FileAttachment.Encrypt(data);
        // Each piece is put with the plaintext length as its declared file size, which is what the
        // node's size limits check.
        foreach (var piece in pieces)
            Assert.True((await connection.PutPieceAsync(data.Length, piece)).Ok);
        // Piece hashes are SHA-256 of the ciphertext pieces, in order, and the node that stored
        // them is named as the only host.
        return (new FileAttachment("f.bin", "", data.Length, key, [.. pieces.Select(SHA256.HashData)], [], 0, 0,
            [connection.Node!.Id]), pieces);
    }

    /// <summary>The client's own download of an attachment.</summary>
    private static Task<byte[]?> DownloadAsync(NodeConnection connection, IdentityService who, FileAttachment file)
    {
        var store = new Person.MemoryStore();
        // RoomService needs a Messenger over the same connection and store, so one is built here
        // only to satisfy it.
        return new RoomService(connection, who, store, new Messenger(connection, who, store)).GetFileAsync(file);
    }

    private PeerChunks Chunks(string name)
    {
        // A single replica, so one peer that holds the storage counts as full replication.
        var options = new StorageOptions { Replicas = 1 };
        var store = new ChunkStore(options, new NodeDataPaths(Path.Combine(_root, name)), _clock, NullLogger<ChunkStore>.Instance);
        return new PeerChunks(store, new ChunkReplication(store, options, NullLogger<ChunkReplication>.Instance));
    }

    /// <summary>A node's chunk replication as a peer protocol, telling when it has taken a proof.</summary>
    private sealed class PeerChunks(ChunkStore store, ChunkReplication replication) : IPeerProtocol
    {
        public ChunkStore Store => store;
        public ChunkReplication Replication => replication;
        /// <summary>
        /// Continuations run asynchronously, so the test's await does not resume inline on the
        /// peer's frame-handling path.
        /// </summary>
        public TaskCompletionSource Proofs { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public void OnConnected(PeerSession session, PeerManager peers) => replication.OnConnected(session, peers);
        public void OnDisconnected(PeerSession session) => replication.OnDisconnected(session);

        public bool TryHandle(PeerSession session, Frame frame, PeerManager peers)
        {
            // Replication handles the frame first, so the proof has been taken before the waiter
            // is released; TrySetResult ignores later proofs.
            var taken = replication.TryHandle(session, frame, peers);
            if (frame.Type == FrameType.StorageProof)
                Proofs.TrySetResult();
            return taken;
        }
    }
}
