/*
 * Three gossip tests start loopback TestNodes, each wrapped in a GossipNode that owns its own
 * record directories and the gossip protocols built over them. The first two tests link the nodes
 * in a chain A–B–C, so anything that reaches C must have been passed on by B. StartAsync hands
 * GossipNode.Protocols to TestNode.StartAsync, which calls it after the node's record directory
 * exists and before its peer manager is built, so NodeRecords and Gossips are usable only after
 * startup. Tests publish or inject frames on A and then poll the far nodes with WaitUntil.
 * DisposeAsync stops every started node before deleting the shared temporary root.
 */
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Profiles;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Peers;
using Jaw.Server.Profiles;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using TestNode = Jaw.Tests.Server.PeerLinkTests.TestNode;

namespace Jaw.Tests.Server;

// Nodes on 127.0.0.1 (PeerLinkTests' TestNode) running the record gossips over directories set up as Program.cs sets
// them up: user profiles kept only when the user's device list authorizes them, node profiles expiring.
public sealed class GossipTests : IAsyncLifetime
{
    /// <summary>
    /// One timestamp shared by every record the tests sign, fixed when the class is first used; the
    /// expired node profile is dated eight days before it.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    /// <summary>
    /// Each test instance gets a fresh temporary root that holds the node data directories and the
    /// bootstrap file; DisposeAsync deletes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("jaw-gossip-").FullName;
    /// <summary>
    /// Every node StartAsync has started, in start order; its count also numbers the next node's
    /// data directory.
    /// </summary>
    private readonly List<GossipNode> _nodes = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Nodes are stopped first, and only then is the directory tree they wrote into deleted.
        foreach (var node in _nodes)
            await node.Node.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task RecordsPublishedOnOneNodeReachASecondAndAThird()
    {
        // B is the only link between A and C, so C can learn A's records only if B relays them.
        var (a, b, c) = (await StartAsync(), await StartAsync(), await StartAsync());
        await ConnectAsync(a, b);
        await ConnectAsync(b, c);

        using var user = SigningKeyPair.Generate();
        using var device = SigningKeyPair.Generate();
        using var encryption = EncryptionKeyPair.Generate();
        var userId = new UserId(user.PublicKey);
        // User record listing A's id, sequence 1, signed by the user key.
        var record = UserRecord.Create(user, "Ada", [a.Node.Id], 1, Now);
        // The device list certifies the device key that signs the profile below; without it the
        // profile directory's filter refuses the profile.
        var list = DeviceList.Create(user, [DeviceCertificate.Create(user, device.PublicKey, encryption.PublicKey, Now)], 1, Now);
        // Signed by a device, so it is kept only where the device list has arrived first.
        var profile = UserProfile.CreateV2(device, userId, "Ada", "", 0, null, ProfileDetails.None, 1, Now);
        // Signed with A's node key, so receivers store it under A's id.
        var nodeProfile = NodeProfile.Create(a.Node.Local.Identity.Key, "A", "", null, 1, Now);
        // Refresh yields a new record of A, and the receivers are checked against its sequence.
        var nodeRecord = a.Node.Local.Refresh();

        a.Users.Publish([record], a.Node.Peers);
        // Published before the profile, so each receiver should already hold the list when the
        // profile's authorization is checked.
        a.Devices.Publish([list], a.Node.Peers);
        a.Profiles.Publish([profile], a.Node.Peers);
        a.NodeProfiles.Publish([nodeProfile], a.Node.Peers);
        a.NodeRecords.Publish([nodeRecord], a.Node.Peers);

        foreach (var node in new[] { b, c })
        {
            // Waits for all five kinds on B and then C: A's node record at the refreshed sequence,
            // the user record, the device list, the profile and A's node profile.
            await WaitUntil(() => node.Node.Nodes.TryGet(a.Node.Id, out var r) && r!.Sequence == nodeRecord.Sequence
                && node.UserDirectory.TryGet(userId, out _) && node.DeviceDirectory.TryGet(userId, out _)
                && node.ProfileDirectory.TryGet(userId, out _) && node.NodeProfileDirectory.TryGet(a.Node.Id, out _));
            // The stored profile must encode byte for byte as published, so relaying did not alter
            // it.
            Assert.Equal(profile.Encode(), (node.ProfileDirectory.TryGet(userId, out var p) ? p : null)!.Encode());
        }
    }

