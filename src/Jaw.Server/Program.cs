using Jaw.Core.Records;
using Jaw.Server;
using Jaw.Server.Bots;
using Jaw.Server.Clients;
using Jaw.Server.Forwarding;
using Jaw.Server.Naming;
using Jaw.Server.NodeApps;
using Jaw.Server.Objects;
using Jaw.Server.Peers;
using Jaw.Server.Persistence;
using Jaw.Server.Profiles;
using Jaw.Server.Tor;
using Jaw.Server.Voice;
using Jaw.Server.Rooms;
using Jaw.Server.Storage;
using Jaw.Server.Storage.History;
using Jaw.Server.Storage.Files;
using Jaw.Server.Timelines;
using Jaw.Server.Updates;
using Jaw.Tor;

var builder = WebApplication.CreateBuilder(args);
// Operators read this on Ctrl+C ("Waiting for the host to shutdown"): a fetch still running at shutdown holds the host for
// the whole HostOptions.ShutdownTimeout (30s by default), so a normal exit can look hung.
builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(12));
// One setting roots every data directory the node owns.
var dataDirectory = builder.Configuration["Jaw:DataDirectory"]
                    ?? Path.Combine(builder.Environment.ContentRootPath, "data");
var peerOptions = PeerOptions.From(builder.Configuration);
var onionOptions = OnionOptions.From(builder.Configuration);

builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton(peerOptions);
builder.Services.AddSingleton(new NodeDataPaths(dataDirectory));
builder.Services.AddSingleton(PersistenceOptions.From(builder.Configuration));
builder.Services.AddSingleton<NodeState>();
// The same singleton as a hosted service, registered before the maintenance loops below so it starts first.
builder.Services.AddHostedService(sp => sp.GetRequiredService<NodeState>());
// The identity is loaded from the data directory, or created there on first start, so a node keeps
// its id across restarts.
builder.Services.AddSingleton(sp =>
    NodeIdentity.LoadOrCreate(dataDirectory, sp.GetRequiredService<ILogger<NodeIdentity>>()));
// Node records are capped (MaxNodeRecords) and expire on their own, with MaxClockSkew of tolerance for a record
// issued ahead of this node's clock.
builder.Services.AddSingleton(sp => new RecordDirectory<Jaw.Core.Identity.NodeId, Jaw.Core.Records.NodeRecord>(
    peerOptions.MaxNodeRecords,
    new Jaw.Core.Records.RecordExpiry(
        sp.GetRequiredService<TimeProvider>(), peerOptions.NodeRecordTtl, peerOptions.MaxClockSkew),
    EndpointScope.RecordFilter(builder.Configuration)));
builder.Services.AddSingleton<LocalNode>();
// The account-activity ledger is registered ahead of the account directories it filters.
builder.Services.AddSingleton<AccountActivity>();
// User, device-list and ALIVE records are kept only while the account-activity ledger allows it.
builder.Services.AddSingleton(sp => new RecordDirectory<Jaw.Core.Identity.UserId, Jaw.Core.Records.UserRecord>(
    int.MaxValue, null,
    r => sp.GetRequiredService<AccountActivity>().MayKeep(r.Id, r.IssuedAt)));
builder.Services.AddSingleton(sp => new RecordDirectory<Jaw.Core.Identity.UserId, Jaw.Core.Identity.DeviceList>(
    int.MaxValue, null,
    r => sp.GetRequiredService<AccountActivity>().MayKeep(r.Id, r.IssuedAt)));
builder.Services.AddSingleton(sp => new RecordDirectory<Jaw.Core.Identity.UserId, Jaw.Core.Identity.AccountAlive>(
    int.MaxValue, new Jaw.Core.Records.RecordExpiry(
        sp.GetRequiredService<TimeProvider>(), Jaw.Core.Identity.AccountExpiry.Unused, peerOptions.MaxClockSkew),
    a => sp.GetRequiredService<AccountActivity>().MayKeep(a)));
builder.Services.AddSingleton<AccountSweep>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<AccountSweep>());
builder.Services.AddSingleton<NodeGossip>();
builder.Services.AddSingleton<UserGossip>();
builder.Services.AddSingleton<DeviceListGossip>();
builder.Services.AddSingleton<AccountAliveGossip>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<NodeGossip>());
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<UserGossip>());
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<DeviceListGossip>());
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<AccountAliveGossip>());
builder.Services.AddSingleton<IRecordGossip>(sp => sp.GetRequiredService<NodeGossip>());
builder.Services.AddSingleton<IRecordGossip>(sp => sp.GetRequiredService<UserGossip>());
builder.Services.AddSingleton<IRecordGossip>(sp => sp.GetRequiredService<DeviceListGossip>());
builder.Services.AddSingleton<IRecordGossip>(sp => sp.GetRequiredService<AccountAliveGossip>());
// The public bot directory gossips through the node, so a node learns of bots no matter which client saw them. Every
// node keeps the directory: it is what people browse. It is unfiltered and small, holding at most MaxProfiles entries.
var botOptions = BotOptions.From(builder.Configuration);
builder.Services.AddSingleton(botOptions);
builder.Services.AddSingleton(new RecordDirectory<Jaw.Core.Identity.UserId, Jaw.Core.Bots.BotProfile>(
    botOptions.MaxProfiles));
