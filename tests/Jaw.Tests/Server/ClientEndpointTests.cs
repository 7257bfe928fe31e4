/*
 * Starts real nodes on loopback with the services and routes the client endpoint relies on, then
 * drives them with the client's own identity and connection code. The tests cover device proof,
 * and registration surviving a node restart. They also cover adding and dropping devices through
 * signed device lists, settings only owners may change, and limits on accounts and on connections
 * without one. Further tests cover forged proofs, requests from clients that have not registered,
 * and reaching a node through its onion forwarder. Every connection, node and identity made is
 * listed and released when the class is disposed, and node data lives under a temporary root
 * deleted at the end.
 */
using System.Net.WebSockets;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Core.Rooms;
using Jaw.Server;
using Jaw.Server.Clients;
using Jaw.Server.Objects;
using Jaw.Server.Peers;
using Jaw.Server.Persistence;
using Jaw.Server.Rooms;
using Jaw.Server.Storage.History;
using Jaw.Server.Storage.Files;
using Jaw.Server.Tor;
using Jaw.Server.Updates;
using Jaw.Server.Voice;
using Jaw.Tests.ClientUI;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jaw.Tests.Server;

// A node on 127.0.0.1 (Kestrel, /ws/client mapped as Program.cs maps it, the services the client endpoint stands on
// registered as Program.cs registers them), and clients driven through the client's own IdentityService and
// NodeConnection.
public sealed class ClientEndpointTests : IAsyncLifetime
{
    /// <summary>
    /// Small memory and a single iteration keep each identity's key derivation quick enough for
    /// tests.
    /// </summary>
    private static readonly VaultParameters Fast = new(MemoryKiB: 8, Iterations: 1, Parallelism: 1);
    /// <summary>
    /// There is one temporary root per test instance, and each node's data directory lies under it
    /// by name.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("jaw-clients-").FullName;
    private readonly List<IAsyncDisposable> _open = [];
    private readonly List<IDisposable> _identities = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Things opened later, such as connections to a node, are disposed before what was opened
        // earlier. A node its test already disposed returns at once.
        foreach (var open in Enumerable.Reverse(_open))
            await open.DisposeAsync();
        foreach (var identity in _identities)
            identity.Dispose();
        // The root is deleted only after every node has stopped using its files.
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task AClientProvesItsDeviceRegistersAndIsTheSameUserAgainAfterTheNodeRestarts()
    {
        var (ana, _) = await CreateAsync("Ana");
        var node = await StartAsync(Owner(ana));
        var first = await ConnectAsync(node, ana.Device!);
        Assert.True(first.Supports(NodeFeatures.NodeSettings));
        // Owner or not, a device no account here names is nobody yet.
        Assert.Null(await first.GetNodeSettingsAsync());
        // Registering moves the connection to Registered and lets it read the settings.
        Assert.True((await RegisterAsync(first, ana, node)).Ok);
        Assert.Equal(ConnectionState.Registered, first.State);
        Assert.NotNull(await first.GetNodeSettingsAsync());

        // The node restarts over the same data directory, so it loads the same identity and still
        // knows Ana's account.
        await node.DisposeAsync();
        node = await StartAsync(Owner(ana));
        var again = await ConnectAsync(node, ana.Device!);
        Assert.NotNull(await again.GetNodeSettingsAsync());
        var lookup = (await again.LookupAsync(ana.UserId!)).Lookup!;
        // Lookup returns her user record and exactly one device, whose key is the one she
        // connected with.
        Assert.Equal((ana.UserId, ana.Device!.DeviceKey.PublicKey), (lookup.User!.Id, Assert.Single(lookup.Devices!.Devices).DeviceKey));
        // HomeUsers lists only Ana.
        Assert.Equal(new[] { ana.UserId! }, node.Get<HomeUsers>().All);
    }