    [Fact]
    public async Task AForgedOrExpiredRecordIsRefusedAndNotPassedOn()
    {
        var (a, b, c) = (await StartAsync(), await StartAsync(), await StartAsync());
        await ConnectAsync(a, b);
        await ConnectAsync(b, c);

        using var forger = SigningKeyPair.Generate();
        // The with-expression changes DisplayName after signing, so the signature no longer covers
        // the content.
        var forged = UserRecord.Create(forger, "Eve", [], 1, Now) with { DisplayName = "Mallory" };
        using var oldNode = SigningKeyPair.Generate();
        // Dated eight days back, past the seven-day lifetime that the node profile directory's
        // RecordExpiry allows.
        var expired = NodeProfile.Create(oldNode, "Old", "", null, 1, Now - TimeSpan.FromDays(8));
        // Straight onto A's link: A's own directory would refuse both.
        Assert.True(a.Node.Peers.TrySend(b.Node.Id,
            new Frame(FrameType.UserRecords, body: SignedRecordBatch.Encode([forged.Encode()], UserGossip.MaxPerFrame))));
        Assert.True(a.Node.Peers.TrySend(b.Node.Id,
            new Frame(FrameType.NodeProfilesV2, body: SignedRecordBatch.Encode([expired.Encode()], NodeProfileV2Gossip.MaxPerFrame))));
        using var honest = SigningKeyPair.Generate();
        // Published through A's gossip after both injected frames, as the marker the wait below
        // relies on.
        a.Users.Publish([UserRecord.Create(honest, "Bo", [], 1, Now)], a.Node.Peers);

        // The honest record went after the other two over the same links, so once it is on C they were judged.
        await WaitUntil(() => c.UserDirectory.TryGet(new UserId(honest.PublicKey), out _));
        foreach (var node in new[] { b, c })
        {
            // Neither B nor C stores the refused records, which also shows B did not relay them to
            // C.
            Assert.False(node.UserDirectory.TryGet(new UserId(forger.PublicKey), out _));
            Assert.False(node.NodeProfileDirectory.TryGet(new NodeId(oldNode.PublicKey), out _));
        }
    }

    [Fact]
    public async Task ANodeConnectsToItsSeedsThenToTheNodesTheyTellItOf()
    {
        // D is linked only to A, so C can learn of D only from A.
        var (a, b, d) = (await StartAsync(), await StartAsync(), await StartAsync());
        await ConnectAsync(a, d);
        var bootstrap = Path.Combine(_root, "bootstrap.jaw");
        // The bootstrap file lists only A's record, and B is given as a configured seed, so both
        // seed sources are exercised.
        await File.WriteAllBytesAsync(bootstrap, new BootstrapList(Now, [a.Node.Local.Record]).Encode());
        var c = await StartAsync(new Dictionary<string, string?>
        {
            ["Jaw:BootstrapFile"] = bootstrap,
            ["Jaw:Peers:Seeds:0"] = b.Node.Endpoint.ToString(),
        });

        // Built by hand over C's own parts rather than through a host, with the temporary root as
        // content root.
        var seeds = new SeedConnector(
            new BootstrapNodes(c.Node.Configuration, new HostingEnvironment { ContentRootPath = _root },
                NullLogger<BootstrapNodes>.Instance),
            PeerOptions.From(c.Node.Configuration), c.Node.Nodes, c.Node.Peers, c.Node.Connector, c.Node.Dialer,
            c.Node.Local, TimeProvider.System, NullLogger<SeedConnector>.Instance);
        // Two connections: A from the bootstrap file and B from the configured seed.
        Assert.Equal(2, await seeds.ConnectAsync(CancellationToken.None));
        Assert.True(c.Node.Peers.IsConnected(a.Node.Id) && c.Node.Peers.IsConnected(b.Node.Id));

        // A's summary answer told C of D; a maintenance round dials it, and its summaries ask the peers for theirs, so a
        // record C got past the gossip still reaches them.
        await WaitUntil(() => c.Node.Nodes.TryGet(d.Node.Id, out _));
        using var e = SigningKeyPair.Generate();
        // Merged straight into C's directory and never gossiped, so A and B can only get it by
        // asking C for summaries.
        c.Node.Nodes.Merge(NodeRecord.Create(e, [], 1, Now));
        // Uses C's gossips, including the NodeGossip that Protocols created during startup.
        var maintenance = new PeerMaintenance(c.Node.Peers, c.Node.Connector, c.Node.Nodes, c.Node.Local, c.NodeRecords,
            c.Gossips, PeerOptions.From(c.Node.Configuration), TimeProvider.System, NullLogger<PeerMaintenance>.Instance);
        // One round must be enough to dial D, which C knows only from A's answer.
        await maintenance.RoundAsync(CancellationToken.None);
        Assert.True(c.Node.Peers.IsConnected(d.Node.Id));
        await WaitUntil(() => a.Node.Nodes.TryGet(new NodeId(e.PublicKey), out _) && b.Node.Nodes.TryGet(new NodeId(e.PublicKey), out _));
    }