builder.Services.AddSingleton<BotDirectory>();
builder.Services.AddSingleton<AccountLimits>();
builder.Services.AddSingleton<BotProfileGossip>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<BotProfileGossip>());
builder.Services.AddSingleton<IRecordGossip>(sp => sp.GetRequiredService<BotProfileGossip>());
builder.Services.AddSingleton<Jaw.Server.Bots.UnlistedBotProfileGossip>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<Jaw.Server.Bots.UnlistedBotProfileGossip>());
builder.Services.AddSingleton<IRecordGossip>(sp => sp.GetRequiredService<Jaw.Server.Bots.UnlistedBotProfileGossip>());
var profileOptions = ProfileOptions.From(builder.Configuration);
builder.Services.AddSingleton(profileOptions);
builder.Services.AddSingleton(sp =>
{
    // A user profile is kept only while the user's device list authorizes it.
    var deviceLists = sp.GetRequiredService<RecordDirectory<Jaw.Core.Identity.UserId, Jaw.Core.Identity.DeviceList>>();
    return new RecordDirectory<Jaw.Core.Identity.UserId, Jaw.Core.Profiles.UserProfile>(
        profileOptions.MaxUserProfiles, null,
        p => p.IsAuthorizedBy(
            deviceLists.TryGet(p.Id, out var list) ? list : null));
});
builder.Services.AddSingleton(sp => new RecordDirectory<Jaw.Core.Identity.NodeId, Jaw.Core.Profiles.NodeProfile>(
    peerOptions.MaxNodeRecords, new Jaw.Core.Records.RecordExpiry(
        sp.GetRequiredService<TimeProvider>(), peerOptions.NodeRecordTtl, peerOptions.MaxClockSkew)));
builder.Services.AddSingleton<UserProfileGossip>();
builder.Services.AddSingleton<UserProfileV2Gossip>();
builder.Services.AddSingleton<UserProfilePublisher>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<UserProfileV2Gossip>());
builder.Services.AddSingleton<IRecordGossip>(sp => sp.GetRequiredService<UserProfileV2Gossip>());
builder.Services.AddSingleton<NodeProfileGossip>();
builder.Services.AddSingleton<NodeProfileV2Gossip>();
builder.Services.AddSingleton<NodeProfilePublisher>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<UserProfileGossip>());
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<NodeProfileGossip>());
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<NodeProfileV2Gossip>());
builder.Services.AddSingleton<IRecordGossip>(sp => sp.GetRequiredService<UserProfileGossip>());
builder.Services.AddSingleton<IRecordGossip>(sp => sp.GetRequiredService<NodeProfileGossip>());
builder.Services.AddSingleton<IRecordGossip>(sp => sp.GetRequiredService<NodeProfileV2Gossip>());
// Forwarding: the options, identity, rooms and engine a node forwards with.
builder.Services.AddSingleton(ForwarderOptions.From(builder.Configuration));
builder.Services.AddSingleton<ForwarderIdentity>();
builder.Services.AddSingleton<ForwarderRooms>();
builder.Services.AddSingleton<ForwarderEngine>();
// The key exchange is a peer protocol: a forwarder reaches the node only that way, over its peer link.
builder.Services.AddSingleton<ForwarderKeyExchange>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<ForwarderKeyExchange>());
builder.Services.AddSingleton<ForwarderKeyFetcher>();
// The node's own display name and picture, sent by clients and carried by the node's own profile gossip.
builder.Services.AddSingleton<LocalNodeProfile>();
// The identity picture files: written down whole, labelled for the client, sent to the peers that ask for them by hash.
builder.Services.AddSingleton<PictureStore>();
builder.Services.AddSingleton<PictureRequests>();
builder.Services.AddSingleton<PictureFetcher>();
builder.Services.AddSingleton<RoomPictureKeeper>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<RoomPictureKeeper>());
builder.Services.AddSingleton<PicturePeerProtocol>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<PicturePeerProtocol>());
builder.Services.AddSingleton<PresenceTracker>();
builder.Services.AddSingleton<PresenceQueries>();
builder.Services.AddSingleton<PresencePeerProtocol>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<PresencePeerProtocol>());
builder.Services.AddSingleton<ProfileClientHandler>();
// The application side of node apps on this peer node: where the activated apps are stored, and the handler that
// starts, restarts and stops them. Both the client endpoint and the engine's peer relay hand this same instance their messages, so
// a service module started from a client is the instance a client rendezvous then reaches.
builder.Services.AddSingleton<NodeAppStore>();
builder.Services.AddSingleton<Jaw.NodeApps.NodeAppRuntime>();
builder.Services.AddSingleton<NodeAppSessions>();
// The node-app advert record (SPEC section 17.7) is cached here for its whole network lifetime, capped and expiring:
// advertising is anonymous and per-identity, so several identities can advertise without bound, and the caps are what
// keep the cache finite.
builder.Services.AddSingleton(sp => new RecordDirectory<
    Jaw.Core.Crypto.PublicKey, Jaw.Core.NodeApps.NodeAppAdvert>(
    builder.Configuration.GetValue("Jaw:NodeApps:MaxAdverts", NodeAppAdvertGossip.DefaultMaxAdverts),
    new Jaw.Core.Records.RecordExpiry(
        sp.GetRequiredService<TimeProvider>(), Jaw.Core.NodeApps.NodeAppAdvert.Lifetime, peerOptions.MaxClockSkew)));
// The node-app advert gossip: a node's own processes are collected and signed into one advert and published, adverts arrive
// over each authenticated peer session, and the node-app gateway serves the adverts it holds anonymously (SPEC section 17.7).
builder.Services.AddSingleton<NodeAppAdvertGossip>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<NodeAppAdvertGossip>());
builder.Services.AddSingleton<IRecordGossip>(sp => sp.GetRequiredService<NodeAppAdvertGossip>());
// The client protocol Jaw Service speaks: given to each WebSocket the node accepts, which then runs it until it closes.
builder.Services.AddSingleton<NodeAppClientHandler>();
// The anonymous node-app gateway opens Jaw Service envelopes that a forwarder carried to a node app, and the engine
// relays the node's answers back (SPEC section 17.11). Registered, so the engine can take it; started as a hosted
// service, so its endpoint comes up.
builder.Services.AddSingleton<NodeAppGateway>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<NodeAppGateway>());
builder.Services.AddHostedService<ProfileMaintenance>();
builder.Services.AddSingleton<PeerManager>();
// The node's onion address, discovered from its own hidden service at startup and taken from configuration, otherwise.
builder.Services.AddSingleton(onionOptions);
builder.Services.AddSingleton<TorService>();
builder.Services.AddSingleton<ITorProxy>(sp => sp.GetRequiredService<TorService>());
builder.Services.AddHostedService<TorHostedService>();
builder.Services.AddSingleton<OnionRouting>();
// Dials each endpoint kind over the carrier that actually works: plain WebSocket for an open one, SOCKS through Tor for an
// onion one.
builder.Services.AddSingleton<IPeerDialer>(sp => new WebSocketPeerDialer(
    sp.GetRequiredService<OnionRouting>(), dialOthers: EndpointScope.RecordFilter(builder.Configuration) is not null,
    // Cleartext endpoints are tolerated exactly when the local node allows insecure endpoints.
    tolerateCleartext: sp.GetRequiredService<LocalNode>().AllowInsecureEndpoints));
