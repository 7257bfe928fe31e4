/*
 * Tests how releases move through a node: ReleaseStore, which checks and holds signed bundles on
 * disk; ReleaseSync, which trades ReleaseHave, ReleaseWant and ReleaseBundle frames with peers;
 * the node's answers to client update queries; and the client's UpdateService. Bundle builds
 * one-file releases certified by a freshly generated root. Store opens a store over the per-test
 * temp folder. Tap records the frames a peer receives. MemoryStore can be set to fail a number of
 * loads. NoInstall stands in for the platform installer with product "windows-x64".
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Jaw.Client.UI.Updates;
using Jaw.Core.Crypto;
using Jaw.Core.Protocol;
using Jaw.Core.Updates;
using Jaw.Server.Peers;
using Jaw.Server.Persistence;
using Jaw.Server.Updates;
using Jaw.Tests.ClientUI;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using PeerNode = Jaw.Tests.Server.PeerLinkTests.TestNode;

namespace Jaw.Tests.Server;

// A node takes releases only under the release key pinned in ReleaseRoot, whose private half no test has, and the
// server code offers no way to trust another root: every bundle signed here is refused, so the nodes here hold none.
public sealed class ReleaseTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and calls Dispose after it, so each test gets its
    /// own folder, which is then deleted with everything in it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("jaw-releases-").FullName;
    private static readonly byte[] Content = [1, 2, 3, 4];

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void WhatTheNodeListsIsOnlyWhatVerifiesUnderThePinnedKey()
    {
        // A release folder a run before left, whose certificate comes from another root.
        using var root = SigningKeyPair.Generate();
        // Lays out a release as the store reads it: releases/<product>/<release
        // number>/release.bundle, with the payload under files/.
        var folder = Path.Combine(_root, "releases", "server", "9000000");
        Directory.CreateDirectory(Path.Combine(folder, "files"));
        File.WriteAllBytes(Path.Combine(folder, "release.bundle"), Bundle(root).Encode());
        File.WriteAllBytes(Path.Combine(folder, "files", "jaw-server.zip"), Content);

        var store = Store();
        // The leftover folder must be ignored everywhere: not listed, not held, and not returned
        // by Get.
        Assert.Empty(store.LatestPerProduct());
        Assert.Empty(store.Held());
        Assert.Null(store.Get("server", 9_000_000));
    }

    [Theory]
    [InlineData(false, "Not signed by the Jaw release key.")]
    [InlineData(true, "The release key's certificate doesn't verify.")] // names the pinned root, signed by another key
    public async Task AnUploadNotSignedByTheReleaseKeyIsRefused(bool claimsPinnedRoot, string reason)
    {
        using var root = SigningKeyPair.Generate();
        var bundle = Bundle(root);
        if (claimsPinnedRoot)
            bundle = bundle with { Certificate = bundle.Certificate with { Root = ReleaseRoot.Keys[0] } };
        var store = Store();

        // Begin returns both a verdict and a reason; the reason text differs for each theory row.
        Assert.Equal((ReleaseAccept.Refused, reason), store.Begin(bundle));
        Assert.Null(store.Receiving("server", 9_000_000));
        Assert.Null(store.Next("server", 9_000_000));
        // After a refusal, nothing is being received, so there is no next file to ask for and no
        // file write is taken.
        Assert.False(await store.WriteFileAsync("server", 9_000_000, 0, new MemoryStream(Content), CancellationToken.None));
        // A refused upload must not even create the releases folder.
        Assert.False(Directory.Exists(Path.Combine(_root, "releases")));
    }

    [Fact]
    public async Task ANodeOffersItsReleasesToAPeerAndAsksForNewerOnesButRefusesAForgedBundle()
    {
        var store = Store();
        // Node A runs ReleaseSync over the store; node B runs only Tap, so every frame A sends to
        // B is recorded.
        await using var a = await PeerNode.StartAsync(Path.Combine(_root, "a"), null,
            protocols: _ => [new ReleaseSync(store, NullLogger<ReleaseSync>.Instance)]);
        var tap = new Tap();
        await using var b = await PeerNode.StartAsync(Path.Combine(_root, "b"), null, protocols: _ => [tap]);
        // B learns A's record before connecting, which it needs to reach A by id.
        b.Nodes.Merge(a.Local.Record);
        Assert.True(await b.Connector.EnsureConnectedAsync(a.Id, CancellationToken.None));

        // A's offer as the session opens.
        await Person.Until(() => tap.Frames.Any(f => f.Type == FrameType.ReleaseHave));
        var have = tap.Frames.First(f => f.Type == FrameType.ReleaseHave);
        // A's opening offer must match what its store lists as latest per product.
        Assert.Equal(store.LatestPerProduct(), ReleaseMessages.DecodeHave(have.Body).Latest);

        // B offers a release A lacks: A asks for it, is sent one signed under another root, and asks for no file of it.
        using var root = SigningKeyPair.Generate();
        // B's offer of a server release the store doesn't have; it is sent before and after the
        // bundle.
        var offer = new Frame(FrameType.ReleaseHave,
            body: ReleaseMessages.Encode(new ReleaseMessages.Have(new Dictionary<string, ulong> { ["server"] = 9_000_000 })));
        Assert.True(b.Peers.TrySend(a.Id, offer));
        // The bundle is signed under a generated root, so A must refuse it and keep wanting the
        // release: each offer is answered with a want, two in all.
        Assert.True(b.Peers.TrySend(a.Id, new Frame(FrameType.ReleaseBundle, body: Bundle(root).Encode())));
        Assert.True(b.Peers.TrySend(a.Id, offer));
        await Person.Until(() => tap.Frames.Count(f => f.Type == FrameType.ReleaseWant) == 2);
        var sent = tap.Frames.Where(f => f.Type != FrameType.ReleaseHave).ToList();
        // Every frame A sent besides its offer is a ReleaseWant, so A asked for no file of the
        // refused bundle.
        Assert.All(sent, f => Assert.Equal(FrameType.ReleaseWant, f.Type));
        Assert.Equal(new ReleaseMessages.Ref("server", 9_000_000), ReleaseMessages.DecodeRef(sent.First().Body));
        Assert.Null(store.Receiving("server", 9_000_000));
    }

    [Fact]
    public async Task TheClientsUpdateCheckIsAnsweredByTheNode()
    {
        var store = Store();
        // The updater runs on options from an empty configuration and on the same data folder as
        // the store.
        var updater = new NodeUpdater(store, UpdateOptions.From(new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build()),
            new NodeDataPaths(_root), new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance), TimeProvider.System,
            NullLogger<NodeUpdater>.Instance);
        var handler = new ReleaseClientHandler(store, updater);
        // The answer lambda reads owner on each frame, so setting it to false later changes what
        // the same connection gets.
        var owner = true;
        await using var node = new TestNode { Features = [NodeFeatures.Updates, NodeFeatures.ReleaseList] };
        // Frames the release handler owns go to it with the current owner flag; every other frame
        // gets the test node's default answer.
        node.Answer = f => ReleaseClientHandler.Owns(f.Type) ? handler.Handle(owner, f) : node.Serve(f);
        await using var ana = await Person.StartAsync(node, "Ana");
        using var updates = new UpdateService(ana.Connection, new MemoryStore(), new NoInstall());

        // Asked what is newer than this build, the node has nothing it could vouch for.
        await updates.CheckAsync(force: true);
        Frame[] requests;
        // The request list is copied under its lock because the node adds to it while serving.
        lock (node.Requests) requests = [.. node.Requests];
        // The update query names NoInstall's product and the build the service reports as running.
        Assert.Contains(requests, r => r.Type == FrameType.GetUpdate
            && ReleaseMessages.DecodeRef(r.Body) == new ReleaseMessages.Ref("windows-x64", updates.Running));
        Assert.Null(updates.Available);
        Assert.Empty(await ana.Connection.ListReleasesAsync());

        // The node's own update state is its owners' to see; this node installs nothing itself.
        var state = await ana.Connection.GetNodeUpdateAsync();
        // For an owner the node reports manual mode, its own running build and nothing available,
        // and it refuses to install.
        Assert.Equal(("manual", NodeUpdater.Running, (ReleaseBundle?)null), (state!.Mode, state.Running, state.Available));
        Assert.False((await ana.Connection.InstallNodeUpdateAsync()).Ok);
        owner = false;
        // The same query from a non-owner gets no answer.
        Assert.Null(await ana.Connection.GetNodeUpdateAsync());
    }

    [Fact]
    public async Task AReleaseBelowTheHighestVerifiedIsRefusedAfterTheFirstLoadFailed()
    {
        using var root = SigningKeyPair.Generate();
        // The offer is for "windows-x64", NoInstall's product, and its root is passed to
        // UpdateService below, so it verifies and is judged only by its release number.
        var offer = Bundle(root, "windows-x64");
        await using var node = new TestNode { Features = [.. new TestNode().Features, NodeFeatures.Updates] };
        node.Answer = f => f.Type == FrameType.GetUpdate ? new Frame(FrameType.UpdateOffer, body: offer.Encode()) : node.Serve(f);
        await using var ana = await Person.StartAsync(node, "Ana");
        // The store throws on its first load and reads normally afterwards.
        var store = new MemoryStore { FailLoads = 1 };
        await store.SaveAsync("updates:highest-verified", [0, 0, 0, 0, 0, 0x89, 0x54, 0x41]); // 9,000,001
        // Running = 1 puts the offer far above the running build, so only the stored
        // highest-verified mark can refuse it.
        using var updates = new UpdateService(ana.Connection, store, new NoInstall(), roots: [root.PublicKey]) { Running = 1 };

        // The failed load surfaces from the check as an IOException.
        await Assert.ThrowsAsync<IOException>(() => updates.CheckAsync(force: true));
        // The second check reads the stored mark and must still refuse the offer, leaving nothing
        // available.
        await updates.CheckAsync(force: true);
        Assert.Null(updates.Available);
    }

    /// <summary>A one-file release of <paramref name="product"/>, certified by <paramref name="root"/>.</summary>
    private static ReleaseBundle Bundle(SigningKeyPair root, string product = "server")
    {
        // Each bundle gets its own release key, which the root certifies and which signs the
        // manifest.
        using var key = SigningKeyPair.Generate();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The certificate is valid from a minute ago to an hour ahead, so it is in date at check
        // time.
        var certificate = ReleaseKeyCertificate.Sign(new ReleaseKeyCertificate
        {
            ReleaseKey = key.PublicKey, Sequence = 1, IssuedAt = now - 60, ExpiresAt = now + 3600, Root = root.PublicKey,
        }, root);
        // The manifest lists one file with the size and SHA-256 hash of Content, so written bytes
        // can be checked against it.
        var manifest = ReleaseManifest.Sign(new ReleaseManifest
        {
            Product = product, Version = "9.0.0", Release = 9_000_000, ReleasedAt = now, ProtocolMin = 1, ProtocolMax = 1,
            Files = [new ReleaseFile("jaw-server.zip", Content.Length, SHA256.HashData(Content))], SigningKey = key.PublicKey,
        }, key);
        return new ReleaseBundle(certificate, manifest, null);
    }

    private ReleaseStore Store() =>
        new(new NodeDataPaths(_root), TimeProvider.System, NullLogger<ReleaseStore>.Instance);

    /// <summary>Keeps every frame the recording protocol before it lets by, and leaves it to the others.</summary>
    private sealed class Tap : IPeerProtocol
    {
        /// <summary>
        /// A concurrent queue, because frames arrive on peer session threads while the test reads
        /// them.
        /// </summary>
        public ConcurrentQueue<Frame> Frames { get; } = new();
        public void OnConnected(PeerSession session, PeerManager peers) { }
        public void OnDisconnected(PeerSession session) { }
        /// <summary>
        /// Returning false leaves the frame unhandled, so any protocol after this one still sees
        /// it.
        /// </summary>
        public bool TryHandle(PeerSession session, Frame frame, PeerManager peers) { Frames.Enqueue(frame); return false; }
    }

    private sealed class MemoryStore : Jaw.Client.UI.Messaging.ILocalStore
    {
        private readonly ConcurrentDictionary<string, byte[]> _items = new();
        public int FailLoads { get; set; }
        /// <summary>
        /// Post-decrement: with FailLoads at 1, the first call sees 1 and throws, leaving 0. Later
        /// calls see 0 or less and read the dictionary, returning null for a missing key.
        /// </summary>
        public ValueTask<byte[]?> LoadAsync(string key) => FailLoads-- > 0
            ? throw new IOException("The store couldn't be read.")
            : ValueTask.FromResult(_items.TryGetValue(key, out var v) ? v : null);
        public ValueTask SaveAsync(string key, byte[] data) { _items[key] = data; return ValueTask.CompletedTask; }
        public ValueTask DeleteAsync(string key) { _items.TryRemove(key, out _); return ValueTask.CompletedTask; }
    }

    private sealed class NoInstall : IAppUpdater
    {
        public string Product => "windows-x64";
        /// <summary>
        /// Downloads go to Stream.Null; no test here reaches an install.
        /// </summary>
        public Stream CreateDownload(ReleaseBundle bundle, ReleaseFile file) => Stream.Null;
        public Task<string> InstallAsync(ReleaseBundle bundle) => Task.FromResult<string>(null!);
    }
}