    /// <summary>
    /// The data directory is numbered by how many nodes started before this one; settings extend
    /// the node's configuration, and node.Protocols supplies its gossips.
    /// </summary>
    private async Task<GossipNode> StartAsync(IDictionary<string, string?>? settings = null)
    {
        var node = new GossipNode();
        node.Node = await TestNode.StartAsync(Path.Combine(_root, $"node{_nodes.Count}"), null, settings, node.Protocols);
        _nodes.Add(node);
        return node;
    }

    private static async Task ConnectAsync(GossipNode from, GossipNode to)
    {
        // The target's record, with its endpoints, must be in the dialer's directory before
        // EnsureConnectedAsync can reach it.
        from.Node.Nodes.Merge(to.Node.Local.Record);
        Assert.True(await from.Node.Connector.EnsureConnectedAsync(to.Node.Id, CancellationToken.None));
        // The assertion covers only the dialing side; waiting until the target also lists the
        // dialer keeps tests from publishing before both ends are ready.
        await WaitUntil(() => to.Node.Peers.IsConnected(from.Node.Id));
    }

    /// <summary>
    /// Polls every 50 ms and fails once 10 seconds (200 polls) have passed with the condition still
    /// false; a condition already true returns at once.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 10_000, "Timed out.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// One node's record directories and the gossips that serve them; NodeRecords is filled in only
    /// when TestNode calls Protocols.
    /// </summary>
    private sealed class GossipNode
    {
        public TestNode Node { get; set; } = null!;
        public RecordDirectory<UserId, UserRecord> UserDirectory { get; } = new();
        public RecordDirectory<UserId, DeviceList> DeviceDirectory { get; } = new();
        public RecordDirectory<UserId, UserProfile> ProfileDirectory { get; }
        /// <summary>
        /// At most 100 node profiles, each living seven days with ten minutes of clock skew
        /// allowed.
        /// </summary>
        public RecordDirectory<NodeId, NodeProfile> NodeProfileDirectory { get; } =
            new(100, new RecordExpiry(TimeProvider.System, TimeSpan.FromDays(7), TimeSpan.FromMinutes(10)));
        public NodeGossip NodeRecords { get; private set; } = null!;
        public UserGossip Users { get; }
        public DeviceListGossip Devices { get; }
        public UserProfileV2Gossip Profiles { get; }
        public NodeProfileV2Gossip NodeProfiles { get; }
        /// <summary>
        /// A new array on each read, in this order; NodeRecords is still null until Protocols has
        /// run.
        /// </summary>
        public IRecordGossip[] Gossips => [NodeRecords, Users, Devices, Profiles, NodeProfiles];

        public GossipNode()
        {
            // Set in the constructor because the filter reads DeviceDirectory: a profile is kept
            // only if IsAuthorizedBy accepts the user's stored device list, and null is passed
            // when no list is stored.
            ProfileDirectory = new(100, null,
                p => p.IsAuthorizedBy(DeviceDirectory.TryGet(p.Id, out var list) ? list! : null!));
            Users = new(UserDirectory, NullLogger<UserGossip>.Instance);
            Devices = new(DeviceDirectory, NullLogger<DeviceListGossip>.Instance);
            Profiles = new(ProfileDirectory, NullLogger<UserProfileV2Gossip>.Instance);
            NodeProfiles = new(NodeProfileDirectory, NullLogger<NodeProfileV2Gossip>.Instance);
        }

        public IEnumerable<IPeerProtocol> Protocols(TestNode node)
        {
            // Needs the node's own record directory, which exists only once TestNode has built it,
            // so it is created here and not in the constructor.
            NodeRecords = new NodeGossip(node.Nodes, NullLogger<NodeGossip>.Instance);
            // The peer manager runs these five gossips alongside TestNode's recording protocol.
            return Gossips.Cast<IPeerProtocol>();
        }
    }
}
