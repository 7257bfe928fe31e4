/*
 * Three peer-link tests start minimal loopback nodes through TestNode and then drive dialing, the
 * handshake and frame delivery directly. TestNode.StartAsync first starts Kestrel on a free port
 * with the /ws/peer route, because the advertised endpoint needs the bound port. Only then does it
 * build the configuration, identity, record directory, peer manager, dialer and connector that the
 * route's lambda reaches through the node. Each peer manager runs RecordingProtocol after any
 * extra protocols, and RecordingProtocol exposes the first session and the first frame it sees as
 * tasks; GossipTests reuses TestNode.
 */
using System.Net.WebSockets;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server;
using Jaw.Server.Peers;
using Jaw.Server.Tor;
using Jaw.Tor;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jaw.Tests.Server;

// Nodes on 127.0.0.1, each a Kestrel with the node's /ws/peer route over its own PeerManager, in a data directory of its
// own; Tor stays off (clearnet mode, loopback endpoints).
public sealed class PeerLinkTests : IAsyncLifetime
{
    /// <summary>
    /// A fresh temporary root per test instance, holding each node's data directory; DisposeAsync
    /// deletes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("jaw-peers-").FullName;
    /// <summary>
    /// Started nodes in start order; the count also numbers the next node's data directory.
    /// </summary>
    private readonly List<TestNode> _nodes = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var node in _nodes)
            await node.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task TwoNodesHandshakeLearnEachOthersRecordAndExchangeFrames()
    {
        var a = await StartAsync();
        var b = await StartAsync();

        // Dials B directly, then runs the session as initiator in the background; established
        // reports whether the handshake succeeded.
        using var socket = await a.Dialer.ConnectAsync(b.Endpoint, CancellationToken.None);
        var established = new TaskCompletionSource<bool>();
        _ = a.Peers.RunSessionAsync(socket, HandshakeRole.Initiator, b.Id, established);

        Assert.True(await established.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // B's recording protocol sees a session whose peer is A.
        Assert.Equal(a.Id, (await b.Protocol.Connected.Task.WaitAsync(TimeSpan.FromSeconds(10))).PeerId);
        Assert.True(a.Nodes.TryGet(b.Id, out var bRecord));
        Assert.True(b.Nodes.TryGet(a.Id, out var aRecord));
        // Each side stores exactly the record that the other presented in the handshake.
        Assert.Equal(b.Local.Record.Encode(), bRecord!.Encode());
        Assert.Equal(a.Local.Record.Encode(), aRecord!.Encode());

        // Request id 7 and a three-byte body, checked as they arrive on B.
        Assert.True(a.Peers.TrySend(b.Id, new Frame(FrameType.KeepAlive, 7, [1, 2, 3])));
        var (from, frame) = await b.Protocol.Received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((a.Id, FrameType.KeepAlive, 7u), (from, frame.Type, frame.RequestId));
        Assert.Equal([1, 2, 3], frame.Body);
        // A new identity that never connected, so TrySend finds no session and returns false.
        Assert.False(a.Peers.TrySend(NodeIdentity.LoadOrCreate(Path.Combine(_root, "stranger"), NullLogger.Instance).Id, frame));
    }

    [Fact]
    public async Task RefusesAPeerThatIsNotTheNodeDialedOrWhoseRecordIsForged()
    {
        var a = await StartAsync();
        var b = await StartAsync();

        // A record of another node that names B's address: B answers with its own key, which is not the one dialed.
        var other = NodeIdentity.LoadOrCreate(Path.Combine(_root, "other"), NullLogger.Instance);
        a.Nodes.Merge(NodeRecord.Create(other.Key, [b.Endpoint.ToString()], 1, DateTimeOffset.UtcNow));
        Assert.False(await a.Connector.EnsureConnectedAsync(other.Id, CancellationToken.None));

        // A's record with a field changed after signing: B closes before saying anything.
        using var socket = await a.Dialer.ConnectAsync(b.Endpoint, CancellationToken.None);
        using var frames = new FrameSocket(socket);
        // Bumping Sequence with a with-expression changes a signed field without re-signing it.
        var forged = a.Local.Record with { Sequence = a.Local.Record.Sequence + 1 };
        await frames.SendAsync(new Frame(FrameType.Hello, body: new PeerHandshake(a.Local.Identity.Key, forged,
            HandshakeRole.Initiator).CreateHello()), CancellationToken.None);
        // Null means B closed without sending a frame; the close status is checked next.
        Assert.Null(await frames.ReceiveAsync(CancellationToken.None));
        Assert.Equal(WebSocketCloseStatus.PolicyViolation, socket.CloseStatus);

        // Neither failed attempt left a session on either side, and B did not store the forged
        // record.
        Assert.Empty(a.Peers.ConnectedPeers);
        Assert.Empty(b.Peers.ConnectedPeers);
        Assert.False(b.Nodes.TryGet(a.Id, out _));
    }

    [Fact]
    public async Task TwoCallersShareOneDialToAKnownNode()
    {
        // Holds every dial until it is released, so both callers ask while the first dial is still
        // pending.
        var gate = new TaskCompletionSource();
        var a = await StartAsync(inner => new GatedDialer(inner, gate.Task));
        var b = await StartAsync();
        a.Nodes.Merge(b.Local.Record);

        var first = a.Connector.EnsureConnectedAsync(b.Id, CancellationToken.None);
        var second = a.Connector.EnsureConnectedAsync(b.Id, CancellationToken.None);
        // Released only after both calls have started.
        gate.SetResult();

        Assert.Equal(new[] { true, true }, await Task.WhenAll(first, second).WaitAsync(TimeSpan.FromSeconds(10)));
        // Both callers succeeded from a single dial.
        Assert.Equal(1, ((GatedDialer)a.Dialer).Dials);
        Assert.Single(a.Peers.ConnectedPeers);
        // With the session already up, a third call returns true without dialing.
        Assert.True(await a.Connector.EnsureConnectedAsync(b.Id, CancellationToken.None));
        Assert.Equal(1, ((GatedDialer)a.Dialer).Dials);
    }

    private async Task<TestNode> StartAsync(Func<IPeerDialer, IPeerDialer>? wrap = null)
    {
        var node = await TestNode.StartAsync(Path.Combine(_root, $"node{_nodes.Count}"), wrap);
        _nodes.Add(node);
        return node;
    }

    internal sealed class TestNode : IAsyncDisposable
    {
        private WebApplication _app = null!;
        public Uri Endpoint { get; private set; } = null!;
        public LocalNode Local { get; private set; } = null!;
        public NodeId Id => Local.Identity.Id;
        public RecordDirectory<NodeId, NodeRecord> Nodes { get; private set; } = null!;
        public PeerManager Peers { get; private set; } = null!;
        public PeerConnector Connector { get; private set; } = null!;
        public IPeerDialer Dialer { get; private set; } = null!;
        public IConfiguration Configuration { get; private set; } = null!;
        public RecordingProtocol Protocol { get; } = new();

        /// <summary>A node; <paramref name="settings"/> add to its configuration, <paramref name="protocols"/> give the
        /// protocols its peer manager runs besides <see cref="Protocol"/>.</summary>
        public static async Task<TestNode> StartAsync(string dataDirectory, Func<IPeerDialer, IPeerDialer>? wrap,
            IDictionary<string, string?>? settings = null, Func<TestNode, IEnumerable<IPeerProtocol>>? protocols = null)
        {
            var node = new TestNode();
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            // No log providers, so test output stays free of host logging.
            builder.Logging.ClearProviders();
            node._app = builder.Build();
            node._app.UseWebSockets();
            // The route as Program.cs maps it.
            node._app.Map("/ws/peer", async (HttpContext context) =>
            {
                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                // Runs as responder without naming an expected peer; the request's abort token
                // ends the session when the connection drops.
                await node.Peers.RunSessionAsync(socket, HandshakeRole.Responder, cancellationToken: context.RequestAborted);
            });
            await node._app.StartAsync();
            // The bound port is read back from Urls to build the advertised peer endpoint.
            node.Endpoint = new Uri($"ws://127.0.0.1:{new Uri(node._app.Urls.First()).Port}/ws/peer");

            // The test settings are added after the defaults, so their keys override the data
            // directory or endpoint when given.
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Jaw:DataDirectory"] = dataDirectory,
                ["Jaw:PublicEndpoints:0"] = node.Endpoint.ToString(),
            }).AddInMemoryCollection(settings ?? new Dictionary<string, string?>()).Build();
            node.Configuration = configuration;
            var identity = NodeIdentity.LoadOrCreate(dataDirectory, NullLogger.Instance);
            node.Local = new LocalNode(identity, configuration, TimeProvider.System);
            var peerOptions = PeerOptions.From(configuration);
            // Size limit, lifetime, clock skew and endpoint filter all come from this
            // configuration's peer options and endpoint scope.
            node.Nodes = new RecordDirectory<NodeId, NodeRecord>(peerOptions.MaxNodeRecords,
                new RecordExpiry(TimeProvider.System, peerOptions.NodeRecordTtl, peerOptions.MaxClockSkew),
                EndpointScope.RecordFilter(configuration));
            // protocols is invoked here, once Nodes is set, and its protocols run ahead of
            // Protocol.
            node.Peers = new PeerManager(node.Local, node.Nodes, [.. protocols?.Invoke(node) ?? [], node.Protocol],
                NullLogger<PeerManager>.Instance);
            var onion = OnionOptions.From(configuration);
            var routing = new OnionRouting(onion, new TorClient(Path.Combine(dataDirectory, "tor"), dataDirectory));
            // Dials other nodes only when EndpointScope yields a record filter, and tolerates
            // cleartext when LocalNode allows insecure endpoints.
            IPeerDialer dialer = new WebSocketPeerDialer(routing, dialOthers: EndpointScope.RecordFilter(configuration) is not null,
                tolerateCleartext: node.Local.AllowInsecureEndpoints);
            // wrap receives the real dialer and may replace it, as GatedDialer does.
            node.Dialer = wrap is null ? dialer : wrap(dialer);
            node.Connector = new PeerConnector(node.Peers, node.Dialer, node.Nodes, node.Local, NullLogger<PeerConnector>.Instance);
            return node;
        }

        public async ValueTask DisposeAsync()
        {
            // Peer sessions are disposed before the host is stopped and disposed.
            Peers?.Dispose();
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }

    internal sealed class RecordingProtocol : IPeerProtocol
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting test code off the caller's thread when the
        /// result is set.
        /// </summary>
        public TaskCompletionSource<PeerSession> Connected { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<(NodeId, Frame)> Received { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Only the first session is recorded; TrySetResult ignores later ones.
        /// </summary>
        public void OnConnected(PeerSession session, PeerManager peers) => Connected.TrySetResult(session);
        public void OnDisconnected(PeerSession session) { }
        /// <summary>
        /// Only the first frame is recorded and reported handled; later frames return false.
        /// </summary>
        public bool TryHandle(PeerSession session, Frame frame, PeerManager peers) => Received.TrySetResult((session.PeerId, frame));
    }

    private sealed class GatedDialer(IPeerDialer inner, Task gate) : IPeerDialer
    {
        /// <summary>
        /// Updated through Interlocked because concurrent callers may dial at once.
        /// </summary>
        private int _dials;
        public int Dials => _dials;

        public async Task<WebSocket> ConnectAsync(Uri endpoint, CancellationToken cancellationToken)
        {
            // Counted before waiting on the gate, so dials still held there are already counted.
            Interlocked.Increment(ref _dials);
            await gate.WaitAsync(cancellationToken);
            return await inner.ConnectAsync(endpoint, cancellationToken);
        }
    }
}