    [Fact]
    public async Task ASecondDeviceIsTheUsersOnceTheDeviceListNamesIt()
    {
        var (ana, words) = await CreateAsync("Ana");
        // Restored from the same words, the phone belongs to Ana's account but connects with a
        // device key of its own.
        var phone = await RestoreAsync(words, "Phone");
        var node = await StartAsync(Owner(ana));
        var first = await ConnectAsync(node, ana.Device!);
        await RegisterAsync(first, ana, node);
        // Before any list names the phone, its connection reads no settings.
        Assert.Null(await (await ConnectAsync(node, phone.Device!)).GetNodeSettingsAsync());

        // The first device puts the phone on the account's list, as linking a device does.
        Assert.True((await ListAsync(first, ana, phone.Device!.DeviceKey.PublicKey, phone.Device.Encryption.PublicKey)).Ok);
        // Once the list names the phone, a new connection from it can read the settings.
        Assert.NotNull(await (await ConnectAsync(node, phone.Device)).GetNodeSettingsAsync());
    }

    [Fact]
    public async Task ARegisterFromADeviceTheCurrentListDoesNotNameIsRefused()
    {
        var (ana, words) = await CreateAsync("Ana");
        var phone = await RestoreAsync(words, "Phone");
        var laptop = await RestoreAsync(words, "Laptop");
        // This device is linked to Ana's user id with fresh keys rather than restored from the
        // words.
        using var tablet = LocalDevice.CreateLinked(ana.UserId!, SigningKeyPair.Generate(), EncryptionKeyPair.Generate(), "Tablet");
        var node = await StartAsync();
        var first = await ConnectAsync(node, ana.Device!);
        await RegisterAsync(first, ana, node);
        await ListAsync(first, ana, phone.Device!.DeviceKey.PublicKey, phone.Device.Encryption.PublicKey);
        // This is the list that names the phone, as the node holds it now, kept so the phone can
        // hand it in later.
        var withPhone = (await first.LookupAsync(ana.UserId!)).Lookup!;
        // A newer list names the tablet and no longer the phone.
        await ListAsync(first, ana, tablet.DeviceKey.PublicKey, tablet.Encryption.PublicKey, without: phone.Device.DeviceKey.PublicKey);
        var current = (await first.LookupAsync(ana.UserId!)).Lookup!;

        // The phone hands in the older list that named it; a device the list never named hands in the current one.
        foreach (var (device, records) in new[] { (phone.Device, withPhone), (laptop.Device!, current) })
        {
            // Each device registers with the records it hands in: the phone with the outdated
            // list, the laptop with the current list that never named it.
            var reply = await (await ConnectAsync(node, device)).RegisterAsync(records.User!, records.Devices!);
            Assert.Equal(ClientStatus.Refused, reply.Status);
        }
        // The linked tablet, on the current list, proves its device key and is let in.
        Assert.Equal(ClientStatus.Ok, (await (await ConnectAsync(node, tablet)).RegisterAsync(current.User!, current.Devices!)).Status);
        // The tablet registering with the current list leaves that list's sequence where it was.
        Assert.Equal(current.Devices!.Sequence, (await first.LookupAsync(ana.UserId!)).Lookup!.Devices!.Sequence);
    }

    [Fact]
    public async Task AnOwnerChangesTheNodesSettingsAndANonOwnerIsRefused()
    {
        var (ana, _) = await CreateAsync("Ana");
        var (bo, _) = await CreateAsync("Bo");
        var node = await StartAsync(Owner(ana));
        var owner = await ConnectAsync(node, ana.Device!);
        var other = await ConnectAsync(node, bo.Device!);
        await RegisterAsync(owner, ana, node);
        await RegisterAsync(other, bo, node);

        // 1L << 30 is 1 GiB and 1L << 20 is 1 MiB.
        var budgets = new NodeSettingsMessages.Budgets(1L << 30, 0, 0, false, 0, 0, 1L << 20);
        Assert.True((await owner.SetNodeSettingsAsync(budgets)).Ok);
        Assert.Equal(budgets, (await owner.GetNodeSettingsAsync())!.Current);
        // Bo's change is refused, he cannot read the settings, and the node keeps Ana's values.
        Assert.Equal(ClientStatus.Refused, (await other.SetNodeSettingsAsync(budgets with { HistoryBytes = 1 })).Status);
        Assert.Null(await other.GetNodeSettingsAsync());
        Assert.Equal(budgets, node.Get<NodeSettings>().Current);

        // A voice change from a non-owner returns no settings, and voice stays enabled until the
        // owner turns it off.
        Assert.Null((await other.SetVoiceSettingsAsync(false, false)).Settings);
        Assert.Null(await other.GetVoiceSettingsAsync());
        Assert.True(node.Get<VoiceSettings>().Enabled);
        Assert.False((await owner.SetVoiceSettingsAsync(false, false)).Settings!.Enabled);
        Assert.False(node.Get<VoiceSettings>().Enabled);
    }