// The onion forwarder and its options.
builder.Services.AddSingleton(ForwardOptions.From(builder.Configuration));
builder.Services.AddSingleton<OnionForwarder>();
builder.Services.AddHostedService<SeedConnector>();
builder.Services.AddHostedService<PeerMaintenance>();
builder.Services.AddSingleton(StorageOptions.From(builder.Configuration));
builder.Services.AddSingleton<ChunkStore>();
builder.Services.AddSingleton<ChunkReplication>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<ChunkReplication>());
builder.Services.AddHostedService<StorageMaintenance>();
// Sits in front of every door a node has: which users and devices the node serves.
builder.Services.AddSingleton(ClientOptions.From(builder.Configuration));
builder.Services.AddSingleton<HomeUsers>();
builder.Services.AddSingleton<ClientEndpoint>();
// The handlers the client endpoint hands a session's requests to, besides those registered beside their stores.
builder.Services.AddSingleton<AccountClientHandler>();
builder.Services.AddSingleton<NodeClientHandler>();
builder.Services.AddSingleton<ReleaseClientHandler>();
builder.Services.AddSingleton<HandleClientHandler>();
builder.Services.AddSingleton<BotClientHandler>();
builder.Services.AddSingleton<RoomClientHandler>();
builder.Services.AddSingleton<MailboxClientHandler>();
builder.Services.AddSingleton<VoiceClientHandler>();
builder.Services.AddSingleton<ForwarderClientHandler>();
// Mailbox settings, read once from configuration.
builder.Services.AddSingleton(MailboxOptions.From(builder.Configuration));
// The runtime user settings, adjustable over the authenticated admin socket.
builder.Services.AddSingleton<MailboxSettings>();
builder.Services.AddSingleton<SessionSubscriptions>();
builder.Services.AddSingleton<SessionPushes>();
builder.Services.AddSingleton<Mailboxes>();
builder.Services.AddSingleton<MailboxIntake>();
builder.Services.AddSingleton<MailRouter>();
builder.Services.AddSingleton<PeerConnector>();
builder.Services.AddSingleton<MailboxForwarding>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<MailboxForwarding>());
var handleOptions = HandleOptions.From(builder.Configuration);
builder.Services.AddSingleton(handleOptions);
builder.Services.AddSingleton(sp => new Jaw.Core.Naming.HandleRegistry(
    new Jaw.Core.Naming.HandleRules(
        handleOptions.Difficulty,
        // Every stored claim costs a signature verification, so the local store is capped.
        builder.Configuration.GetValue("Jaw:MaxHandleClaims", 200_000)),
    sp.GetRequiredService<TimeProvider>(), peerOptions.MaxClockSkew));
builder.Services.AddSingleton<HandleWitness>();
builder.Services.AddSingleton<WitnessGossip>();
builder.Services.AddSingleton<HandleClaimGossip>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<HandleClaimGossip>());
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<WitnessGossip>());
builder.Services.AddSingleton<IRecordGossip>(sp => sp.GetRequiredService<HandleClaimGossip>());
builder.Services.AddSingleton<IRecordGossip>(sp => sp.GetRequiredService<WitnessGossip>());
builder.Services.AddSingleton<HandleMaintenance>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<HandleMaintenance>());
// The second name family on this node. Its registry, witness and maintenance are the machinery above, with
// a different key, a different name, and application-identifier rules.
builder.Services.AddSingleton<AppIdNames>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<AppIdNames>().Claims);
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<AppIdNames>().Statements);
builder.Services.AddSingleton<IRecordGossip>(sp => sp.GetRequiredService<AppIdNames>().Claims);
builder.Services.AddSingleton<IRecordGossip>(sp => sp.GetRequiredService<AppIdNames>().Statements);
builder.Services.AddHostedService(sp =>
{
    // The primary family's HandleMaintenance comes from its own DI registration. This second
    // instance is built by hand over the AppIdNames registry, witness and statements, so the two
    // families keep separate state.
    var names = sp.GetRequiredService<AppIdNames>();
    return new HandleMaintenance(names.Registry, names.Witness, names.Statements,
        sp.GetRequiredService<PeerManager>(), handleOptions, sp.GetRequiredService<TimeProvider>());
});
builder.Services.AddSingleton(RoomOptions.From(builder.Configuration));
builder.Services.AddSingleton<HistoryOptions>(HistoryOptions.From(builder.Configuration));
builder.Services.AddSingleton<IRoomHistoryStore>(sp => RoomHistoryStores.Create(
    sp.GetRequiredService<HistoryOptions>(), sp.GetRequiredService<NodeDataPaths>()));
