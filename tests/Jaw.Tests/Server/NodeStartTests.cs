/*
 * Four end-to-end tests start StartedNode instances, which host the node's Program through
 * WebApplicationFactory on Kestrel, and talk to them over HTTP, raw WebSockets and the client's
 * NodeConnection. Helpers create in-memory identities with cheap vault settings, connect and
 * register them, and package the counter template for the app tests. Every started node and
 * connection goes into _open, and every identity goes into _identities. DisposeAsync disposes the
 * _open entries newest first, then the identities, then the temporary root.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using Jaw.AppKit;
using Jaw.Client.UI.Files;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Files;
using Jaw.Core.Forwarding;
using Jaw.Core.Identity;
using Jaw.Core.NodeApps;
using Jaw.Core.Protocol;
using Jaw.Core.Rooms;
using Jaw.Server.NodeApps;
using Jaw.Server.Objects;
using Jaw.Server.Peers;
using Jaw.Tests.ClientUI;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Jaw.Tests.Server;

// The node as its own Program builds it (WebApplicationFactory over Program, Kestrel on a free 127.0.0.1 port, a data
// directory of its own, Tor off), reached as people reach it: over HTTP, and with the client's own NodeConnection.
public sealed class NodeStartTests : IAsyncLifetime
{
    /// <summary>
    /// The host name the first test's node advertises as its client endpoint and names as its
    /// forward target.
    /// </summary>
    private const string Onion = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa.onion";
    /// <summary>
    /// Low memory, one iteration and one lane keep each identity creation cheap.
    /// </summary>
    private static readonly VaultParameters Fast = new(MemoryKiB: 8, Iterations: 1, Parallelism: 1);
    private readonly string _root = Directory.CreateTempSubdirectory("jaw-start-").FullName;
    /// <summary>
    /// Nodes and connections in creation order; DisposeAsync walks it backwards.
    /// </summary>
    private readonly List<IAsyncDisposable> _open = [];
    private readonly List<IDisposable> _identities = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Newest first, so each connection closes before the node it was opened to.
        foreach (var open in Enumerable.Reverse(_open))
            await open.DisposeAsync();
        foreach (var identity in _identities)
            identity.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task TheNodeStartsAnswersEveryRouteAndAcceptsClientPeerVoiceAndForwardSockets()
    {
        // Turns on the voice test page and advertises an onion client endpoint, which the
        // forward-socket check at the end dials.
        var node = Start("a", new() { ["Jaw:Voice:TestPage"] = "true", ["Jaw:PublicEndpoints:0"] = $"ws://{Onion}/ws/client" });
        var info = await node.Http.GetFromJsonAsync<Jaw.Client.UI.Network.NodeInfo>("/api/node");
        Assert.Equal(node.Id.ToString(), info!.NodeId);
        // A freshly started node knows only its own record.
        Assert.Equal(1, info.KnownNodes);

        // Each result is compared as a (path, status) pair so that a failure names the path; a
        // plain GET with no upgrade on each WebSocket route must be answered 400.
        foreach (var (path, status) in new[]
                 {
                     ("/", HttpStatusCode.OK), ("/api/node/picture", HttpStatusCode.NotFound),
                     ("/api/nodes/export", HttpStatusCode.OK), ("/api/nodes/profiles", HttpStatusCode.OK),
                     ($"/api/nodes/{node.Id}", HttpStatusCode.OK), ("/api/nodes/nonsense", HttpStatusCode.BadRequest),
                     ("/api/handles/ana", HttpStatusCode.OK), ("/api/rooms", HttpStatusCode.OK),
                     ("/api/rooms/search?q=x", HttpStatusCode.OK), ("/api/bots", HttpStatusCode.OK),
                     ("/api/releases", HttpStatusCode.OK), ("/api/link/abc/offer", HttpStatusCode.NotFound),
                     ("/api/link/abc/reply", HttpStatusCode.NotFound), ("/voice-test", HttpStatusCode.OK),
                     ("/voice-test/jaw-sframe.js", HttpStatusCode.OK), ("/api/voice/test/stats", HttpStatusCode.OK),
                     ("/ws/client", HttpStatusCode.BadRequest), ("/ws/peer", HttpStatusCode.BadRequest),
                     ("/ws/voice", HttpStatusCode.BadRequest), ("/ws/forward", HttpStatusCode.BadRequest),
                 })
            Assert.Equal((path, status), (path, (await node.Http.GetAsync(path)).StatusCode));
        // Two arbitrary bytes are not an acceptable release upload, so the POST is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await node.Http.PostAsync("/api/releases", new ByteArrayContent([1, 2]))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await node.Http.PostAsync("/api/voice/test/report", new StringContent("{\"note\":\"hi\"}"))).StatusCode);

        // A client session: a device proves itself and registers.
        var ana = await CreateAsync("Ana");
        // Connecting proves the device to the node; registration over that connection must then
        // succeed.
        Assert.True((await RegisterAsync(await ConnectAsync(node, ana), ana, node)).Ok);
        // A peer session: another node's peer manager dials this one.
        var other = Start("b");
        using var peerSocket = new ClientWebSocket();
        await peerSocket.ConnectAsync(new Uri(node.Endpoint, "/ws/peer"), CancellationToken.None);
        var established = new TaskCompletionSource<bool>();
        // B's peer manager runs the session as initiator over this socket in the background,
        // expecting A's id; established reports whether the handshake succeeded.
        _ = other.Get<PeerManager>().RunSessionAsync(peerSocket, HandshakeRole.Initiator, node.Id, established);
        // A bounded wait, so a stuck handshake fails the test instead of hanging it.
        Assert.True(await established.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // A voice socket, for the participant an over-WebSocket offer seated.
        var answer = await node.Http.PostAsync("/api/voice/test/call", new StringContent(Offer()));
        // [12..] drops the 12-character "a=ice-ufrag:" prefix and leaves the ufrag value.
        var ufrag = (await answer.Content.ReadAsStringAsync()).Split("\r\n").First(l => l.StartsWith("a=ice-ufrag:"))[12..];
        using var voice = new ClientWebSocket();
        // The ufrag is passed as p to choose the participant this voice socket belongs to.
        await voice.ConnectAsync(new Uri(node.Endpoint, $"/ws/voice?p={ufrag}"), CancellationToken.None);
        Assert.Equal(WebSocketState.Open, voice.State);
        // A forward socket to the onion host its record lists (Tor's stand-in leads back to this node's client door).
        Assert.True((await ConnectAsync(node, ana, via: new Uri(node.Endpoint, $"/ws/forward?to={Onion}"))).Node is not null);
    }

    [Fact]
    public async Task AnInstalledAppAnswersAClientsOpenAndPressAndAnAnonymousDeliveryThroughTheGateway()
    {
        var ana = await CreateAsync("Ana");
        // Ana's user id is configured as an owner, so her registered connection may install apps.
        var node = Start("a", new() { ["Jaw:Owners"] = ana.UserId!.ToString() });
        var owner = await ConnectAsync(node, ana);
        await RegisterAsync(owner, ana, node);
        // On success, Message holds the installed app's public key as text, which is parsed next.
        var installed = await owner.InstallNodeAppAsync(await PackageAsync(ana, owner));
        Assert.True(installed.Ok, installed.Message);
        var app = PublicKey.Parse(installed.Message);

        // One session key signs both requests of this session.
        using var session = SigningKeyPair.Generate();
        var (opened, _) = await owner.NodeAppRequestAsync(AppRequest.Create(session, app, AppRequestKind.Open, null, DateTimeOffset.UtcNow));
        // Presses the screen's "add" button with no inputs.
        var press = ScreenAction.Build(opened!, "add", new Dictionary<string, InputValue>());
        var (pressed, _) = await owner.NodeAppRequestAsync(AppRequest.Create(session, app, AppRequestKind.Act, press, DateTimeOffset.UtcNow));
        // The heading reads "You: 0" on open and "You: 1" after one press, so the session's count
        // carried over between requests.
        Assert.Equal(["You: 0", "You: 1"], new[] { opened!, pressed! }.Select(Heading));

        // Listed, the app is advertised with this node as its forwarder, and a sealed delivery is answered, signed by it.
        Assert.True((await owner.SetNodeAppListedAsync(app, true)).Ok);
        // Retries the search until exactly one advert turns up; SingleOrDefault throws if two
        // match.
        var advert = await EventuallyAsync(async () => (await owner.SearchNodeAppAdvertsAsync(app.ToString())).SingleOrDefault());
        Assert.Equal(node.Id, advert.Forwarder);
        using var reply = EncryptionKeyPair.Generate();
        var request = AppRequest.Create(session, app, AppRequestKind.Open, null, DateTimeOffset.UtcNow);
        // Seals a fresh Open request to the advertised encryption key and hands it to the gateway
        // with a reply key; the answer comes back sealed to that key.
        var sealedAnswer = await node.Get<NodeAppGateway>().AnswerAsync(
            AppDelivery.Seal(app, advert.EncryptionKey, request), reply.PublicKey, CancellationToken.None);
        Assert.True(ForwardReply.TryOpen(reply, sealedAnswer, out var content));
        var (kind, parts) = ForwardReply.ReadContent(content)!.Value;
        Assert.Equal(ForwardKind.App, kind);
        // parts[0] is the encoded screen and parts[1] the signature checked against the app key,
        // the request id and that screen.
        Assert.True(AppScreenSignature.Verify(app, request.RequestId, parts[0], parts[1]));
        // "You: 1" shows the anonymous delivery reached the same session's count as the earlier
        // press.
        Assert.Equal("You: 1", Heading(Screen.Decode(parts[0])));
    }

    [Fact]
    public async Task AppRequestsAreRefusedFromNonOwnersUnregisteredSessionsForOtherAppsReplayedStaleOrNotOpenable()
    {
        var ana = await CreateAsync("Ana");
        var bo = await CreateAsync("Bo");
        var node = Start("a", new() { ["Jaw:Owners"] = ana.UserId!.ToString() });
        var owner = await ConnectAsync(node, ana);
        await RegisterAsync(owner, ana, node);
        var package = await PackageAsync(ana, owner);
        var app = PublicKey.Parse((await owner.InstallNodeAppAsync(package)).Message);
        var stranger = await ConnectAsync(node, bo);
        using var session = SigningKeyPair.Generate();
        // One Open request, reused below: first refused as unregistered, then accepted once, then
        // refused as a replay.
        var open = AppRequest.Create(session, app, AppRequestKind.Open, null, DateTimeOffset.UtcNow);

        // Bo, not registered: nothing; registered but no owner: no installing.
        Assert.Equal("Register with this node first.", (await stranger.NodeAppRequestAsync(open)).Problem);
        await RegisterAsync(stranger, bo, node);
        // Registration alone does not allow installing, because Bo is not listed in Jaw:Owners.
        Assert.Equal("Only this node's owners can manage its apps.", (await stranger.InstallNodeAppAsync(package)).Message);

        var (screen, _) = await owner.NodeAppRequestAsync(open);
        // Sending the identical request a second time is refused.
        Assert.Equal("That request was already handled.", (await owner.NodeAppRequestAsync(open)).Problem);
        // Built from the real screen but pointing at a button id that the screen lacks, so the
        // node reports that the screen changed.
        var stale = ScreenAction.Build(screen!, "add", new Dictionary<string, InputValue>()) with { ButtonId = "gone" };
        Assert.Equal(NodeAppMessages.ScreenChanged, (await owner.NodeAppRequestAsync(
            AppRequest.Create(session, app, AppRequestKind.Act, stale, DateTimeOffset.UtcNow))).Problem);
        using var elsewhere = SigningKeyPair.Generate();
        // A key that names no installed app.
        Assert.Equal("This node doesn't have that app (any more).", (await owner.NodeAppRequestAsync(
            AppRequest.Create(session, elsewhere.PublicKey, AppRequestKind.Open, null, DateTimeOffset.UtcNow))).Problem);

        // A delivery sealed to a key that isn't the app's opens to nothing, and says so.
        using var reply = EncryptionKeyPair.Generate();
        using var wrong = EncryptionKeyPair.Generate();
        // Sealed to an unrelated key, so the gateway can't open it, yet it still replies, sealed
        // to the reply key, with a single text part.
        var answer = await node.Get<NodeAppGateway>().AnswerAsync(AppDelivery.Seal(app, wrong.PublicKey,
            AppRequest.Create(session, app, AppRequestKind.Open, null, DateTimeOffset.UtcNow)), reply.PublicKey, CancellationToken.None);
        Assert.True(ForwardReply.TryOpen(reply, answer, out var content));
        Assert.Equal("That request couldn't be opened.", Encoding.UTF8.GetString(ForwardReply.ReadContent(content)!.Value.Parts.Single()));
    }

    [Fact]
    public async Task AHostedRoomAndItsHeaderAreStillHostedAfterTheNodeRestarts()
    {
        var node = Start("a");
        // A full client connects and creates a private single-channel room on this node.
        var ana = await Person.StartAsync(node.Endpoint, node.Id, "Ana");
        _open.Add(ana);
        var room = await ana.Rooms.CreateAsync("Team", "", RoomKind.SingleChannel, RoomVisibility.Private);
        // A null result means the message was accepted.
        Assert.Null(await ana.Rooms.SendAsync(room, "main", "before the restart"));
        // The number of items stored for the room before the restart, compared afterwards.
        var items = node.Get<ObjectStore>().Ids(room).Count;

        // Restarting over the same data directory, so only what the node persisted can survive.
        await node.DisposeAsync();
        node = Start("a");
        var store = node.Get<ObjectStore>();
        Assert.True(store.IsHosted(room));
        Assert.NotNull(store.HeaderOf(room));
        Assert.Equal(items, store.Ids(room).Count);
    }

    /// <summary>
    /// Text of the first heading met while walking the screen; First throws if there is none.
    /// </summary>
    private static string Heading(Screen screen) => screen.Walk().Select(w => w.element).OfType<HeadingElement>().First().Text;

    /// <summary>
    /// Calls probe every 100 ms for about 10 seconds and returns its first non-null result,
    /// otherwise throws TimeoutException.
    /// </summary>
    private static async Task<T> EventuallyAsync<T>(Func<Task<T?>> probe)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline; await Task.Delay(100))
            if (await probe() is { } found)
                return found;
        throw new TimeoutException();
    }

    /// <summary>The studio's counter template, packaged and signed by the owner's device.</summary>
    private async Task<byte[]> PackageAsync(IdentityService owner, NodeConnection connection)
    {
        // The template is generated once per test root and reused when the folder already exists.
        var folder = Path.Combine(_root, "counter");
        if (!Directory.Exists(folder))
            Templates.Create("counter", folder);
        // Only top-level files, each entry named by the file name alone.
        var files = Directory.GetFiles(folder).Select(f => new PackageEntry(Path.GetFileName(f), File.ReadAllBytes(f))).ToList();
        // Packaging signs with the owner's identity through the connection; a null package comes
        // with an error, which is thrown here.
        var (package, error) = await new SignedFiles(owner, connection).PackageAsync("Counter", "1.0", files);
        return package ?? throw new InvalidOperationException(error);
    }

    /// <summary>An over-WebSocket offer, as a client with no UDP path makes it.</summary>
    private static string Offer()
    {
        // 32 bytes in upper-case hex joined by colons (00:01:…:1F), in the shape of a sha-256
        // fingerprint.
        var fingerprint = string.Join(':', Enumerable.Range(0, 32).Select(i => i.ToString("X2")));
        // Lines joined with CRLF; the empty last item ends the text with a CRLF.
        return string.Join("\r\n", "v=0", "o=- 1 2 IN IP4 127.0.0.1", "s=-", "t=0 0", "a=group:BUNDLE 0",
            "a=jaw-media:websocket", "a=ice-ufrag:abcd", "a=ice-pwd:abcdefghijklmnopqrstuvwx",
            $"a=fingerprint:sha-256 {fingerprint}", "m=audio 9 UDP/TLS/RTP/SAVPF 111", "a=mid:0", "a=sendrecv",
            "a=rtpmap:111 opus/48000/2", "");
    }

    private async Task<IdentityService> CreateAsync(string name)
    {
        // Keys are kept in memory, and the vault uses only the cheap Fast parameters.
        var identity = new IdentityService(new Person.MemoryKeyStore(), Fast);
        _identities.Add(identity);
        await identity.CreateAsync("correct horse battery", name);
        return identity;
    }

    private async Task<NodeConnection> ConnectAsync(StartedNode node, IdentityService who, Uri? via = null)
    {
        // Added to _open so teardown closes it before the node it reaches.
        var connection = new NodeConnection(new ClientWebSocketConnector());
        _open.Add(connection);
        // Dials via when it is given (the forward route) but still expects this node's id at the
        // far end.
        Assert.True(await connection.ConnectAsync(via ?? node.Endpoint, who.Device!, node.Id));
        return connection;
    }

    private static Task<NodeReply> RegisterAsync(NodeConnection connection, IdentityService who, StartedNode node)
    {
        // A registration built for this node's id, dated now.
        var (user, devices) = who.Device!.BuildRegistration(node.Id, DateTimeOffset.UtcNow);
        return connection.RegisterAsync(user, devices);
    }

    private StartedNode Start(string name, Dictionary<string, string?>? settings = null)
    {
        // The data directory is named after the node, so starting the same name again reopens the
        // same data.
        var node = new StartedNode(Path.Combine(_root, name), settings ?? []);
        _open.Add(node);
        return node;
    }

    /// <summary>
    /// The node's own Program on a free 127.0.0.1 port, with its own data directory and a free UDP port for voice;
    /// onion addresses are dialed at the node's own client door, as Tor would carry them there.
    /// </summary>
    internal sealed class StartedNode : WebApplicationFactory<Program>
    {
        private readonly string _data;
        private readonly Dictionary<string, string?> _settings;

        public StartedNode(string data, Dictionary<string, string?> settings)
        {
            _data = data;
            _settings = settings;
            // Port 0 lets the OS pick a free port; the bound address is read back once the server
            // runs.
            UseKestrel(o => o.Listen(IPAddress.Loopback, 0));
            // Starts the host now, so Services and the bound address below are available in the
            // constructor.
            StartServer();
            var address = new Uri(Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());
            // The same host and port, switched to ws and the client socket path.
            Endpoint = new UriBuilder(address) { Scheme = "ws", Path = "/ws/client" }.Uri;
            Http = new HttpClient { BaseAddress = address };
        }

        public Uri Endpoint { get; }
        public HttpClient Http { get; }
        /// <summary>
        /// Read from the running host on each access.
        /// </summary>
        public NodeId Id => Get<LocalNode>().Identity.Id;
        public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("Jaw:DataDirectory", _data);
            builder.UseSetting("Jaw:Voice:UdpPort", "0");
            // Test settings are applied after the defaults, so they can override the data
            // directory or the UDP port.
            foreach (var (key, value) in _settings)
                builder.UseSetting(key, value);
            // Endpoint is read through the lambda at dial time, because it is set only after the
            // host has started.
            builder.ConfigureTestServices(services => services.AddSingleton<IPeerDialer>(new OnionToSelf(() => Endpoint)));
        }

        public override async ValueTask DisposeAsync()
        {
            // The HttpClient is not owned by the factory, so it is disposed here before the host.
            Http.Dispose();
            await base.DisposeAsync();
        }

        private sealed class OnionToSelf(Func<Uri> self) : IPeerDialer
        {
            public async Task<WebSocket> ConnectAsync(Uri endpoint, CancellationToken cancellationToken)
            {
                var socket = new ClientWebSocket();
                // Onion endpoints go to this node's own client URL; any other endpoint is dialed
                // as given.
                await socket.ConnectAsync(OnionAddress.IsOnion(endpoint) ? self() : endpoint, cancellationToken);
                return socket;
            }
        }
    }
}