    [Fact]
    public async Task ANodeAtItsLimitsRefusesANewUserAndMoreSessionsWithoutAnAccount()
    {
        var (ana, _) = await CreateAsync("Ana");
        var (bo, _) = await CreateAsync("Bo");
        // The node has room for one account and for one connection without an account at a time.
        var node = await StartAsync(new()
        {
            ["Jaw:Clients:MaxRegisteredUsers"] = "1",
            ["Jaw:Clients:MaxUnregisteredConnections"] = "1",
        });
        Assert.True((await RegisterAsync(await ConnectAsync(node, ana.Device!), ana, node)).Ok);

        // Registering gave Ana's place back; Bo takes it, and the node, home to one account, has no room for his.
        var second = await ConnectAsync(node, bo.Device!);
        // Bo's connection holds the one place for a connection without an account, and his
        // registration finds the single account slot taken by Ana.
        var refused = await RegisterAsync(second, bo, node);
        Assert.Equal(ClientStatus.Refused, refused.Status);
        Assert.Contains("full", refused.Message);
        Assert.Equal(new[] { ana.UserId! }, node.Get<HomeUsers>().All);
        // While Bo's connection still holds that place, an anonymous handshake is closed as
        // endpoint unavailable.
        Assert.Equal(WebSocketCloseStatus.EndpointUnavailable, await HandshakeByHandAsync(node, _ => DeviceAuthFinish.Anonymous));
        // Ana's device is hers here and needs no such place.
        await ConnectAsync(node, ana.Device!);
    }

    [Fact]
    public async Task AForgedDeviceProofEndsTheConnectionAndACallRequestWithoutAnAccountIsAnswered()
    {
        var (ana, _) = await CreateAsync("Ana");
        var node = await StartAsync();
        // A call request on a connection that hasn't registered gets a NotRegistered reply rather
        // than a closed connection.
        var reply = await (await ConnectAsync(node, ana.Device!)).LeaveCallAsync([1]);
        Assert.Equal((ClientStatus.NotRegistered, "Register with this node first."), (reply.Status, reply.Message));

        // A proof signed for another connection's nonce.
        Assert.Equal(WebSocketCloseStatus.PolicyViolation, await HandshakeByHandAsync(node,
            _ => DeviceAuthFinish.Create(ana.Device!.DeviceKey, node.Id.Key, new byte[ClientHandshake.NonceLength])));
    }

    [Fact]
    public async Task AClientReachesANodeThroughItsOnionForwarderWhichRelaysOnlyToAHostAKnownRecordLists()
    {
        const string onion = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa.onion";
        var (ana, _) = await CreateAsync("Ana");
        // The node's configured public endpoint is this onion address.
        var node = await StartAsync(new() { ["Jaw:PublicEndpoints:0"] = $"ws://{onion}/ws/client" });
        // The forwarder relays to the onion named in the query, and the loopback dialer turns that
        // onion into this node's client endpoint.
        var relayed = await ConnectAsync(node, ana.Device!, via: new Uri(node.Endpoint, $"/ws/forward?to={onion}"));
        Assert.True((await RegisterAsync(relayed, ana, node)).Ok);
        // Changing the first letter gives an onion that no known record lists, so nothing is
        // relayed and the connect fails.
        await ConnectAsync(node, ana.Device!, connects: false, via: new Uri(node.Endpoint, $"/ws/forward?to=b{onion[1..]}"));
    }