builder.Services.AddSingleton<ObjectStore>();
// The rooms the store hosts, their headers and its refusals, kept across a restart.
builder.Services.AddSingleton<ObjectStoreState>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<ObjectStoreState>());
builder.Services.AddHostedService<RoomHistoryMaintenance>();
builder.Services.AddSingleton<RoomPurges>();
// How a room leaves the network, by its author rather than by its forwarders: a delete dies with its signature, an
// ownership document with the identity whose role it describes.
builder.Services.AddSingleton<RoomDeletes>();
builder.Services.AddSingleton<RoomOwnerships>();
builder.Services.AddSingleton<ObjectSync>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<ObjectSync>());
// How a node forwards rooms for clients.
builder.Services.AddSingleton<RoomForwarder>();
builder.Services.AddSingleton<TemporaryOptions>(TemporaryOptions.From(builder.Configuration));
builder.Services.AddSingleton<TemporaryStore>();
builder.Services.AddSingleton<TemporarySync>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<TemporarySync>());
builder.Services.AddSingleton<TemporaryClientHandler>();
builder.Services.AddHostedService<TemporarySweeper>();
// Chat timelines are hosted by the persistent node, whose handle witness and device lists are the records that decide who
// owns a timeline and which of their devices act for it. The timeline images live beside the chat records.
builder.Services.AddSingleton(TimelineOptions.From(builder.Configuration));
builder.Services.AddSingleton(sp =>
{
    var witness = sp.GetRequiredService<HandleWitness>();
    var devices = sp.GetRequiredService<RecordDirectory<Jaw.Core.Identity.UserId, Jaw.Core.Identity.DeviceList>>();
    var homeUsers = sp.GetRequiredService<HomeUsers>();
    return new TimelineStore(
        sp.GetRequiredService<TimelineOptions>(),
        holdsHandle: user => witness.Status(user.ToString(), 0) is
            { State: Jaw.Core.Naming.HandleState.Confirmed or Jaw.Core.Naming.HandleState.Locked
                or Jaw.Core.Naming.HandleState.Contested, Holder: { } owner }
            && owner.Id == user,
        devices: user => devices.TryGet(user, out var list) ? list : null,
        isLocal: homeUsers.Contains,
        time: sp.GetRequiredService<TimeProvider>(),
        directory: Path.Combine(sp.GetRequiredService<NodeDataPaths>().StateDirectory, "timelines"));
});
builder.Services.AddSingleton(sp => new TimelineImages(
    sp.GetRequiredService<TimelineOptions>(),
    Path.Combine(sp.GetRequiredService<NodeDataPaths>().DataDirectory, "timeline-images")));
builder.Services.AddSingleton<TimelineHosting>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<TimelineHosting>());
// Registered by type rather than forwarded from a separate singleton, so there is only the single
// IPeerProtocol instance of this class.
builder.Services.AddSingleton<IPeerProtocol, TimelinePeerProtocol>();
builder.Services.AddSingleton<TimelineClientHandler>();
// Which node hosts a timeline is election by rendezvous hashing over the pins (SPEC section 18.4.5).
builder.Services.AddSingleton<HostPlacement>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<HostPlacement>());
// The many-to-many transport. A node hosting a room stores its objects and gossips them; many-to-many traffic it cannot
// host it relays between the matching clients that arrived from different places.
builder.Services.AddSingleton<LiveRelay>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<LiveRelay>());
builder.Services.AddHostedService<ObjectSyncLoop>();
// Private file storage, pieces only, never whole files.
builder.Services.AddSingleton(FileStorageOptions.From(builder.Configuration));
builder.Services.AddSingleton<PieceStore>();
builder.Services.AddSingleton<PieceRequests>();
// Serving and requested transfers share the one peer protocol.
builder.Services.AddSingleton<FilePeerProtocol>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<FilePeerProtocol>());
builder.Services.AddSingleton<PieceFetcher>();
builder.Services.AddHostedService<FileMaintenance>();
builder.Services.AddSingleton<FileClientHandler>();
// What this node drives from its side of the protocol toward its host peers: which releases it submits. Clients set it
// over the authenticated admin socket.
builder.Services.AddSingleton<NodeSettings>();
builder.Services.AddSingleton(UpdateOptions.From(builder.Configuration));
builder.Services.AddSingleton<ReleaseStore>();
builder.Services.AddSingleton<ReleaseSync>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<ReleaseSync>());
builder.Services.AddHostedService<ReleaseAnnouncer>();
builder.Services.AddSingleton<NodeUpdater>();
builder.Services.AddSingleton<LinkMailboxes>();
// One entry per published listing; per listing id, so a seal's old record ages out beside the new one.
builder.Services.AddSingleton(sp => new RecordDirectory<
    Jaw.Core.Objects.SealedObjectId, Jaw.Core.Rooms.RoomListing>(
    builder.Configuration.GetValue("Jaw:MaxRoomListings", 50_000),
    new Jaw.Core.Records.RecordExpiry(
        sp.GetRequiredService<TimeProvider>(), ListingGossip.Lifetime, peerOptions.MaxClockSkew),
    l => sp.GetRequiredService<RoomOwnerships>().MayPublish(
        l, sp.GetRequiredService<RecordDirectory<
            Jaw.Core.Identity.UserId, Jaw.Core.Identity.DeviceList>>())));
builder.Services.AddSingleton<ListingGossip>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<ListingGossip>());
builder.Services.AddSingleton<IRecordGossip>(sp => sp.GetRequiredService<ListingGossip>());
builder.Services.AddSingleton<NodeOwners>();
// Voice: this node's operator switch and its bounds. Registered unconditionally, so the peer link can answer a voice
// frame with the honest refusal even on a node that never enabled voice.
var voiceOptions = VoiceOptions.From(builder.Configuration);
builder.Services.AddSingleton(voiceOptions);
// The call hosting and its question-answering arm exist only on a node configured to host them.
if (voiceOptions.Enabled)
{
    builder.Services.AddSingleton<VoiceHost>();
    // The hosted service resolves the VoiceHost singleton, so /ws/voice and the background loop
    // share one instance.
    builder.Services.AddHostedService(sp => sp.GetRequiredService<VoiceHost>());
    builder.Services.AddSingleton<CallSessions>();
}
// The arm that answers a device asking which voice gateways serve its channel.
builder.Services.AddSingleton<VoicePeerProtocol>();
builder.Services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<VoicePeerProtocol>());
// The switch for the room voice setting, which the probe and settings reads answer from.
builder.Services.AddSingleton<VoiceSettings>();
// What this node advertises: every feature, timelines only when enabled, and the voice features only while voice is
// on, with voice-tor-only when UDP is off. The voice settings feature is always offered.
builder.Services.AddSingleton(sp =>
{
    var timelinesOn = sp.GetRequiredService<TimelineOptions>().Enabled;
    var voice = sp.GetRequiredService<VoiceSettings>();
    var all = Jaw.Core.Protocol.NodeFeatures.All.Where(f => timelinesOn || f != "timelines").ToArray();
    // This is a delegate, not a fixed list, so the advertised set follows VoiceSettings as it is
    // switched at runtime. Timelines are filtered once at startup, since their option is read only
    // then.
    return new NodeFeatureSet(() => voiceOptions.Enabled && voice.Enabled
        ? [.. all, "voice", "voice-channels", "voice-join-proof", "voice-settings", "voice-tor",
            .. (voiceOptions.Udp ? Array.Empty<string>() : new[] { "voice-tor-only" })]
        : [.. all, "voice-settings"]);
});
// The pins a home node tries to reach when it has none of its own, so it can reach nodes that live there.
builder.Services.AddSingleton<Jaw.Server.Peers.BootstrapNodes>();
builder.Services.AddCors(o =>
{
    // Anything a browser may only look at: records, counts, advertised endpoints and service descriptions.
    // These carry no secrets, and every one of them is already handed to every client over WebSocket.
    o.AddPolicy("public-read", p => p.AllowAnyOrigin().WithMethods("GET"));
    // The offer/reply endpoints the browser-hosted link page is driven from. Still open to any origin, because the
    // page opens no socket of its own and writes nothing with the user's keys: it only shuttles one sealed blob between
    // the two sides of one link that already holds its 256-bit stream id.
    o.AddPolicy("link", p => p.AllowAnyOrigin().WithMethods("GET", "POST", "PUT"));
});
var app = builder.Build();
// Uptime for /api/node is counted from here, after the container is built, not from process start.
var startedAt = app.Services.GetRequiredService<TimeProvider>().GetUtcNow();
// Settings before anything connects: the first peer session needs a node registered from them.
app.Services.GetRequiredService<MailboxSettings>().Load();
// Warm the push buses so nothing is missed after a system restart.
app.Services.GetRequiredService<SessionPushes>();
// The forgotten boundary, the node clock and the removed cold-load set, before any maintenance loop starts: those loops
// drop every record their in-memory state names at or before the boundary, so a record still present on disk at that
// instant would enter this run's index unreached by any further drop, and a removed record the disk still holds would
// come back through that same door.
app.Services.GetRequiredService<NodeState>().Load();
// Settings before anything writes a release.
app.Services.GetRequiredService<NodeSettings>().Load();
// The node's own profile, before anything publishes it.
app.Services.GetRequiredService<LocalNodeProfile>().Load();
var forwarding = app.Services.GetRequiredService<ForwarderEngine>();
// Forwarded traffic is anonymous, so it is served only when the operator sets a forwarder public key (SPEC section 16.2).
forwarding.Use(app.Services.GetRequiredService<ForwarderOptions>());
forwarding.UseAdvertPublisher(advert => app.Services.GetRequiredService<NodeAppAdvertGossip>()
    .Publish([advert], app.Services.GetRequiredService<PeerManager>()));
// A forwarder's own application identifier claim is submitted exactly as the node's own claims are: into the same registry
// and onto the same gossip (SPEC section 17.4). Wired here because it is the assembly that holds both halves, so the engine
// reaches neither service directly.
forwarding.UseAppIdSubmitter(claim => app.Services.GetRequiredService<AppIdNames>().Claims.Submit(
    claim, app.Services.GetRequiredService<PeerManager>()));
// The node-app store before any advert goes out, so adverts carry the node apps already stored from a previous start.
app.Services.GetRequiredService<NodeAppStore>().Load();
// The rooms this node hosts and their headers, before anything syncs or posts to them.
app.Services.GetRequiredService<ObjectStoreState>().Load();
// The temporary rooms' store, before anything that enqueues to it comes up.
app.Services.GetRequiredService<TemporaryStore>().Load();
// The node record this process was configured with, before anything connects.
{
    var local = app.Services.GetRequiredService<LocalNode>();
    // The node's own record goes into the directory before any peer session opens, so exports,
    // lookups and gossip include it from the first exchange.
    app.Services.GetRequiredService<RecordDirectory<Jaw.Core.Identity.NodeId, Jaw.Core.Records.NodeRecord>>().Merge(local.Record);
}
// A home node launched by its parent installs a downloaded newer build on its way out, before anything is torn down
// (SPEC section 17.6). A home node that was not downloaded, or has nothing waiting, does nothing.
app.Services.GetRequiredService<NodeUpdater>().InstallWaitingAfterStart(app.Lifetime.ApplicationStopping);
app.UseWebSockets();
app.UseCors();
Jaw.Server.Web.NodePages.Map(app);
Jaw.Server.Voice.VoiceEndpoints.Map(app, voiceOptions);