    /// <summary>The connection flow by hand, with the device's finish made from the client nonce; how the node closed.</summary>
    private static async Task<WebSocketCloseStatus?> HandshakeByHandAsync(Node node, Func<byte[], DeviceAuthFinish> finish)
    {
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(node.Endpoint, CancellationToken.None);
        using var frames = new FrameSocket(socket);
        await frames.SendAsync(ClientHandshake.CreateHello(out var nonce), CancellationToken.None);
        // The node answers the hello with these three frames, in this order, before it waits for
        // the device's finish.
        foreach (var type in new[] { FrameType.ClientHello, FrameType.ClientAuth, FrameType.DeviceAuthHello })
            Assert.Equal(type, (await frames.ReceiveAsync(CancellationToken.None))!.Type);
        // The finish goes out as a ClientAuth frame built from the nonce this hello carried.
        await frames.SendAsync(new Frame(FrameType.ClientAuth, body: finish(nonce).Encode()), CancellationToken.None);
        // ReceiveAsync returns null once the node closes the socket, and CloseStatus then tells
        // how it closed.
        Assert.Null(await frames.ReceiveAsync(CancellationToken.None));
        return socket.CloseStatus;
    }

    /// <summary>
    /// Owners are named by user id in configuration.
    /// </summary>
    private static Dictionary<string, string?> Owner(IdentityService owner) => new() { ["Jaw:Owners"] = owner.UserId!.ToString() };

    internal async Task<(IdentityService Identity, IReadOnlyList<string> Words)> CreateAsync(string name)
    {
        var identity = new IdentityService(new Person.MemoryKeyStore(), Fast);
        _identities.Add(identity);
        // Returns the recovery words, which RestoreAsync later takes to make another device of the
        // same account.
        return (identity, await identity.CreateAsync("correct horse battery", name));
    }

    /// <summary>Another device of the same account, its master key restored from the recovery phrase.</summary>
    private async Task<IdentityService> RestoreAsync(IReadOnlyList<string> words, string name)
    {
        var identity = new IdentityService(new Person.MemoryKeyStore(), Fast);
        _identities.Add(identity);
        // A different passphrase works here; only the words must match.
        Assert.True(await identity.RestoreAsync(string.Join(' ', words), "another passphrase", name));
        return identity;
    }

    internal async Task<NodeConnection> ConnectAsync(Node node, LocalDevice device, bool connects = true, Uri? via = null)
    {
        // Each connection is listed for disposal before it connects, so a failed connect is still
        // cleaned up.
        var connection = new NodeConnection(new ClientWebSocketConnector());
        _open.Add(connection);
        // When given, via replaces the endpoint dialed, while the node id the device expects stays
        // the target's own.
        Assert.Equal(connects, await connection.ConnectAsync(via ?? node.Endpoint, device, node.Id));
        return connection;
    }

    internal static Task<NodeReply> RegisterAsync(NodeConnection connection, IdentityService who, Node node)
    {
        // The device builds its user record and device list for this node, stamped with the
        // current time.
        var (user, devices) = who.Device!.BuildRegistration(node.Id, DateTimeOffset.UtcNow);
        return connection.RegisterAsync(user, devices);
    }

    /// <summary>Registers the account's list with one more device on it (and one fewer), signed with the master key.</summary>
    private static async Task<NodeReply> ListAsync(NodeConnection connection, IdentityService who, PublicKey device,
        byte[] encryption, PublicKey? without = null)
    {
        var now = DateTimeOffset.UtcNow;
        // The new list starts from the one the node holds now.
        var held = (await connection.LookupAsync(who.UserId!)).Lookup!;
        // The new list keeps every held certificate except the dropped key and adds one for the
        // new device, signed by the account identity. Its sequence goes up by one, for example
        // from 1 to 2.
        var list = DeviceList.Create(who.Identity!, [.. held.Devices!.Devices.Where(c => c.DeviceKey != without),
            DeviceCertificate.Create(who.Identity!, device, encryption, now)], held.Devices.Sequence + 1, now);
        // The held user record is handed back unchanged along with the new list.
        return await connection.RegisterAsync(held.User!, list);
    }

    internal async Task<Node> StartAsync(Dictionary<string, string?>? settings = null, string name = "node",
        TimeProvider? time = null)
    {
        // The same name gives the same data directory, which is how a test restarts a node with
        // its state.
        var node = await Node.StartAsync(Path.Combine(_root, name), settings ?? [], time);
        _open.Add(node);
        return node;
    }