// The node's public identity: key, fingerprint, version, name. Not secret.
app.MapGet("/api/node", (LocalNode node, PeerManager peers,
        RecordDirectory<Jaw.Core.Identity.NodeId, Jaw.Core.Records.NodeRecord> nodes,
        HomeUsers users, ClientOptions clientOptions, TimeProvider time, LocalNodeProfile profile,
        NodeFeatureSet features) =>
    new NodeInfo(
        node.Identity.Id.ToString(),
        node.Identity.Key.PublicKey.Fingerprint(),
        ProtocolVersion: 1,
        Software: $"jaw-server/{typeof(NodeInfo).Assembly.GetName().Version}",
        ConnectedPeers: peers.ConnectedPeers.Count,
        KnownNodes: nodes.Count,
        RegisteredUsers: users.Count,
        MaxUsers: clientOptions.MaxRegisteredUsers,
        UptimeSeconds: (long)(time.GetUtcNow() - startedAt).TotalSeconds,
        MinimumProtocolVersion: 1,
        // What the node will serve when asked (section 12.6.5).
        Features: features.Offered,
        // The node's display name and a signed reference to its picture.
        Name: profile.Current?.Name ?? "",
        Description: profile.Current?.Description ?? "",
        Picture: profile.Current?.Picture?.Name)).RequireCors("public-read");

// The node's own picture: exactly the bytes its signed profile names by hash, or nothing.
app.MapGet("/api/node/picture", (LocalNodeProfile profile, PictureStore pictures, HttpContext context) =>
    {
        var reference = profile.Current?.Picture;
        var bytes = reference is null ? null : pictures.Get(reference.Hash);
        // The picture is served only if its bytes parse as a known picture format. Its media type
        // comes from the bytes, not from any stored label, and nosniff keeps browsers from
        // guessing another type.
        var info = bytes is null ? null : Jaw.Core.Profiles.ProfilePicture.Inspect(bytes);
        if (info is null)
            return Results.NotFound();
        context.Response.Headers["X-Content-Type-Options"] = "nosniff";
        context.Response.Headers.CacheControl = "public, max-age=300";
        return Results.Bytes(bytes!, info.MediaType, enableRangeProcessing: false);
    })
    .RequireCors("public-read");

// Bootstrap export: the newest node records this node holds, as a bootstrap file.
app.MapGet("/api/nodes/export", (RecordDirectory<Jaw.Core.Identity.NodeId, Jaw.Core.Records.NodeRecord> nodes, TimeProvider time) =>
    {
        // Newest first, at most 1000 records.
        var page = nodes.All
            .OrderByDescending(static r => r.IssuedAt)
            .Take(BootstrapList.MaxNodes).ToArray();
        var bytes = new Jaw.Core.Records.BootstrapList(time.GetUtcNow(), page).Encode();
        return Results.File(bytes, "application/octet-stream", BootstrapList.FileName);
    })
    .RequireCors("public-read");

// The node profiles this node has kept, newest first. The bytes are for display only: a client checks each one's
// signature against the identity's key.
app.MapGet("/api/nodes/profiles", (RecordDirectory<
        Jaw.Core.Identity.NodeId, Jaw.Core.Profiles.NodeProfile> profiles) =>
    Results.Bytes(Jaw.Core.Profiles.NodeProfileList.Encode(
        profiles.All.OrderByDescending(static p => p.IssuedAt)), "application/octet-stream"))
    .RequireCors("public-read");

// Whether this node knows a node: itself, a connected peer, or one it holds a record for. A client reaches other nodes
// through one of its hosts (SPEC section 15.4.2), so it asks a node it does reach about the others.
app.MapGet("/api/nodes/{id}", (string id, LocalNode node,
        RecordDirectory<Jaw.Core.Identity.NodeId, Jaw.Core.Records.NodeRecord> nodes,
        PeerManager peers) =>
    {
        // A node id is the Base32 form of a 32-byte public key. Anything that fails to decode, or
        // decodes to another length, is 400 rather than 404.
        if (!Jaw.Core.Encoding.Base32.TryDecode(id, out var raw) || raw.Length != Jaw.Core.Crypto.PublicKey.Length)
            return Results.BadRequest();
        var target = new Jaw.Core.Identity.NodeId(new Jaw.Core.Crypto.PublicKey(raw));
        var self = target == node.Identity.Id;
        var connected = peers.ConnectedPeers.Any(p => p.PeerId == target);
        // A node counts as known when it is this node, a connected peer, or one held in the record
        // directory. Only an id matching none of these is 404, so the response's known flag is
        // always true.
        if (!self && !connected && !nodes.TryGet(target, out _))
            return Results.NotFound();
        return Results.Ok(new KnownNodeInfo(target.ToString(), true, connected, self));
    }).RequireCors("public-read");

// The node's own view of a handle: its state, holder and the witnesses backing it, as this node's registry sees it.
app.MapGet("/api/handles/{handle}", (string handle, HandleWitness witness, HandleOptions options) =>
    {
        var result = witness.Status(handle, options.Difficulty);
        return new HandleInfo(
            result.Handle, result.Problem, result.State.ToString().ToLowerInvariant(),
            result.State == Jaw.Core.Naming.HandleState.Free ? null : result.Holder?.Id.ToString(),
            result.Backing, result.Quorum, result.Witnesses, result.Difficulty);
    }).RequireCors("public-read");

// Rooms this node knows: its own listings and every room a pin holds, pinned ones first, then by members (section 18.4.3).
app.MapGet("/api/rooms", (ObjectStore rooms, NodeOwners owners) =>
    {
        var pins = owners.Pins;
        var pinned = pins.Select(p => p.Id.ToString()).ToHashSet();
        // DistinctBy keeps the first item per id, and the node's own listings come before the
        // pins, so a room in both is reported from its own listing while still marked pinned. The
        // ordering puts pinned rooms first, then the most members, and caps the list at 512.
        return rooms.Listings().Concat(pins).DistinctBy(l => l.Id.ToString())
            .OrderByDescending(l => pinned.Contains(l.Id.ToString())).ThenByDescending(l => l.Members).Take(Jaw.Core.Protocol.RoomMessages.MaxListings)
            .Select(l => new RoomInfo(l.Id.ToString(), l.Name, l.Topic,
                l.Kind == Jaw.Core.Rooms.RoomKind.MultiChannel ? "multi" : "single", l.Members,
                pinned.Contains(l.Id.ToString())));
    }).RequireCors("public-read");