    internal sealed class Node : IAsyncDisposable
    {
        /// <summary>
        /// This is null after DisposeAsync, which is how a second dispose knows to do nothing.
        /// </summary>
        private WebApplication _app = null!;
        public Uri Endpoint { get; private set; } = null!;
        public Uri PeerEndpoint { get; private set; } = null!;
        /// <summary>
        /// Id is read from the running app's LocalNode, so it is only valid after StartAsync.
        /// </summary>
        public NodeId Id => Get<LocalNode>().Identity.Id;
        public T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();

        public static async Task<Node> StartAsync(string dataDirectory, Dictionary<string, string?> settings,
            TimeProvider? time = null)
        {
            var builder = WebApplication.CreateSlimBuilder();
            // Port 0 lets the system pick a free port, which is read back after start.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            // The test's settings are added to the configuration that the option classes below
            // read.
            builder.Configuration.AddInMemoryCollection(settings);
            var configuration = builder.Configuration;
            var services = builder.Services;
            var peerOptions = PeerOptions.From(configuration);
            services.AddSingleton(time ?? TimeProvider.System);
            services.AddSingleton(peerOptions);
            services.AddSingleton(new NodeDataPaths(dataDirectory));
            // The node's identity is loaded from its data directory, or created there, so a
            // restart keeps its id.
            services.AddSingleton(_ => NodeIdentity.LoadOrCreate(dataDirectory, NullLogger.Instance));
            // Node records are capped at the configured count.
            services.AddSingleton(_ => new RecordDirectory<NodeId, NodeRecord>(peerOptions.MaxNodeRecords));
            services.AddSingleton<LocalNode>();
            services.AddSingleton<AccountActivity>();
            // The keep callbacks resolve AccountActivity from the provider each time they run, to
            // ask whether a record for that account may stay.
            services.AddSingleton(sp => new RecordDirectory<UserId, UserRecord>(
                int.MaxValue, null, r => sp.GetRequiredService<AccountActivity>().MayKeep(r.Id, r.IssuedAt)));
            services.AddSingleton(sp => new RecordDirectory<UserId, DeviceList>(
                int.MaxValue, null, r => sp.GetRequiredService<AccountActivity>().MayKeep(r.Id, r.IssuedAt)));
            // Liveness records also get a RecordExpiry built from the system clock,
            // AccountExpiry.Unused and the allowed clock skew.
            services.AddSingleton(sp => new RecordDirectory<UserId, AccountAlive>(
                int.MaxValue, new RecordExpiry(TimeProvider.System, AccountExpiry.Unused, peerOptions.MaxClockSkew),
                a => sp.GetRequiredService<AccountActivity>().MayKeep(a)));
            services.AddSingleton<UserGossip>();
            services.AddSingleton<DeviceListGossip>();
            services.AddSingleton<AccountAliveGossip>();
            services.AddSingleton<PeerManager>();
            services.AddSingleton(RoomOptions.From(configuration));
            services.AddSingleton(HistoryOptions.From(configuration));
            services.AddSingleton(sp => RoomHistoryStores.Create(
                sp.GetRequiredService<HistoryOptions>(), sp.GetRequiredService<NodeDataPaths>()));
            services.AddSingleton<ObjectStore>();
            services.AddSingleton<LiveRelay>();
            services.AddSingleton(TemporaryOptions.From(configuration));
            services.AddSingleton<TemporaryStore>();
            services.AddSingleton<SessionSubscriptions>();
            services.AddSingleton<SessionPushes>();
            services.AddSingleton<NodeOwners>();
            services.AddSingleton<NodeSettings>();
            services.AddSingleton<VoiceSettings>();
            services.AddSingleton(new NodeFeatureSet(NodeFeatures.All));
            services.AddSingleton(ClientOptions.From(configuration));
            services.AddSingleton<HomeUsers>();
            services.AddSingleton<ClientEndpoint>();
            services.AddSingleton<AccountClientHandler>();
            services.AddSingleton<NodeClientHandler>();
            services.AddSingleton<PeerConnector>();
            services.AddSingleton(FileStorageOptions.From(configuration));
            services.AddSingleton<PieceStore>();
            services.AddSingleton<PieceRequests>();
            services.AddSingleton<FilePeerProtocol>();
            // The same FilePeerProtocol singleton is also registered as a peer protocol, so both
            // uses share one instance.
            services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<FilePeerProtocol>());
            services.AddSingleton<PieceFetcher>();
            services.AddSingleton<FileClientHandler>();
            ProfilesTests.AddServices(services, configuration, peerOptions);
            // Rooms and mailboxes (issue 13), with the peer protocols they and the account records travel by.
            services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<UserGossip>());
            services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<DeviceListGossip>());
            services.AddSingleton<PeerConnector>();
            services.AddSingleton<RoomOwnerships>();
            services.AddSingleton<RoomPurges>();
            services.AddSingleton<RoomDeletes>();
            services.AddSingleton<RoomForwarder>();
            services.AddSingleton<ObjectSync>();
            services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<ObjectSync>());
            // Room listings are capped at 50,000, expire by ListingGossip.Lifetime, and are kept
            // only when RoomOwnerships.MayPublish accepts them against the held device lists.
            services.AddSingleton(sp => new RecordDirectory<SealedObjectId, RoomListing>(50_000,
                new RecordExpiry(TimeProvider.System, ListingGossip.Lifetime, peerOptions.MaxClockSkew),
                l => sp.GetRequiredService<RoomOwnerships>().MayPublish(l, sp.GetRequiredService<RecordDirectory<UserId, DeviceList>>())));
            services.AddSingleton<ListingGossip>();
            services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<ListingGossip>());
            services.AddSingleton<RoomClientHandler>();
            services.AddSingleton(MailboxOptions.From(configuration));
            services.AddSingleton<MailboxSettings>();
            services.AddSingleton<Mailboxes>();
            services.AddSingleton<MailboxIntake>();
            services.AddSingleton<MailRouter>();
            services.AddSingleton<MailboxForwarding>();
            services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<MailboxForwarding>());
            services.AddSingleton<MailboxClientHandler>();
            services.AddSingleton<Jaw.Server.Voice.VoiceClientHandler>();
            services.AddSingleton<LinkMailboxes>();
            // The node is made before the build so the dialer below can read Endpoint when it
            // dials, because the port is known only after the app starts.
            var node = new Node();
            // Tor's stand-in: every onion address leads to this node's client door.
            services.AddSingleton<IPeerDialer>(new LoopbackDialer(() => node.Endpoint));
            services.AddSingleton(ForwardOptions.From(configuration));
            services.AddSingleton<OnionForwarder>();
            node._app = builder.Build();
            node._app.UseWebSockets();
            // The route as Program.cs maps it.
            node._app.Map("/ws/client", async (HttpContext context, ClientEndpoint clients,
                Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime) =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                    return Results.BadRequest("WebSocket required.");
                // The admission source comes from the remote address and any X-Forwarded-For
                // header.
                var source = ClientAdmission.SourceOf(
                    context.Connection.RemoteIpAddress!, context.Request.Headers["X-Forwarded-For"].ToString());
                // The place is held for the whole session and given back when the handler returns;
                // with no place free, the request gets 429.
                using var place = clients.TryAdmit(source);
                if (place is null)
                    return Results.StatusCode(StatusCodes.Status429TooManyRequests);
                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                // The session ends when the client goes away or the node stops.
                using var ending = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, lifetime.ApplicationStopping);
                await clients.RunAsync(socket, ending.Token);
                return Results.Empty;
            });
            // The forwarding route as Program.cs maps it.
            node._app.Map("/ws/forward", async (HttpContext context, OnionForwarder forwarder,
                Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime) =>
            {
                using var ending = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, lifetime.ApplicationStopping);
                // The forwarder produces the response itself, and the linked token stops it along
                // with the node.
                return await forwarder.HandleAsync(context, ending.Token);
            });
            // The peer and link routes as Program.cs maps them.
            node._app.Map("/ws/peer", async (HttpContext context, PeerManager peers,
                Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime) =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                    return Results.BadRequest("WebSocket required.");
                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                using var ending = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, lifetime.ApplicationStopping);
                // Incoming peer sessions take the responder role.
                await peers.RunSessionAsync(socket, HandshakeRole.Responder, cancellationToken: ending.Token);
                return Results.Empty;
            });
            // Offers are limited to 4096 bytes and replies to 8 MiB, and both an oversized body
            // and a refused post answer Conflict.
            node._app.MapPost("/api/link/{id}/offer", async (string id, HttpRequest request, LinkMailboxes links) =>
                await ReadLimitedAsync(request, 4096) is { } blob && links.PostOffer(id, blob) ? Results.Ok() : Results.Conflict());
            // Reads return the stored bytes, or NotFound when nothing is stored.
            node._app.MapGet("/api/link/{id}/offer", (string id, LinkMailboxes links) =>
                links.Offer(id) is { } blob ? Results.Bytes(blob, "application/octet-stream") : Results.NotFound());
            node._app.MapPut("/api/link/{id}/reply", async (string id, HttpRequest request, LinkMailboxes links) =>
                await ReadLimitedAsync(request, 8 * 1024 * 1024) is { } blob && links.PostReply(id, blob) ? Results.Ok() : Results.Conflict());
            node._app.MapGet("/api/link/{id}/reply", (string id, LinkMailboxes links) =>
                links.Reply(id) is { } blob ? Results.Bytes(blob, "application/octet-stream") : Results.NotFound());
            await node._app.StartAsync();
            // The real port is read from the bound address, since the URL asked for port 0.
            var port = new Uri(node._app.Urls.First()).Port;
            node.Endpoint = new Uri($"ws://127.0.0.1:{port}/ws/client");
            node.PeerEndpoint = new Uri(node.Endpoint, "/ws/peer");
            // The node advertises its peer door, now that it has a port, unless the test names its endpoints.
            node._app.Configuration["Jaw:PublicEndpoints:0"] ??= $"ws://127.0.0.1:{port}/ws/peer";
            // The node's own record goes into its node directory after its endpoints are
            // configured.
            node.Get<RecordDirectory<NodeId, NodeRecord>>().Merge(node.Get<LocalNode>().Record);
            return node;
        }

        /// <summary>Opens a peer session to another node, as its dialer would.</summary>
        public async Task ConnectAsync(Node other)
        {
            var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri(other.Endpoint, "/ws/peer"), CancellationToken.None);
            var established = new TaskCompletionSource<bool>();
            // Dials the other node's peer route as initiator, expecting its id, then waits up to
            // ten seconds for the session to report established.
            _ = Get<PeerManager>().RunSessionAsync(socket, HandshakeRole.Initiator, other.Id, established);
            Assert.True(await established.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        /// <summary>A request body of at most max bytes, or null when it is longer (Program.ReadLimitedAsync).</summary>
        private static async Task<byte[]?> ReadLimitedAsync(HttpRequest request, int max)
        {
            using var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            // Reads 16 KiB chunks until the body ends. With max 4096, a 5000-byte body returns
            // null as soon as the running total would pass 4096, while a body of exactly 4096
            // bytes is kept.
            for (int count; (count = await request.Body.ReadAsync(chunk, request.HttpContext.RequestAborted)) > 0;)
            {
                if (buffer.Length + count > max) return null;
                buffer.Write(chunk, 0, count);
            }
            return buffer.ToArray();
        }

        public async ValueTask DisposeAsync()
        {
            // Returns at once when the node is already disposed, as happens when a test disposes a
            // node itself and class cleanup reaches it again.
            if (_app is null) return;
            var app = _app;
            // Cleared before stopping, so a dispose that starts while this one runs returns at
            // once.
            _app = null!;
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }

    /// <summary>Onion addresses lead to the node's own client door; any other endpoint is dialed as it is.</summary>
    private sealed class LoopbackDialer(Func<Uri> target) : IPeerDialer
    {
        public async Task<WebSocket> ConnectAsync(Uri endpoint, CancellationToken cancellationToken)
        {
            var socket = new ClientWebSocket();
            // Only onion endpoints are redirected, and target is read at dial time, after the node
            // has its port.
            await socket.ConnectAsync(OnionAddress.IsOnion(endpoint) ? target() : endpoint, cancellationToken);
            return socket;
        }
    }
}