// The browser-hosted link page (SPEC section 17.9) drives the MailboxInvite ceremony here. `offer` is the node-to-phone
// SealedObject: the page reads it where the phone cannot (no socket to the device's node), then carries it to the node
// the user named. `reply` is the phone's phone-to-node SealedObject back. One blob in, one blob out, overwritten per
// link, so the total held is bounded (Jaw.Server.Clients.LinkMailboxes).
app.MapPost("/api/link/{id}/offer", async (string id, HttpRequest request, LinkMailboxes links) =>
        await ReadLimitedAsync(request, 4096) is { } blob && links.PostOffer(id, blob) ? Results.Ok() : Results.Conflict())
    .RequireCors("link");
app.MapGet("/api/link/{id}/offer", (string id, LinkMailboxes links) =>
        links.Offer(id) is { } blob ? Results.Bytes(blob, "application/octet-stream") : Results.NotFound())
    .RequireCors("link");
app.MapPut("/api/link/{id}/reply", async (string id, HttpRequest request, LinkMailboxes links) =>
        await ReadLimitedAsync(request, 8 * 1024 * 1024) is { } blob && links.PostReply(id, blob) ? Results.Ok() : Results.Conflict())
    .RequireCors("link");
app.MapGet("/api/link/{id}/reply", (string id, LinkMailboxes links) =>
        links.Reply(id) is { } blob ? Results.Bytes(blob, "application/octet-stream") : Results.NotFound())
    .RequireCors("link");

// Room search: local directory only. Same rules as the client, for browsers.
app.MapGet("/api/rooms/search", (string? q, RecordDirectory<Jaw.Core.Objects.SealedObjectId, Jaw.Core.Rooms.RoomListing> listings) =>
    Jaw.Core.Protocol.RoomMessages.Search(listings.All, q ?? "", Jaw.Core.Protocol.RoomMessages.MaxSearchResults)
        .Select(l => new RoomSearchResult(l.Id.ToString(), l.Name, l.Topic, l.Description, l.Tags,
            l.Kind == Jaw.Core.Rooms.RoomKind.MultiChannel ? "multi" : "single", l.Members)))
    .RequireCors("public-read");

// The public bot directory: what each bot says about itself, kept by the network so people can find bots and their
// commands. Nothing in it is vouched for or installable from it.
app.MapGet("/api/bots", (string? q, BotDirectory bots) =>
        bots.Search(q).Select(b => new BotInfo(b.Id.ToString(), b.Name, b.Description, b.Developer, b.Homepage,
            b.Tags, Jaw.Core.Bots.PermissionWords.Describe(b.RequestedPermissions),
            [.. b.Commands.Select(c => new BotCommandInfo(c.Name, c.Description))])))
    .RequireCors("public-read");

// Software releases this node serves: the current one per product.
app.MapGet("/api/releases", (Jaw.Server.Updates.ReleaseStore releases) =>
        releases.LatestPerProduct().Select(p => releases.Get(p.Key, p.Value).Manifest)
            .Select(m => new ReleaseInfo(m.Product, m.Version, m.Release, m.ReleasedAt, m.Notes,
                [.. m.Files.Select(f => f.Name)])))
    .RequireCors("public-read");
// Submitting a signed release bundle to this node (SPEC section 17.6).
app.MapPost("/api/releases", async (HttpContext context, Jaw.Server.Updates.ReleaseStore releases) =>
{
    using var body = new System.IO.MemoryStream();
    await context.Request.Body.CopyToAsync(body, context.RequestAborted);
    // Bundles over 81920 bytes are refused with the same "refused" shape as a malformed one, so
    // clients have a single error format to handle.
    if (body.Length > Jaw.Core.Updates.ReleaseBundle.MaxEncodedLength)
        return Results.BadRequest(new ReleasePublishResult("refused", "Bundle too large.", []));
    Jaw.Core.Updates.ReleaseBundle bundle;
    try
    {
        bundle = Jaw.Core.Updates.ReleaseBundle.Decode(body.ToArray());
    }
    catch (System.FormatException)
    {
        return Results.BadRequest(new ReleasePublishResult("refused", "Not a release bundle.", []));
    }
    // Begin sorts the bundle into one of three outcomes. A duplicate of a stored release counts as
    // success ("complete"), so resubmitting is harmless.
    var (accept, reason) = releases.Begin(bundle);
    return accept switch
    {
        Jaw.Server.Updates.ReleaseAccept.AlreadyHave => Results.Ok(new ReleasePublishResult("complete", "", [])),
        Jaw.Server.Updates.ReleaseAccept.Refused => Results.BadRequest(new ReleasePublishResult("refused", reason, [])),
        // The response names the files the node still wants.
        _ => Results.Ok(new ReleasePublishResult("receiving", "", NextWanted(releases, bundle)))
    };
});
// One requested file over HTTP, outside the gossip size cap so the file may be larger than a gossip message. Only
// the file the node is waiting for is accepted, against its bytes and size from the signed manifest, so delivery
// cannot be abused to stuff arbitrary bytes into the store.
app.MapPut("/api/releases/{product}/{release}/{file:int}",
    async (string product, ulong release, int file, HttpContext context, Jaw.Server.Updates.ReleaseStore releases) =>
    {
        var wanted = releases.Next(product, release);
        // HTTP delivery takes only a whole file from its start. A transfer that stopped partway
        // (Offset above 0), or a file other than the awaited one, gets 409 so bytes can never land
        // at the wrong position.
        if (wanted is null || wanted.File != file || wanted.Offset != 0)
            return Results.Conflict(new ReleasePublishResult("refused", "That file isn't expected now.", []));
        // Next returned non-null, so a receiving entry exists for this release and the
        // null-forgiving access holds.
        var expected = releases.Receiving(product, release)!.Manifest.Files[file];
        // The app-wide request body limit defaults to 30 MB; this route accepts exactly the file's signed size.
        var limits = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        // The limit can only be changed before the body is read. Once it is read-only, the
        // app-wide limit stays in force.
        if (limits is { IsReadOnly: false })
            limits.MaxRequestBodySize = expected.Size;
        if (!await releases.WriteFileAsync(product, release, file, context.Request.Body, context.RequestAborted))
            return Results.BadRequest(new ReleasePublishResult("refused", "The file didn't match the signed manifest.", []));
        // Get returns a release only once every file is stored. Until then the answer lists what
        // is still wanted, and an empty list means nothing is being received any more.
        return releases.Get(product, release) is null
            ? Results.Ok(new ReleasePublishResult("receiving", "",
                releases.Receiving(product, release) is { } receiving ? NextWanted(releases, receiving) : []))
            : Results.Ok(new ReleasePublishResult("complete", "", []));
    });

// WebSocket endpoint for peer nodes: the encrypted peer protocol runs over it.
app.Map("/ws/peer", async (HttpContext context, PeerManager peers, Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
        return Results.BadRequest("WebSocket required.");

    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    // The linked source is disposed when the request ends, which detaches it from
    // ApplicationStopping, so long-lived node shutdown tokens do not keep a registration per past
    // session.
    using var ending = RequestOrShutdown(context, lifetime);
    await peers.RunSessionAsync(socket, Jaw.Core.Protocol.HandshakeRole.Responder, cancellationToken: ending.Token);
    return Results.Empty;
});

// WebSocket endpoint for clients. Encryption is the client's choice, per envelope, so one endpoint serves both.
app.Map("/ws/client", async (HttpContext context, Jaw.Server.Clients.ClientEndpoint clients, Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
        return Results.BadRequest("WebSocket required.");
    // Counts a socket from admission to close, so even a lost handshake cannot leak the place it held (SPEC section 18.4.9).
    // Tor hands the onion service's clients to the same loopback listener with no forwarding header
    // of its own, so on a node offering one the header would be the client's own word.
    var source = Jaw.Server.Clients.ClientAdmission.SourceOf(context.Connection.RemoteIpAddress,
        onionOptions.Hosts ? null : context.Request.Headers["X-Forwarded-For"].ToString());
    // The admission slot is taken before the upgrade, and the using declarations are disposed in
    // reverse order (token, then socket, then place). The slot is therefore freed only after the
    // socket is closed, even when the handshake or RunAsync throws.
    using var place = clients.TryAdmit(source);
    if (place is null)
        return Results.StatusCode(StatusCodes.Status429TooManyRequests);
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    using var ending = RequestOrShutdown(context, lifetime);
    await clients.RunAsync(socket, ending.Token);
    return Results.Empty;
});

// The voice port (SPEC section 18.5.3): one WebSocket per device in a voice channel. The `p` query string names the device's
// own participant tag, so a device that streams a second camera can attach a second socket under a tag of its own
// (SPEC section 18.5.4). Refused when this node hosts no calls, or when the tag cannot attach.
app.Map("/ws/voice", async (HttpContext context, IServiceProvider services, Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime) =>
{
    // GetService, not GetRequiredService: VoiceHost is registered only when voiceOptions.Enabled,
    // so on other nodes this is null and the route answers 404.
    var voice = services.GetService<VoiceHost>();
    if (voice is null || !services.GetRequiredService<VoiceSettings>().Enabled)
        return Results.NotFound();
    if (!context.WebSockets.IsWebSocketRequest)
        return Results.BadRequest("WebSocket required.");
    var participant = context.Request.Query["p"].ToString();
    // A participant tag must be 1 to 64 characters and must be accepted by the host before the
    // socket is upgraded, so a refused tag never costs an accepted WebSocket.
    if (participant.Length is > 64 or 0 || !voice.CanAttach(participant))
        return Results.NotFound();
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    using var ending = RequestOrShutdown(context, lifetime);
    await voice.RunWebSocketAsync(socket, participant, ending.Token);
    return Results.Empty;
});

// The forwarding endpoint: the onion forwarder handles the request until it ends or the node stops.
app.Map("/ws/forward", async (HttpContext context, Jaw.Server.Tor.OnionForwarder forwarder,
    Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime) =>
{
    // The forwarder returns its own result, so unlike the other socket routes there is no
    // WebSocket check or Results.Empty here.
    using var ending = RequestOrShutdown(context, lifetime);
    return await forwarder.HandleAsync(context, ending.Token);
});

app.Run();

public partial class Program
{
    // A request body of at most max bytes, or null when it is longer.
    internal static async System.Threading.Tasks.Task<byte[]?> ReadLimitedAsync(HttpRequest request, int max)
    {
        using var buffer = new System.IO.MemoryStream();
        var chunk = new byte[16 * 1024];
        // The request-aborted token ends the read when the client goes away; the loop stops only
        // at end of body (a read of 0).
        for (int count; (count = await request.Body.ReadAsync(chunk, request.HttpContext.RequestAborted)) > 0;)
        {
            // The size is checked before the chunk is written, so the buffer never grows past max.
            // With max 4096, 4000 bytes held and a 16 KB read arriving, the request returns null
            // and the caller answers 409 Conflict rather than keeping a cut-down blob.
            if (buffer.Length + count > max) return null;
            buffer.Write(chunk, 0, count);
        }
        return buffer.ToArray();
    }

    // The files of a release this node still wants: from the one it is waiting for to the last, or none.
    internal static int[] NextWanted(Jaw.Server.Updates.ReleaseStore releases, Jaw.Core.Updates.ReleaseBundle bundle)
    {
        var wanted = releases.Next(bundle.Manifest.Product, bundle.Manifest.Release);
        return wanted is null
            ? []
            : [.. Enumerable.Range(wanted.File, bundle.Manifest.Files.Count - wanted.File)];
    }

    // Ends when the request is aborted or the node stops.
    internal static CancellationTokenSource RequestOrShutdown(
        HttpContext context, Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime) =>
        CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, lifetime.ApplicationStopping);
}
