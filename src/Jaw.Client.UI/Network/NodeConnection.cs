using System.Buffers;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using Jaw.Client.UI.Identity;
using Jaw.Core.Bots;
using Jaw.Core.Crypto;
using Jaw.Core.Forwarding;
using Jaw.Core.Identity;
using Jaw.Core.Naming;
using Jaw.Core.Timelines;
using Jaw.Core.NodeApps;
using Jaw.Core.Objects;
using Jaw.Core.Profiles;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Core.Rooms;
using Jaw.Core.Updates;
using Jaw.Core.Voice;

namespace Jaw.Client.UI.Network;

/// <summary>
/// The connection from this client to its chosen <em>home</em> node (spec §3.5, §5): the client end of
/// the socket, speaking no server protocols — only the client handshake, then requests the node
/// answers.
///
/// Every request is one frame out, one frame back, matched by its request id; pushed frames (mailbox
/// deliveries, room items) come back unanswered and are routed to handlers. Everything a node returns
/// here is signed by someone else and checked before anything trusts it.
///
/// <para>Transport: an <see cref="IWebSocketConnector"/>, dependency-injected and replaceable.</para>
/// </summary>
public sealed class NodeConnection : IAsyncDisposable
{
    /// <summary>The default timeout for one request; node operations (placement searches, reachability
    /// flows) legitimately take a while.</summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    private IWebSocketConnector connector;
    /// <summary>
    /// Shared by requesting callers and the read loop, keyed by request id. Entries exist only
    /// while a request waits.
    /// </summary>
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<Frame>> _pending = new();
    /// <summary>
    /// One permit: at most one frame is being written to the socket at any moment.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private WebSocket? _socket;
    private CancellationTokenSource? _receiveStop;
    /// <summary>
    /// Last id handed out. It is read and advanced only through Interlocked.
    /// </summary>
    private int _nextRequestId;
    /// <summary>
    /// Set only after a successful handshake. Keep-alives and proven channel joins depend on it.
    /// </summary>
    private LocalDevice? _device;
    /// <summary>
    /// The cap on remote lookups per profiles answer in GetProfilesAsync.
    /// </summary>
    private const int MaxProfileLookups = 16;

    public NodeConnection(IWebSocketConnector connector, IDeviceListStore? deviceListStore = null,
        IKnownNodeStore? knownNodeStore = null)
    {
        this.connector = connector;
        this.deviceListStore = deviceListStore;
        this.knownNodeStore = knownNodeStore;
        // The node's features start as the baseline set with ordinal comparison, so "Files" and
        // "files" are different features. Each connect and SetVoiceSettingsAsync replace this
        // set with what the node advertises.
        Features = new HashSet<string>(NodeFeatures.Baseline, StringComparer.Ordinal);
    }

    /// <summary>Node addresses this client has seen versioned descriptors for, by claimed id (spec
    /// §3.4) — a fresh descriptor replaces an older one, and routing prefers the highest version.</summary>
    public KnownNodeMemory KnownNodes { get; } = new(maxAddresses: 500);

    /// <summary>The node changed underneath this client (a connection wasn't resumed): set until the
    /// person answers the recovery prompt, so no action runs against an identity nobody chose.</summary>
    public NodeChange? NodeChanged { get; private set; }

    /// <summary>
    /// The newest device lists remembered from lookups (spec §4.8): whenever a lookup answers with
    /// one that's newer than what's remembered, the new one is remembered and this changes.
    /// Because they're arbitrary values (names, sequences, certificates) and not tamper-evident,
    /// <see cref="LookupAsync"/> filters every answer through this memory — an answer can never
    /// replace a list a client has already seen (<see cref="DeviceListMemory"/>).
    /// </summary>
    public DeviceListMemory DeviceLists { get; } = new(maxUsers: 5000);

    /// <summary>
    /// The lowest claim-proof difficulty this client accepts for a handle a node answers with
    /// (spec §8.2): <see cref="QueryHandleAsync"/>, <see cref="SearchHandlesAsync"/> and
    /// <see cref="LookupAppIdAsync"/> refuse answers below it. Settable so a testnet can lower it.
    /// </summary>
    public int MinimumHandleDifficulty { get; set; } = 10;

    /// <summary>Where this account's remembered device lists live between runs (null: memory only).</summary>
    private IDeviceListStore? deviceListStore;
    /// <summary>Where this account's remembered nodes live between runs (null: memory only).</summary>
    private IKnownNodeStore? knownNodeStore;
    /// <summary>
    /// The account whose remembered memory is loaded. It stays null until the first successful
    /// connect, and saves do nothing while it is null.
    /// </summary>
    private UserId? _memoryOwner;

    /// <summary>Fires when this connection's state visibly changes. Fired on whatever thread the
    /// change arrives on (NodeSessions is the UI's handler).</summary>
    public event Action? Changed;

    /// <summary>Current connection state.</summary>
    public ConnectionState State { get; private set; } = ConnectionState.Disconnected;

    /// <summary>The node's record, once handshaken; identity verified against its certificate.</summary>
    public NodeRecord? Node { get; private set; }

    /// <summary>The node address connected to.</summary>
    public Uri? Endpoint { get; private set; }

    /// <summary>The transport this connection uses to open its socket.</summary>
    public IWebSocketConnector Connector => connector;

    /// <summary>Message after a failure.</summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Parses a user-typed node address: a plain <c>host:port</c> gets a transport scheme guessed
    /// (<c>wss://</c> for real hosts, <c>ws://</c> for an onion or loopback — transport encryption
    /// adds nothing under an overlay's own end-to-end encryption); the express form is
    /// <c>wss://host/ws/client</c>. Scheme <c>http</c>/<c>https</c> are accepted as aliases and the
    /// path is always the client transport's fixed one (spec §10.6). Relative addresses are rejected
    /// (there's no base to resolve against).
    /// </summary>
    public static bool TryParseAddress(string address, out Uri? endpoint)
    {
        endpoint = null;
        if (string.IsNullOrWhiteSpace(address)) return false;
        string normalized = address.Trim();
        if (!normalized.Contains("://", StringComparison.Ordinal))
        {
            // Splitting on both '/' and ':' isolates the host from a port or path:
            // "localhost:5000/x" gives "localhost".
            var host = normalized.Split('/', ':')[0];
            bool loopback = host is "localhost" or "127.0.0.1" or "[::1]";
            normalized = (loopback || OnionAddress.IsOnionHost(host) ? "ws://" : "wss://") + normalized;
        }
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var parsed)) return false;
        // http maps to ws and https to wss. Any other scheme, such as ftp, is refused.
        var scheme = parsed.Scheme switch { "http" or "ws" => "ws", "https" or "wss" => "wss", _ => null };
        if (scheme is null) return false;
        // The port is kept. Path and query are replaced, so whatever path the person typed is
        // ignored.
        endpoint = new UriBuilder(parsed) { Scheme = scheme, Path = "/ws/client", Query = "" }.Uri;
        return true;
    }

    /// <summary>
    /// Opens the transport and runs the client handshake (spec §20.6): sends the client hello, reads
    /// the node's certificate + finish, verifies the signature — and the expected node, if given
    /// (silent skips are a detectable hostile signal, §20.7). Then sends a device-auth answer proving
    /// the device key; the node refuses the register of a device until a device list names it.
    /// </summary>
    public Task<bool> ConnectAsync(Uri endpoint, LocalDevice device,
        NodeId? expectedNode = null, CancellationToken cancellationToken = default) =>
        ConnectCoreAsync(endpoint, device, expectedNode, accepting: false, cancellationToken);

    /// <summary>
    /// Answers the connection-changed prompt (spec §8.6) with the node now at the address: signs the
    /// new node's challenge like any connection, then — only after the proof succeeded — replaces
    /// the remembered Node and returns whether the new connection went through. A different answer
    /// still stops and re-prompts.
    /// </summary>
    public Task<bool> AcceptNodeChangeAsync(LocalDevice device, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Without a pending prompt, nothing connects and the result is false.
        if (NodeChanged is not { } change) return Task.FromResult(false);
        // The node that answered in the prompt is the expected node, so the accepting connection
        // fails if yet another node answers.
        return ConnectCoreAsync(change.Endpoint, device, change.Answered, accepting: true,
            cancellationToken);
    }

    /// <summary>Declines the prompt consciously: nothing is kept, the recorded node stays.</summary>
    public void DismissNodeChange()
    {
        NodeChanged = null;
        Changed?.Invoke();
    }

    private async Task<bool> ConnectCoreAsync(Uri endpoint, LocalDevice device,
        NodeId? expectedNode, bool accepting, CancellationToken cancellationToken)
    {
        // Any earlier connection is torn down first, so its read loop, timer and pending requests
        // can't outlive the switch to a new endpoint.
        await DisconnectAsync();
        Endpoint = endpoint;
        // An earlier prompt is cleared here, so only a change found on this attempt can be
        // reported.
        NodeChanged = null;
        SetState(ConnectionState.Connecting, null);
        try
        {
            // Everything the client SAYS in the handshake calls for new state nothing is committed
            // for until the proof succeeds (spec §8.6): the nonce is drawn now, but the node is
            // only recorded into the known-node memory once it proved genuine — a failed or
            // abandoned connection leaves the memory exactly as it was, and a changed-node answer
            // replaces the remembered node only when it proved out.
            var clientHello = ClientHandshake.CreateHello(out var clientNonce);
            // The socket is stored before the first send, because SendAsync and
            // ReceiveExpectedAsync both read the field.
            var socket = await connector.ConnectAsync(endpoint, cancellationToken);
            _socket = socket;
            await SendAsync(clientHello, cancellationToken);

            var nodeHello = await ReceiveExpectedAsync(FrameType.ClientHello, cancellationToken);
            var node = NodeRecord.Decode(nodeHello.Body);
            // The identity comparison runs before the signature check. A node that isn't the
            // expected one is refused even if its record is validly signed.
            if (expectedNode is not null && node.Id != expectedNode)
                throw new HandshakeException("The node's identity doesn't match what's expected.");
            if (!node.VerifySignature())
                throw new HandshakeException("The node's record doesn't check out.");

            var finish = await ReceiveExpectedAsync(FrameType.ClientAuth, cancellationToken);
            // The challenge is verified against THIS node's key from the start, so a signature from one
            // identity can never stand in for another's challenge.
            ClientHandshake.VerifyNode(nodeHello.Body, finish.Body, node.Id.Key, clientHello.Body);
            // Every device answers the device-auth hello: the account's first device and a linked one
            // alike hold a keypair and a device certificate. Its proof is signed with the device key and
            // bound to this node's key and this connection's client nonce, so it can't be replayed to
            // another node or on another connection.
            var authHello = await ReceiveExpectedAsync(FrameType.DeviceAuthHello, cancellationToken);
            // Decoded only so a malformed hello fails with a FormatException. Its contents are
            // not used.
            DeviceAuthHello.Decode(authHello.Body);   // frame sanity; the finish carries only the signature
            var clientFinish = DeviceAuthFinish.Create(device.DeviceKey, node.Id.Key, clientNonce).Encode();
            await SendAsync(new Frame(FrameType.ClientAuth, 0, clientFinish), cancellationToken);

            // A different node proving itself at an address this account remembers is a change the
            // person answers (spec §8.6); the account's memory is loaded first to know.
            await LoadMemoryAsync(device.UserId);
            if (KnownNodes.Get(KnownNodeMemory.AddressOf(endpoint)) is { } known && known != node.Id)
                NodeChanged = new NodeChange(endpoint, known, node.Id);
            if (!accepting && NodeChanged is { } change)
            {
                return await StopForChangeAsync(change);
            }
            // Nothing below runs unless the whole handshake succeeded. A failure leaves the
            // device, the remembered memory and Node exactly as they were.
            _device = device;
            // The account's memory must be loaded before the node is remembered. Otherwise the
            // save below would write into, or skip, the wrong account's store.
            await LoadMemoryAsync(device.UserId);
            // The node is recorded at this address only now, after it proved its key.
            KnownNodes.Remember(KnownNodeMemory.AddressOf(endpoint), node.Id);
            await SaveKnownNodesAsync();
            // Node is set before the read loop and the Connected state, so Changed handlers and
            // incoming pushes see the verified record.
            Node = node;
            _receiveStop = new CancellationTokenSource();
            // The loop is started without being awaited. It reports its own end through SetState,
            // and the exceptions it filters are absorbed inside it.
            _ = ReceiveLoopAsync(socket, _receiveStop.Token);
            // The node advertises its optional features right after the handshake (spec §20.6); a
            // node that names none has the baseline.
            Features = (await RequestAsync(new Frame(FrameType.GetFeatures, 0, []))).Features
                       ?? new HashSet<string>(NodeFeatures.Baseline, StringComparer.Ordinal);
            SetState(ConnectionState.Connected, null);
            return true;
        }
        catch (Exception ex) when (ex is WebSocketException or HandshakeException or AccountChangedException
                                        or FormatException or OperationCanceledException or IOException
                                        or System.Security.Authentication.AuthenticationException
                                        or ObjectDisposedException or InvalidOperationException)
        {
            // The change is kept across the DisconnectAsync below, which never clears NodeChanged.
            // The prompt can then show both nodes.
            if (ex is AccountChangedException changed)
                NodeChanged = changed.Change;   // a freshly opened socket — no memory to protect
            await DisconnectAsync();
            // Only the exception types listed above become a Failed state. Any other exception
            // propagates to the caller with the connection left as it was at the throw.
            SetState(ConnectionState.Failed, ex.Message);
            return false;
        }
    }

    /// <summary>The node's advertised optional features (spec §20.6).</summary>
    public IReadOnlySet<string> Features { get; private set; }

    /// <summary>Whether the node advertised an optional feature.</summary>
    public bool Supports(string feature) => Features.Contains(feature);

    /// <summary>
    /// Says this device is still there (spec §4.4): signs a freshness declaration under the device
    /// identity and sends it as a plain request. Failures are non-fatal for the caller — a missed
    /// declaration just looks like silence, which quiet dormancy already tolerates (§4.10.3). Nothing
    /// is sent on a node that doesn't advertise expiry support, or when there's no
    /// identity certificate to prove the device is still linked to the account.
    /// </summary>
    public async Task<NodeReply> KeepAliveAsync(LocalDevice device, DeviceList? known)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Nothing to declare without a certificate for the EXACT key on this connection (spec §4.4) —
        // an account the device just registered (KnownRemotely, device-only), a device with no identity
        // (anonymous disclosure), or any other run that holds no certificate of its own.
        if (!Supports("account-expiry")) return new NodeReply(ClientStatus.Ok, "This node doesn't expire accounts.");
        var now = DateTimeOffset.UtcNow;
        // Prefer the identity track; for a device that never got link credit the co-signed register
        // certificate still proves it's on the account's list.
        var cert = !device.HasIdentity
            ? known?.Devices.FirstOrDefault(c => c.DeviceKey == device.DeviceKey.PublicKey)
            : device.Certificate(now);
        if (cert is null) return new NodeReply(ClientStatus.BadRequest,
            "This device isn't on the account's device list.");
        // The same instant is used for choosing the certificate and for signing the declaration.
        return await RequestAsync(new Frame(FrameType.KeepAlive, 0,
            AccountAlive.Create(device.DeviceKey, cert, now).Encode()));
    }

    /// <summary>A long-running connection declares liveness at most daily (spec §4.4).</summary>
    private ITimer? _keepAlive;

    private void StartKeepAlive()
    {
        // An earlier timer is disposed, so registering again replaces the timer instead of
        // stacking a second one.
        _keepAlive?.Dispose();
        // The due time and the period are both AccountExpiry.KeepAliveEvery. The first declaration
        // goes out one full period after registering, not at once.
        _keepAlive = TimeProvider.System.CreateTimer(
            _ => _ = DailyKeepAliveAsync(), null, AccountExpiry.KeepAliveEvery, AccountExpiry.KeepAliveEvery);
    }

    private async Task DailyKeepAliveAsync()
    {
        try
        {
            // Runs only while Registered. After a disconnect, State is no longer Registered and
            // the tick does nothing.
            if (_device is { } device && State == ConnectionState.Registered)
            {
                // The device list comes through LookupAsync, so it has already been filtered
                // through the remembered memory. A failed lookup passes null, and KeepAliveAsync
                // then finds no certificate for a device without an identity.
                var known = (await LookupAsync(device.UserId)).Lookup?.Devices;
                await KeepAliveAsync(device, known);
            }
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Registers this device's account with the node (spec §8): the user record plus the first
    /// device list.</summary>
    public async Task<NodeReply> RegisterAsync(UserRecord user, DeviceList devices)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(devices);
        var reply = await RequestAsync(new Frame(FrameType.Register, 0,
            ClientMessages.Encode(new ClientMessages.Register(user, devices))));
        if (reply.Ok)
        {
            // State, timer and memory change only on an Ok reply. A refused register leaves the
            // connection as it was.
            SetState(ConnectionState.Registered, null);
            // The keep-alive timer starts only after a successful register. DailyKeepAliveAsync
            // also checks for the Registered state, which this method sets.
            StartKeepAlive();
            // Awaited, so the device list is persisted before the caller sees the register's
            // result.
            await RememberAsync(devices.Id, devices);   // a node that stores what it accepted may not echo it
        }
        return reply;
    }

    /// <summary>
    /// Asks the node about one account (spec §8, §20.4.1) and verifies the user record and device list
    /// against the user id before reporting a clean hit. <see cref="NodeReply.StaleDevices"/> says
    /// whether the served list was older than what this client has already seen (replays can't be told
    /// from fresh lists; only change detection catches rollback — §8.6).
    /// </summary>
    public async Task<NodeReply> LookupAsync(UserId user)
    {
        ArgumentNullException.ThrowIfNull(user);
        var reply = await RequestAsync(new Frame(FrameType.Lookup, 0,
            ClientMessages.Encode(new ClientMessages.Lookup(user))));
        if (reply.Lookup is not { } result) return reply;
        // The device list is arbitrary signed data — what a node serves can replace nothing (§4.8),
        // so the answer is always filtered through what's remembered, and a strictly newer list is
        // both remembered (persisted) and applied (spec §8.2).
        var rememberedSequence = DeviceLists.SequenceOf(user);
        var stale = false;
        var filtered = DeviceLists.Filter(user, result.Devices, out stale);
        if (DeviceLists.SequenceOf(user) != rememberedSequence) await SaveDeviceListsAsync();
        // The caller gets the filtered list, never the raw one the node served. StaleDevices is
        // whatever Filter reported through the out parameter.
        return reply with { Lookup = result with { Devices = filtered }, StaleDevices = stale };
    }

    /// <summary>Remembers a fresh list from a register (same monotonicity rule as a lookup (§4.8)).
    /// Async for the caller's invariant (§12.13.5) — the remember persists, so awaiting it keeps
    /// the register queued on the store task behind the remember, never before it.</summary>
    private async Task RememberAsync(UserId user, DeviceList devices)
    {
        // Same rule as LookupAsync. The filtered result is discarded, because only the remembering
        // matters here.
        var rememberedSequence = DeviceLists.SequenceOf(user);
        var stale = false;
        DeviceLists.Filter(user, devices, out stale);
        if (DeviceLists.SequenceOf(user) != rememberedSequence) await SaveDeviceListsAsync();
    }

    private async Task SaveKnownNodesAsync()
    {
        // Nothing is saved without a store or before an account's memory has been loaded.
        // _memoryOwner is set only by a successful connect.
        if (knownNodeStore is not { } store || _memoryOwner is not { } account) return;
        await store.SaveAsync(account, KnownNodes.Export());
    }

    private async Task SaveDeviceListsAsync()
    {
        if (deviceListStore is not { } store || _memoryOwner is not { } account) return;
        await store.SaveAsync(account,
            DeviceLists.Export([account]));
    }

    // ---- Names (spec §8.2) ------------------------------------------------

    /// <summary>
    /// Claims a handle (spec §8.2): the node judges only whether the proof checks out — whether the
    /// claim beats the current holder (claim weight then earliest proof validity) is checked by the
    /// asker under whatever rule its name family uses,
    /// since the node doesn't hold the current claim and self-reported validity (§8.7) is no proof.
    /// </summary>
    public Task<NodeReply> ClaimHandleAsync(HandleClaim claim)
    {
        ArgumentNullException.ThrowIfNull(claim);
        return RequestAsync(new Frame(FrameType.ClaimHandle, 0, claim.Encode()));
    }

    /// <summary>
    /// Asks about a handle (spec §8.2) and verifies the answer before trusting it: a held answer
    /// must carry a holder whose claim the proof binds and probability-one admission (the ceiling is
    /// a routing preference over an established answer — claims and names only, §8.2); a moderation
    /// answer is taken at the node's word (it names no basis). Apps resolve names via § 17.9.
    /// </summary>
    public async Task<NodeReply> QueryHandleAsync(string handle)
    {
        var reply = await RequestAsync(new Frame(FrameType.QueryHandle, 0,
            HandleMessages.Encode(new HandleMessages.Query(handle))));
        // Only an answer that carries a handle result is checked. A reply without one, such as a
        // refusal, passes through unchanged.
        return reply.Handle is { } result && !HandleMessages.Verify(result, MinimumHandleDifficulty)
            // A below-ceiling answer is not an answer THIS client accepts.
            ? new NodeReply(ClientStatus.BadRequest, "The node's answer about this handle didn't check out.")
            : reply;
    }

    /// <summary>Searches claimed names by their shared prefix (spec §8.2, §20.4.2). Node support
    /// is negotiated, owner rules applied, and each match verified before being returned.</summary>
    public async Task<IReadOnlyList<HandleMessages.Result>> SearchHandlesAsync(string prefix)
    {
        // No request is sent for a prefix that normalizes to fewer than two characters, or to a
        // node without handle-search.
        if (!Supports("handle-search") ||
            HandleMessages.SearchPrefix(prefix).Length < 2)
            return [];
        var reply = await RequestAsync(new Frame(FrameType.SearchHandles, 0,
            HandleMessages.Encode(new HandleMessages.Query(prefix))));
        // Only held or grace-period names with a holder whose claim verifies at the client's
        // minimum difficulty survive. A node can't pad the list with unverified rows.
        return [.. (reply.Handles ?? [])
            .Where(r => r.State is HandleState.Confirmed or HandleState.Locked && r.Holder is not null
                        && HandleMessages.Verify(r, MinimumHandleDifficulty))];
    }

    /// <summary>Peer-pushed live room items (spec §12.5); fired on the read loop.</summary>
    public event Action<RoomMessages.Items>? RoomItemsPushed;

    /// <summary>Peer-pushed temporary entries (spec §17.4.1): stored copies of a room's sealed
    /// entries arriving forwarded by non-host custodians; fired on the read loop.</summary>
    public event Action<SealedObjectId, IReadOnlyList<TemporaryEntry>>? TemporaryPushed;

    /// <summary>
    /// Announces hosting (spec §5.7) — the claimants writing their own assignment (§12.8, §20.4.4):
    /// "These N peers claim the room, it's me among them."
    /// </summary>
    public Task<NodeReply> HostRoomAsync(SealedObjectId room, IReadOnlyList<NodeId> hosts) =>
        RequestAsync(new Frame(FrameType.HostRoom, 0, RoomMessages.Encode(new RoomMessages.Host(room, hosts))));

    /// <summary>Posts a sealed room item for fan-out to the room's hosts (spec §12.5).</summary>
    public Task<NodeReply> PostRoomItemAsync(SealedItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return RequestAsync(new Frame(FrameType.PostRoomItem, 0, item.Encode()));
    }

    /// <summary>
    /// Sends a live, unstored value (spec §17.3.2) for fan-out among the room's peers:
    /// the node forwards it to hosts and subscribers without keeping it or answering for it.
    /// </summary>
    public Task<NodeReply> PostLiveAsync(SealedObjectId room, byte[] item) =>
        RequestAsync(new Frame(FrameType.PostLive, 0, LiveMessages.Encode(new LiveMessages.Live(room, item))));

    /// <summary>Peer-pushed live values (spec §17.3.2): delivered to this node's subscribers for
    /// the pushed room.</summary>
    public event Action<LiveMessages.Live>? LivePushed;

    /// <summary>
    /// A deletion announcement reached this client (spec §12.10, §17.16): an announcement relayed
    /// by the host that holds THIS connection and pushed by it. The peer's verified reading and
    /// this client's closing live in the host application.
    /// </summary>
    public event Action<RoomDelete>? RoomDeletedPushed;

    /// <summary>
    /// Posts a deletion announcement (spec §12.10, §17.16) to the node serving this connection: a
    /// host runs the close-and-clean with its revocation (recorded for the room's lifetime), any
    /// node relays the announcement toward the room's hosts for their own revocations; the reply
    /// reports how many copies were already gone.
    /// </summary>
    public Task<NodeReply> DeleteRoomAsync(RoomDelete delete)
    {
        ArgumentNullException.ThrowIfNull(delete);
        return RequestAsync(new Frame(FrameType.DeleteRoom, 0, delete.Encode()));
    }

    /// <summary>
    /// Stores a fetched blob piece (spec §3.7): stored under its hash with its hold-up
    /// claim — the size whose storage-window condition declares how long the publisher
    /// promises to hold it. The node stores and holds it across restarts
    /// and watches its hold-up (24.5.1); the reply reports whether the hash was already present.
    /// </summary>
    public Task<NodeReply> PutPieceAsync(long fileSize, byte[] piece) =>
        RequestAsync(new Frame(FrameType.PutPiece, 0,
            FileMessages.Encode(new FileMessages.Put(fileSize, piece))));

    /// <summary>
    /// Fetches a blob piece by hash (spec §3.7): the node's own copy if held, else a
    /// fetch from the hosts it's handed — which must be the content's sources, a published
    /// room's <c>blob_hosts</c> (§17.2) or an explicit forward's sources: the hash authenticates
    /// what comes back. Null when nothing had it.
    /// </summary>
    public async Task<byte[]?> GetPieceAsync(byte[] hash, IReadOnlyList<NodeId> hosts)
    {
        var reply = await RequestAsync(new Frame(FrameType.GetPiece, 0,
            FileMessages.Encode(new FileMessages.Fetch(hash, hosts))));
        // An empty piece counts as not found.
        return reply.Piece is { Length: > 0 } ? reply.Piece : null;
    }

    /// <summary>
    /// The node's file sizing rule (spec §3.7, 24.5.1): the thresholds,
    /// fractions and piece-size clamp a publisher sizes pieces by — a client fetching this uses
    /// the node's own numbers instead of compiled-in defaults, so a node can re-declare its own
    /// piece ranges alongside its storage size window (§17.2). Null on a node without it.
    /// </summary>
    public async Task<FileMessages.Limits?> GetFileLimitsAsync()
    {
        if (!Supports("files")) return null;
        var reply = await RequestAsync(new Frame(FrameType.GetFileLimits, 0, []));
        return reply.FileLimits;
    }

    /// <summary>
    /// Empties a room's stored item sets by content identity (spec §17.2): the reply
    /// counts the removed copies (0: none was here). The items were sealed under the
    /// caller's room key — holding a copy is holding the key.
    /// </summary>
    public Task<NodeReply> PurgeRoomItemsAsync(RoomPurge purge)
    {
        ArgumentNullException.ThrowIfNull(purge);
        return RequestAsync(new Frame(FrameType.PurgeRoomItems, 0, purge.Encode()));
    }

    /// <summary>
    /// The forwarding keys the serving node advertises for a named node (spec §11.10.3):
    /// the signed sets whose node id matches the request —
    /// the transport half. Whether to USE them is the trust decision (§11.10.5, 16.8.3): the
    /// caller binds each set to the expected node's identity and pins its first keys.
    /// Empty on a node without forwarder-keys, a refusal or an unreadable answer.
    /// </summary>
    public async Task<IReadOnlyList<ForwarderKeys>> GetForwarderKeysAsync(NodeId node)
    {
        ArgumentNullException.ThrowIfNull(node);
        byte[]? data = Supports("forwarder-keys") ? (await RequestAsync(
            new Frame(FrameType.GetForwarderKeys, 0,
                ForwarderMessages.Encode(new ForwarderMessages.KeysRequest(node))))).Data : null;
        // This covers both a node without the feature and a reply without data.
        if (data is null) return [];
        try
        {
            var keys = ForwarderMessages.DecodeKeys(data);
            // Sets answered for a node other than the one requested are discarded as a whole.
            return keys.Node == node ? keys.Sets : [];
        }
        catch (FormatException) { return []; }
    }

    /// <summary>
    /// Hands already-sealed bytes to a node's forwarder endpoint (spec §11.10.6)
    /// for oblivious forwarding to the named node: this connection's node carries the
    /// bytes toward it without becoming the destination itself. The caller has fetched the
    /// target's keys, verified them against the expected identity, chosen among its advertised
    /// endpoints, and sealed the bytes for the forwarder's install key — a node can't see the
    /// bytes' destination, or act for anyone else's keys: it forwards only toward a node it holds
    /// a valid install key for.
    /// </summary>
    public Task<NodeReply> SendToForwarderAsync(NodeId node, byte[] sealedBytes)
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(sealedBytes);
        return RequestAsync(new Frame(FrameType.SendToForwarder, 0,
            ForwarderMessages.Encode(new ForwarderMessages.SendTo(node, sealedBytes))));
    }

    public async Task<IReadOnlyList<NodeId>> GetRoomHostsAsync(SealedObjectId room)
    {
        ArgumentNullException.ThrowIfNull(room);
        var reply = await RequestAsync(new Frame(FrameType.GetRoomHosts, 0,
            RoomMessages.Encode(new RoomMessages.HostsQuery(room))));
        return reply.Hosts ?? [];
    }

    /// <summary>
    /// Who this node knows an encrypted room's owners to be (spec §11.9.6, §13): this node's best
    /// view — revoking a member re-seals to the owners THIS node knows;
    /// empty when the node doesn't track owners (no <c>room-owners</c>, spec §17.2) or has none.
    /// </summary>
    public async Task<IReadOnlySet<UserId>> GetRoomOwnersAsync(SealedObjectId room)
    {
        ArgumentNullException.ThrowIfNull(room);
        var reply = await RequestAsync(new Frame(FrameType.GetRoomOwners, 0,
            RoomMessages.Encode(new RoomMessages.OwnersQuery(room))));
        return reply.RoomOwners ?? (IReadOnlySet<UserId>)new HashSet<UserId>();
    }

    /// <summary>
    /// Publishes an encrypted room's owner record (spec §11.9.1, §17.2):
    /// the management channel this client's node serves as the owner's home —
    /// a node accepting it tracks those owners as the room's admitters.
    /// </summary>
    public Task<NodeReply> PublishRoomOwnershipAsync(RoomOwnershipRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (!Supports("room-owners"))
            return System.Threading.Tasks.Task.FromResult(new NodeReply(ClientStatus.Ok,
                "This node doesn't track room owners."));
        return RequestAsync(new Frame(FrameType.PublishRoomOwnership, 0, record.Encode()));
    }

    // ---- Node settings (spec §17.13.1) -----------------------------------

    /// <summary>
    /// This node's file storage size window and per-room temporary storage budget (spec §17.13.1),
    /// as the owner (or operator) set it; null on a node without the capability.
    /// </summary>
    public async Task<NodeSettingsMessages.Info?> GetNodeSettingsAsync()
    {
        if (!Supports("node-settings")) return null;
        return (await RequestAsync(new Frame(FrameType.GetNodeSettings, 0, []))).NodeSettings;
    }

    /// <summary>
    /// Sets this node's configured values (spec §17.13.1) — saved and re-clamped to the shipped
    /// hard limits; read the filed state back via <see cref="GetNodeSettingsAsync"/>.
    /// </summary>
    public Task<NodeReply> SetNodeSettingsAsync(NodeSettingsMessages.Budgets budgets)
    {
        return RequestAsync(new Frame(FrameType.SetNodeSettings, 0,
            NodeSettingsMessages.Encode(budgets)));
    }

    // ---- Release distribution (spec §17.21) ------------------------------

    /// <summary>The newest bundle this node holds for a product past the client's running value
    /// (spec §17.21), decoded from bytes this node couldn't alter; null when nothing newer is
    /// held or the node doesn't carry releases. Callers verify the pins (&gt; the running value,
    /// a BundlePinPassed-passing pin to the expected key) before trusting it.</summary>
    public async Task<ReleaseBundle?> GetUpdateAsync(string product, ulong running)
    {
        if (!Supports("updates")) return null;
        var reply = await RequestAsync(new Frame(FrameType.GetUpdate, 0,
            ReleaseMessages.Encode(new ReleaseMessages.Ref(product, running))));
        // An empty or missing body and an unreadable bundle all read as "nothing newer".
        try { return reply.Data is { Length: > 0 } d ? ReleaseBundle.Decode(d) : null; }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Every release bundle this node holds, exactly as its operator put them: an updater copy
    /// walking the CHAIN (the version + previous pins, § 17.21) can need bundles older than its
    /// own versions when this node's store was caught up by someone else mid-chain. Empty against
    /// a node without release-list or on a refusal.
    /// </summary>
    public async Task<IReadOnlyList<ReleaseBundle>> ListReleasesAsync()
    {
        if (!Supports("release-list")) return [];
        var reply = await RequestAsync(new Frame(FrameType.ListReleases, 0, []));
        // A refusal returns empty even if it carried data.
        try { return reply.Ok && reply.Data is { } d ? ReleaseMessages.DecodeList(d) : []; }
        catch (FormatException) { return []; }
    }

    /// <summary>One chunk or trailer of the update for a version, fetched by ref
    /// (spec §20.4.11): the bytes are content-addressed — the caller checks them against the
    /// bundle's pin (or the leaf chain against the root) and sources another node on
    /// a mismatch. Null when this node holds no such version (or serves no updates).</summary>
    public async Task<byte[]?> GetUpdateChunkAsync(ReleaseMessages.ChunkRef at)
    {
        var reply = await RequestAsync(new Frame(FrameType.GetUpdateChunk, 0,
            ReleaseMessages.Encode(at)));
        // A refusal gives null even when data is present.
        return reply.Ok ? reply.Data : null;
    }

    /// <summary>
    /// This node software's own release state (spec §17.14.1): what it's running, what
    /// it's fetching, what it last verified and declined, whether it can apply one, and whether
    /// the operator's owner key is on file. Null on a node without updates; read it like
    /// <see cref="GetNodeSettingsAsync"/> — a newer answer reports the same stopping state again
    /// until it's applied.
    /// </summary>
    public async Task<ReleaseMessages.NodeUpdate?> GetNodeUpdateAsync()
    {
        if (!Supports("updates")) return null;
        return (await RequestAsync(new Frame(FrameType.GetNodeUpdate, 0, []))).NodeUpdate;
    }

    /// <summary>
    /// Runs this node software's own directly-installed update as an operator act (spec §17.14.1):
    /// the node's embedded native updater reads it from its state directory, verifies it and applies
    /// it in place — stage, backup, corroborate, swap, restart; a verify failure re-banners with
    /// a cleared intent, no retry loop.
    /// </summary>
    public Task<NodeReply> InstallNodeUpdateAsync()
    {
        return RequestAsync(new Frame(FrameType.InstallNodeUpdate, 0, []));
    }

    /// <summary>
    /// Publishes the client's own restore copy of the room's history (spec §17.2, §21.8):
    /// the node holds it actively while a host holds the room; the sealed bytes are the client's
    /// (17.1.3). Returns how much the node holds now and its budget.
    /// </summary>
    public async Task<RoomMessages.HistoryInfo?> RestoreRoomHistoryAsync(SealedObjectId room, int max)
    {
        if (!Supports("history-restore")) return null;
        var reply = await RequestAsync(new Frame(FrameType.RestoreRoomHistory, 0,
            RoomMessages.Encode(new RoomMessages.HistoryRequest(room, max))));
        return reply.History;
    }

    /// <summary>
    /// Requests a room's backlog (spec §20.4.5): items after the client's checkpoint, capped by max; or,
    /// when the checkpoint is past the answer's own history frontier, every item held (no_history_before
    /// set — the history line was crossed and this node completes honestly, §12.7.3).
    /// </summary>
    public Task<NodeReply> FetchRoomAsync(SealedObjectId room, ulong from)
    {
        return RequestAsync(new Frame(FrameType.FetchRoom, 0, RoomMessages.Encode(new RoomMessages.Fetch(room, from))));
    }

    // ---- Directories (spec §11.6, §12.12) --------------------------------

    /// <summary>
    /// Publishes a room listing (spec §11.6.3.1, §20.4.3) by handing the already-sealed bytes to
    /// the node being talked to, which relays them to the room's responsible nodes — the directory's
    /// verification is the same as on receipt, so relaying through the home node is safe.
    /// </summary>
    public Task<NodeReply> PublishListingAsync(RoomListing listing)
    {
        ArgumentNullException.ThrowIfNull(listing);
        return RequestAsync(new Frame(FrameType.PublishListing, 0, listing.Encode()));
    }

    /// <summary>
    /// Lists the node's twelve-hour shortcut list (spec §12.12.2): the verified public listings stored
    /// on it. Searches go through hosts (<see cref="SearchRoomsAsync"/>, spec §12.12.1) — both are
    /// the same catalogue of signed listings, and every client runs a node.
    /// </summary>
    public Task<NodeReply> ListRoomsAsync() =>
        RequestAsync(new Frame(FrameType.ListRooms, 0, []));

    // ---- Directories (spec §12.12.1) -------------------------------------

    /// <summary>Pushed presence answers (spec §12.12.1): routed to the app's VoiceSession.</summary>
    public event Action<IReadOnlyList<KeyValuePair<UserId, ProfileMessages.Availability>>>? PresencePushed;

    /// <summary>
    /// Publishes this user's profile (spec §12.4.1, §8.12) ahead of the account device list
    /// holding up the object — the §3.10 ordering prepare-first, handled by this node's directory.
    /// </summary>
    public Task<NodeReply> PublishUserProfileAsync(UserProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (!Supports("profiles"))
            return System.Threading.Tasks.Task.FromResult(new NodeReply(
                ClientStatus.BadRequest, "This node doesn't do profiles yet."));
        return RequestAsync(new Frame(FrameType.PublishUserProfile, 0, profile.Encode()));
    }

    /// <summary>
    /// Fetches anyone's profiles (spec §12.4.1) from the node being talked to: whatever it
    /// holds that this client hasn't already seen (the by-version cache §3.4) comes back in
    /// one verified answer (<see cref="ProfileMessages.Found"/>). Picture bytes (§17.2.1),
    /// when served along, are checked against their hashes in the decoder — a disagreeing
    /// byte string is dropped there rather than trusted.
    /// </summary>
    public async Task<ProfileMessages.Found?> GetProfilesAsync(
        IReadOnlyList<UserId> users, IReadOnlyList<NodeId> nodes)
    {
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(nodes);
        // With nothing to ask, or on a node without profiles, no request is sent.
        if (!Supports("profiles") || users.Count + nodes.Count == 0)
            return new ProfileMessages.Found([], []);
        var reply = await RequestAsync(new Frame(FrameType.GetProfiles, 0,
            ProfileMessages.EncodeWant(new ProfileMessages.Want(users, nodes))));
        if (reply.Data is not { } data) return new ProfileMessages.Found([], []);
        try
        {
            var found = ProfileMessages.DecodeFound(data);
            // Only profiles for the ids that were asked for are considered. Anything extra the
            // node sends is dropped.
            var askedUsers = users.ToHashSet();
            var askedNodes = nodes.ToHashSet();
            var accepted = new List<UserProfile>();
            var remoteLookups = 0;
            foreach (var profile in found.Users.Where(p => askedUsers.Contains(p.Id)))
            {
                // Profiles no longer carry their device lists (spec §4.8): a user profile shows
                // only after a verified lookup authorizes the exact key that signed it, and the
                // lookup path enforces device-list monotonicity (§4.7): stale/equivocated lists
                // are rejected the same as cache hits, no default path away from lookup-proven
                // currency. Lookups are capped per answer: an unbounded pile of profiles signed
                // by keys the account never authorizes can't fan out; beyond the cap only cached
                // lists count — the caller retries later if it never got one.
                var stale = false;
                // A profile signed by the master key needs no device list. For the others, the
                // remembered list is tried before any remote lookup.
                var known = profile.SignedByMasterKey ? null
                    : DeviceLists.Filter(profile.Id, null, out stale);
                // The post-increment compares before counting, so at most 16 lookups run per
                // answer. For example, 20 unauthorized profiles get 16 lookups, and the last 4 are
                // judged only on remembered lists. The counter moves only when the earlier
                // conditions hold.
                if (!profile.SignedByMasterKey && !profile.IsAuthorizedBy(known)
                    && remoteLookups++ < MaxProfileLookups)
                    known = (await LookupAsync(profile.Id)).Lookup?.Devices;
                if (profile.IsAuthorizedBy(known)) accepted.Add(profile);
            }
            return new ProfileMessages.Found(accepted,
                [.. found.Nodes.Where(p => askedNodes.Contains(p.Id))]);
        }
        catch (FormatException) { return new ProfileMessages.Found([], []); }
    }

    /// <summary>
    /// Uploads this device's profile picture (spec §17.2.1) to the node — at most
    /// <see cref="ProfilePicture.MaximumBytes"/>; the node stores it in its content-addressed
    /// year-bucketed blob store and confines its hash to this user's own profile records.
    /// </summary>
    public Task<NodeReply> PutPictureAsync(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (!Supports("profiles"))
            return System.Threading.Tasks.Task.FromResult(new NodeReply(
                ClientStatus.BadRequest, "This node doesn't do profiles yet."));
        return RequestAsync(new Frame(FrameType.PutPicture, 0, image));
    }

    /// <summary>
    /// Fetches a profile picture by ref (spec §17.2.1): bytes only, never a hash or an
    /// existence answer. Null on a node without it — and on anything that isn't
    /// an acceptable picture of exactly the ref's hash (the fixed size word, §17.2.1).
    /// </summary>
    public async Task<byte[]?> GetPictureAsync(PictureRef picture, PublicKey owner, bool ownerIsNode)
    {
        ArgumentNullException.ThrowIfNull(picture);
        ArgumentNullException.ThrowIfNull(owner);
        if (!Supports("profiles")) return null;
        var reply = await RequestAsync(new Frame(FrameType.GetPicture, 0,
            ProfileMessages.EncodePictureRequest(
                new ProfileMessages.PictureRequest(picture.Hash, owner, ownerIsNode))));
        // The bytes must match the ref's hash and pass either the profile or the room picture
        // check. Anything else becomes null, just like no answer.
        return reply.Data is { Length: > 0 } bytes && picture.Matches(bytes)
            && (ProfilePicture.IsAcceptable(bytes) || RoomPicture.IsAcceptable(bytes))
            ? bytes : null;
    }

    /// <summary>Subscribes to presence pushes (spec §12.12.1) — returns the current answer, which replaces
    /// the subscription's watch list; after that the node pushes changes for the list until the
    /// subscriber's window passes without asking again.</summary>
    public Task<NodeReply> SetPresenceAsync(ProfileMessages.PresenceChoice choice)
    {
        if (!Supports("profiles"))
            return System.Threading.Tasks.Task.FromResult(new NodeReply(
                ClientStatus.BadRequest, "This node doesn't do profiles yet."));
        return RequestAsync(new Frame(FrameType.SetPresence, 0,
            ProfileMessages.EncodeChoice(choice)));
    }

    /// <summary>
    /// Asks for availability choices (spec §12.12.1) and the last-seen timestamps the sender left on
    /// its pulses: whatever a node relayed within its span, for whoever it owns or knows by having
    /// relayed them (exactly the users the enquirer already chose to present to — the friend list —
    /// and nothing else); an answer is authoritative only from a responsible/around node. Empty on
    /// a node without it.
    /// </summary>
    public async Task<IReadOnlyList<KeyValuePair<UserId, ProfileMessages.Availability>>>
        GetPresenceAsync(IReadOnlyList<UserId> users)
    {
        ArgumentNullException.ThrowIfNull(users);
        // With no users, no request is sent.
        if (!Supports("profiles") || users.Count == 0)
            return [];
        var reply = await RequestAsync(new Frame(FrameType.GetPresence, 0,
            ProfileMessages.EncodeUsers(users)));
        try
        {
            return reply.Data is { } data ? ProfileMessages.DecodePresence(data) : [];
        }
        catch (FormatException) { return []; }
    }

    /// <summary>
    /// Last-seen pass-alongs (spec §12.12.1) as they stood at this node: a node signs a user's
    /// timestamp only while it owns or knows the user — by account storage or a live relayed presence
    /// announcement — so it can pass along exactly what it could tell the sender directly on a
    /// lookup; an answer for an unowned user is authoritative only from a node around them.
    /// Empty against a node without last-seen.
    /// </summary>
    public async Task<IReadOnlyList<KeyValuePair<UserId, long>>> GetLastSeenAsync(
        IReadOnlyList<UserId> users)
    {
        ArgumentNullException.ThrowIfNull(users);
        // With no users, no request is sent.
        if (!Supports("last-seen") || users.Count == 0)
            return [];
        var reply = await RequestAsync(new Frame(FrameType.GetLastSeen, 0,
            ProfileMessages.EncodeUsers(users)));
        try
        {
            return reply.Data is { } data ? ProfileMessages.DecodeLastSeen(data) : [];
        }
        catch (FormatException) { return []; }
    }

    // ---- Node plugins (spec §17.15.1) ------------------------------------

    /// <summary>
    /// The apps this node hosts, as the owner (or operator) sees them (spec §17.15.1);
    /// empty on a node without the capability.
    /// </summary>
    public async Task<IReadOnlyList<NodeAppMessages.AppInfo>> ListNodeAppsAsync()
    {
        if (!Supports("nodeapps")) return [];
        var reply = await RequestAsync(new Frame(FrameType.ListNodeApps, 0, []));
        try
        {
            return reply.Data is { } data ? NodeAppMessages.DecodeList(data) : [];
        }
        catch (FormatException) { return []; }
    }

    /// <summary>Opens the node's confirmation panel for a package file, read here only.</summary>
    public async Task<NodeAppMessages.Preview?> PreviewNodeAppAsync(byte[] package)
    {
        ArgumentNullException.ThrowIfNull(package);
        if (!Supports("nodeapps")) return null;
        var reply = await RequestAsync(new Frame(FrameType.PreviewNodeApp, 0, package));
        try
        {
            return reply.Data is { } data ? NodeAppMessages.DecodePreview(data) : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Installs a verified package on the node (spec §17.15.1): same transport as upload —
    /// bytes can't make a node decline a valid package — and the outcome is the
    /// node's judgment, read back in this reply's status and message. Refused on a node
    /// without app hosting.
    /// </summary>
    public Task<NodeReply> InstallNodeAppAsync(byte[] package)
    {
        ArgumentNullException.ThrowIfNull(package);
        if (!Supports("nodeapps"))
            return System.Threading.Tasks.Task.FromResult(new NodeReply(ClientStatus.BadRequest,
                "This node doesn't host apps yet."));
        return RequestAsync(new Frame(FrameType.InstallNodeApp, 0, package));
    }

    /// <summary>
    /// Updates an installed app in place (spec §17.15.1): the node verifies the package by
    /// the same § 17.15.1 rule and this client's signature, keeps the app's id / disk area /
    /// settings / network choice / presentation, and rolls back on a bad swap — the
    /// outcome is this reply's status and message. Refused on a node without it.
    /// </summary>
    public Task<NodeReply> UpdateNodeAppAsync(PublicKey app, byte[] package)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(package);
        if (!Supports("nodeapp-updates"))
            return System.Threading.Tasks.Task.FromResult(new NodeReply(ClientStatus.BadRequest,
                "This node can't update apps in place yet: it needs a newer Jaw."));
        return RequestAsync(new Frame(FrameType.UpdateNodeApp, 0,
            NodeAppMessages.EncodeUpdate(app, package)));
    }

    /// <summary>
    /// Removes an installed app (spec §17.15.1): the node closes it, removes its record and
    /// deletes its disk area, revoking its grants through the translator the usual way. Refused
    /// on a node without app hosting.
    /// </summary>
    public Task<NodeReply> RemoveNodeAppAsync(PublicKey app)
    {
        if (!Supports("nodeapps"))
            return System.Threading.Tasks.Task.FromResult(new NodeReply(ClientStatus.BadRequest,
                "This node doesn't host apps yet."));
        return RequestAsync(new Frame(FrameType.RemoveNodeApp, 0, NodeAppMessages.EncodeKey(app)));
    }

    /// <summary>
    /// Sets whether an installed app is advertised publicly (spec §17.15.1): the
    /// node publishes (or withdraws) its signed advert under the app's id, requesting renewals
    /// per the advert expiry; flagged apps still discover other apps.
    /// </summary>
    public Task<NodeReply> SetNodeAppListedAsync(PublicKey app, bool listed, string? appId = null)
    {
        if (!Supports("nodeapp-adverts"))
            return System.Threading.Tasks.Task.FromResult(new NodeReply(ClientStatus.BadRequest,
                "This node can't advertise apps yet."));
        return RequestAsync(new Frame(FrameType.SetNodeAppListed, 0,
            AdvertMessages.EncodeListed(app, listed, appId)));
    }

    /// <summary>
    /// Toggles the node's network access for an app (spec §17.15.1): on, the
    /// command server answers http.fetch for it; off, those calls are refused without
    /// changing the app's grants.
    /// </summary>
    public Task<NodeReply> SetNodeAppNetworkAsync(PublicKey app, bool on)
    {
        if (!Supports("nodeapp-network"))
            return System.Threading.Tasks.Task.FromResult(new NodeReply(ClientStatus.BadRequest,
                "This node can't give apps network access yet."));
        return RequestAsync(new Frame(FrameType.SetNodeAppNetwork, 0,
            NodeAppMessages.EncodeNetwork(app, on)));
    }

    /// <summary>
    /// Stores one temporary entry with this node in its custodian role (spec §17.4.1): the
    /// node answers whether it's accepted. A publisher may hold its own copies — the outcome is
    /// what the node filed (§17.4.2), read back here, not a blind claim.
    /// </summary>
    public Task<NodeReply> PostTemporaryEntryAsync(TemporaryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!Supports("temporary-entries"))
            return System.Threading.Tasks.Task.FromResult(new NodeReply(
                ClientStatus.BadRequest, "This node can't hold temporary entries yet."));
        return RequestAsync(new Frame(FrameType.PostTemporaryEntry, 0, entry.Encode()));
    }

    /// <summary>
    /// Fetches one page of a room's temporary entries the node holds right now (spec §17.4):
    /// after <paramref name="after"/>, oldest first, ascending; <c>next</c> is the
    /// checkpoint to ask again from later. Unexpired entries only — the node treats an
    /// expired one as gone (§17.4.2). Local node knowledge (§17.1.4): the node returns what it
    /// holds, and a caller quorums reads across several custodians (§17.4.5, 17.18.7) — nothing
    /// claims the node found every copy in simultaneous history.
    /// </summary>
    public async Task<(IReadOnlyList<TemporaryEntry> Entries, ulong Next)> FetchTemporaryEntriesAsync(
        SealedObjectId room, ulong after = 0)
    {
        ArgumentNullException.ThrowIfNull(room);
        byte[]? data = Supports("temporary-entries") ? (await RequestAsync(new Frame(
            FrameType.FetchTemporaryEntries, 0,
            TemporaryMessages.Encode(new TemporaryMessages.Fetch(room, after))))).Data : null;
        // With no usable answer, the returned checkpoint is the one passed in, so a caller paging
        // with it doesn't skip ahead.
        if (data is null) return ([], after);
        try
        {
            var page = TemporaryMessages.DecodePage(data);
            var entries = new List<TemporaryEntry>();
            foreach (var raw in page.Entries)
            {
                try
                {
                    var entry = TemporaryEntry.Decode(raw);
                    // Each entry's own room is compared with the requested room. An entry for
                    // another room is dropped even if the page listed it.
                    if (entry.Room == room) entries.Add(entry);   // never trust the node's grouping alone
                }
                catch (FormatException) { }                       // a malformed entry is dropped, not fatal
            }
            // Next comes from the node's page even when every entry on it was dropped.
            return (entries, page.Next);
        }
        catch (FormatException) { return ([], after); }
    }

    /// <summary>
    /// A room's temporary storage budget and current usage (spec §17.4.2's effective
    /// budget, published per § 17.4.5): what the UI shows instead of guessing.
    /// </summary>
    public async Task<TemporaryMessages.Budget?> GetTemporaryBudgetAsync(
        SealedObjectId room)
    {
        ArgumentNullException.ThrowIfNull(room);
        // The room id's raw bytes are the whole request body.
        byte[]? data = Supports("temporary-entries") ? (await RequestAsync(new Frame(
            FrameType.GetTemporaryBudget, 0, room.Bytes.ToArray()))).Data : null;
        if (data is null) return null;
        try { return TemporaryMessages.DecodeBudget(data); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Sets this node's temporary-storage budget for one room (spec §17.4.2, §17.13.1):
    /// <paramref name="bytes"/> caps it (0: this node holds no copies of the room at all),
    /// null deletes the stored budget so the node default applies again.
    /// New publishes clamp to it; copies already stored stay until their read-only window
    /// lapses (already-held protection). The reply carries the filed budget.
    /// </summary>
    public Task<NodeReply> SetTemporaryBudgetAsync(SealedObjectId room, long? bytes)
    {
        if (!Supports("temporary-entries"))
            return System.Threading.Tasks.Task.FromResult(new NodeReply(ClientStatus.BadRequest,
                "This node can't hold temporary entries yet."));
        return RequestAsync(new Frame(FrameType.SetTemporaryBudget, 0,
            TemporaryMessages.Encode(new TemporaryMessages.SetBudget(room, bytes))));
    }

    /// <summary>
    /// This node's mailbox storage limits and what it holds now (spec §17.13.1),
    /// as the owner (or operator) set it; null against a node without the capability.
    /// </summary>
    public async Task<MailboxSettingsMessages.Info?> GetMailboxSettingsAsync()
    {
        if (!Supports("mailbox-settings")) return null;
        var reply = await RequestAsync(new Frame(FrameType.GetMailboxSettings, 0, []));
        if (reply.Data is not { } data) return null;
        try { return MailboxSettingsMessages.DecodeInfo(data); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Sets this node's mailbox storage limits (spec §17.13.1): messages per account and
    /// days a message may live, persisted and clamped to the hard limits by the node; the
    /// reply carries the filed state (same shape as the get).
    /// </summary>
    public Task<NodeReply> SetMailboxSettingsAsync(
        MailboxSettingsMessages.Limits limits)
    {
        if (!Supports("mailbox-settings"))
            return System.Threading.Tasks.Task.FromResult(new NodeReply(ClientStatus.BadRequest,
                "This node can't change its mailbox limits from the app yet."));
        return RequestAsync(new Frame(FrameType.SetMailboxSettings, 0,
            MailboxSettingsMessages.Encode(limits)));
    }

    /// <summary>
    /// Asks this node to relay a collect by a non-host reader to the room's hosts (spec §17.4.2):
    /// the node may answer (no host reached from its own view of the room), hold the entry when it
    /// is one of the room's hosts, or forward the bytes. Refused on a node without temporary entries.
    /// </summary>
    public Task<NodeReply> CollectTemporaryEntryAsync(TemporaryPickup pickup)
    {
        ArgumentNullException.ThrowIfNull(pickup);
        if (!Supports("temporary-entries"))
            return System.Threading.Tasks.Task.FromResult(new NodeReply(
                ClientStatus.BadRequest, "This node can't hold temporary entries yet."));
        return RequestAsync(new Frame(FrameType.CollectTemporaryEntry, 0, pickup.Encode()));
    }

    // ---- App advertisement search (spec §17.18.10, 14.6.10) --------------

    /// <summary>
    /// Searches the signed adverts a node holds, by app id prefix most-active-first. Empty when
    /// the node doesn't answer this family, never answered, or the answer can't be read.
    /// </summary>
    public async Task<IReadOnlyList<NodeAppAdvert>> SearchNodeAppAdvertsAsync(string query)
    {
        ArgumentNullException.ThrowIfNull(query);
        byte[]? data = Supports("nodeapp-adverts") ? (await RequestAsync(new Frame(
            FrameType.SearchNodeAppAdverts, 0, AdvertMessages.EncodeQuery(query)))).Data : null;
        if (data is null) return [];
        try { return AdvertMessages.DecodeAdverts(data); }
        catch (FormatException) { return []; }
    }

    /// <summary>
    /// This node's featured app adverts (spec §17.15): (true, adverts) when the node
    /// answers featuredness — under feature "featured-apps" — and carries
    /// its curation standards; otherwise (false, its public adverts) — the caller NEVER shows
    /// these as a standards-backed endorsement.
    /// </summary>
    public async Task<(bool Featured, IReadOnlyList<NodeAppAdvert> Adverts)> FeaturedNodeAppsAsync()
    {
        if (!Supports("featured-apps"))
        {
            // The empty query lists every public advert. The false flag marks them as not
            // standards-backed.
            var publicAdverts = await SearchNodeAppAdvertsAsync("");
            return (false, publicAdverts);
        }
        byte[]? data = (await RequestAsync(new Frame(
            FrameType.ListFeaturedNodeApps, 0, []))).Data;
        // A featured-capable node that sends no data yields an empty, non-featured answer.
        if (data is null) return (false, []);
        try { return AdvertMessages.DecodeFeatured(data); }
        catch (FormatException) { return (false, []); }
    }

    /// <summary>
    /// Sets an app's featured flag on its node's own list (spec §17.15.1) — client instructs,
    /// node alone decides and can refuse (9.8), and a feature-capable client MUST consult the
    /// node's standards document alongside.
    /// </summary>
    public Task<NodeReply> FeatureNodeAppAsync(PublicKey app, bool featured)
    {
        if (!Supports("featured-apps"))
            return System.Threading.Tasks.Task.FromResult(new NodeReply(
                ClientStatus.BadRequest, "This node can't feature apps yet."));
        return RequestAsync(new Frame(FrameType.FeatureNodeApp, 0,
            AdvertMessages.EncodeFeature(app, featured)));
    }

    // ---- Timelines -------------------------------------------------------

    /// <summary>The answer every timeline request gets from a node without timelines.</summary>
    private static NodeReply NoTimelines =>
        new(ClientStatus.BadRequest, "Your home node doesn't have timelines yet.");

    /// <summary>Publishes a timeline entry, with an optional image, through the home node.</summary>
    public Task<NodeReply> PublishTimelineAsync(TimelineEntry entry, byte[]? image = null)
    {
        if (!Supports("timelines"))
            return System.Threading.Tasks.Task.FromResult(NoTimelines);
        return RequestAsync(new Frame(FrameType.PublishTimelineEntry, 0,
            TimelineMessages.Encode(new TimelineMessages.Publish(entry, image))));
    }

    /// <summary>Sends a signed like for a timeline post.</summary>
    public Task<NodeReply> LikeTimelineAsync(TimelineLike like)
    {
        ArgumentNullException.ThrowIfNull(like);
        if (!Supports("timelines"))
            return System.Threading.Tasks.Task.FromResult(NoTimelines);
        return RequestAsync(new Frame(FrameType.PublishTimelineLike, 0, like.Encode()));
    }

    /// <summary>One page of an author's posts older than <paramref name="before"/> (0: newest);
    /// empty on a node without timelines or on an unreadable answer.</summary>
    public async Task<IReadOnlyList<TimelineMessages.PostView>> GetTimelineAsync(
        UserId author, long before = 0, int limit = 50)
    {
        byte[]? body = Supports("timelines") ? (await RequestAsync(new Frame(FrameType.GetTimeline, 0,
            TimelineMessages.Encode(new TimelineMessages.Query(author, before, limit))))).Data : null;
        return body is null ? [] : DecodeOr(() => TimelineMessages.DecodePage(body), []);
    }

    /// <summary>Replaces the list of people whose timelines this account follows.</summary>
    public Task<NodeReply> SetTimelineFollowsAsync(IReadOnlyList<UserId> follows)
    {
        if (!Supports("timelines"))
            return System.Threading.Tasks.Task.FromResult(NoTimelines);
        return RequestAsync(new Frame(FrameType.SetTimelineFollows, 0,
            TimelineMessages.EncodeUsers(follows)));
    }

    /// <summary>A post with its replies; null on a node without timelines or an unreadable answer.</summary>
    public async Task<TimelineMessages.Thread?> GetTimelineThreadAsync(TimelineRef post)
    {
        byte[]? body = Supports("timelines") ? (await RequestAsync(new Frame(FrameType.GetTimelineThread, 0,
            TimelineMessages.Encode(post)))).Data : null;
        return body is null ? null : DecodeOr(() => TimelineMessages.DecodeThread(body), null);
    }

    /// <summary>A timeline image's bytes, only when they match the ref's hash; null otherwise.</summary>
    public async Task<byte[]?> GetTimelineImageAsync(UserId author, TimelineImageRef image)
    {
        ArgumentNullException.ThrowIfNull(image);
        byte[]? body = Supports("timelines") ? (await RequestAsync(new Frame(FrameType.GetTimelineImage, 0,
            TimelineMessages.Encode(new TimelineMessages.ImageRequest(author, image))))).Data : null;
        if (body is null) return null;
        // An unreadable answer yields empty bytes, which must still pass Matches before anything
        // is returned.
        var bytes = DecodeOr(() => TimelineMessages.DecodeImage(body),
            (Array.Empty<byte>(), Array.Empty<byte>())).Item2;
        // Item2 is the image half of the decoded pair. Only it is checked against the ref's hash.
        return image.Matches(bytes) ? bytes : null;
    }

    /// <summary>Posts the node suggests for some words and people; empty on a node without timelines.</summary>
    public async Task<IReadOnlyList<TimelineMessages.PostView>> GetTimelineSuggestionsAsync(
        IReadOnlyList<string> words, IReadOnlyList<UserId> people)
    {
        byte[]? body = Supports("timelines") ? (await RequestAsync(new Frame(FrameType.GetTimelineSuggestions, 0,
            TimelineMessages.Encode(new TimelineMessages.Suggest(words, people))))).Data : null;
        return body is null ? [] : DecodeOr(() => TimelineMessages.DecodePage(body), []);
    }

    /// <summary>The node's timeline settings; null on a node without timelines.</summary>
    public async Task<TimelineMessages.Settings?> GetTimelineSettingsAsync()
    {
        byte[]? body = Supports("timelines")
            ? (await RequestAsync(new Frame(FrameType.ListTimelineSettings, 0, []))).Data : null;
        return body is null ? null : DecodeOr(() => TimelineMessages.DecodeSettings(body), null);
    }

    /// <summary>Features or unfeatures a person on the node's timelines.</summary>
    public Task<NodeReply> SetTimelineFeaturedAsync(UserId user, bool on)
    {
        if (!Supports("timelines"))
            return System.Threading.Tasks.Task.FromResult(NoTimelines);
        return RequestAsync(new Frame(FrameType.SetTimelineFeatured, 0,
            TimelineMessages.EncodeSwitch(user, on)));
    }

    /// <summary>Blocks or unblocks a person on the node's timelines.</summary>
    public Task<NodeReply> SetTimelineBlockedAsync(UserId user, bool on)
    {
        if (!Supports("timelines"))
            return System.Threading.Tasks.Task.FromResult(NoTimelines);
        return RequestAsync(new Frame(FrameType.SetTimelineBlocked, 0,
            TimelineMessages.EncodeSwitch(user, on)));
    }

    private static T DecodeOr<T>(Func<T> decode, T fallback)
    {
        // Only FormatException becomes the fallback. Any other exception from the decoder reaches
        // the caller.
        try { return decode(); }
        catch (FormatException) { return fallback; }
    }

    /// <summary>
    /// Resolves a verified-public app id to its key (spec §17.18.10), taken at the node's
    /// word only when the holder's claim checks out; an id alone authorizes nothing (§17.18.9).
    /// Null when the node doesn't answer this family, never answered, or holds no such id.
    /// </summary>
    public async Task<PublicKey?> LookupAppIdAsync(string appId)
    {
        ArgumentNullException.ThrowIfNull(appId);
        byte[]? data = Supports("nodeapp-adverts") ? (await RequestAsync(new Frame(
            FrameType.LookupAppId, 0, HandleMessages.Encode(new HandleMessages.Query(appId))))).Data : null;
        if (data is null) return null;
        try
        {
            var result = HandleMessages.DecodeResult(data, NameFamily.AppIds);
            // Treated like a handle answer in the app-id family. Only a held or grace name whose
            // holder's claim verifies at the minimum difficulty yields a key.
            return result.State is HandleState.Confirmed or HandleState.Locked && result.Holder is { } holder
                   && HandleMessages.Verify(result, MinimumHandleDifficulty)
                ? holder.Id.Key
                : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>The nodes this node knows to offer forwarding; empty on a node without
    /// adverts or on an unreadable answer.</summary>
    public async Task<IReadOnlyList<NodeId>> ListForwardersAsync()
    {
        byte[]? data = Supports("nodeapp-adverts") ? (await RequestAsync(new Frame(
            FrameType.ListForwarders, 0, []))).Data : null;
        if (data is null) return [];
        try { return AdvertMessages.DecodeNodes(data); }
        catch (FormatException) { return []; }
    }

    /// <summary>
    /// Forwards a sandboxed node app's command bytes (spec §17.15.1): null screen with a
    /// reason when the node can't answer (no nodeapps, app not installed, bad screen from the app).
    /// </summary>
    public async Task<(Screen? Screen, string? Problem)> NodeAppRequestAsync(AppRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!Supports("nodeapps"))
            return (null, "This node doesn't host apps.");
        var reply = await RequestAsync(new Frame(FrameType.NodeAppRequest, 0, request.Encode()));
        // The node's message is used when it has one. Otherwise a generic problem is reported.
        if (reply.Data is not { } data)
            return (null, reply.Message.Length > 0 ? reply.Message : "The app didn't answer.");
        try
        {
            var answered = NodeAppMessages.DecodeScreen(data);
            // A screen answered for an app other than the one requested is refused before its
            // bytes are decoded.
            return answered.App == request.App
                ? (Screen.Decode(answered.Screen), null)
                : (null, "The node answered for a different app.");
        }
        catch (FormatException ex) { return (null, "The app's screen can't be shown: " + ex.Message); }
    }

    /// <summary>
    /// Publishes a revision of this account's node profile (spec §12.4.2):
    /// the draft carries the revision's complete list of program ids;
    /// this client adds its ownership proof — a master-key signature that ids whose
    /// usernames are yours are YOURS too (counterfeit protection isn't invasion). The
    /// node's checks are the user-profile checks minus the verified lookup (node keys
    /// carry no device list condition; validity against the account's signed newer one).
    /// </summary>
    public Task<NodeReply> SetNodeProfileAsync(ProfileMessages.NodeProfileDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (!Supports("profiles"))
            return System.Threading.Tasks.Task.FromResult(new NodeReply(
                ClientStatus.BadRequest, "This node doesn't do profiles yet."));
        return RequestAsync(new Frame(FrameType.SetNodeProfile, 0,
            ProfileMessages.EncodeNodeProfileDraft(draft)));
    }

    /// <summary>
    /// Profiles BOTS too (spec §17.18.9): publishes this account's bot profile. Hosting nodes
    /// accept a bot profile for any account, so the node's profile check (signed by the
    /// account's key) is the whole gate.
    /// </summary>
    public Task<NodeReply> PublishBotProfileAsync(BotProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return RequestAsync(new Frame(FrameType.PublishBotProfile, 0, profile.Encode()));
    }

    /// <summary>
    /// Fetches an account's bot profile from the node being talked to (spec §17.18.9):
    /// null when the node doesn't hold one, or when it isn't the account's or its signature
    /// doesn't check out.
    /// </summary>
    public async Task<BotProfile?> GetBotProfileAsync(UserId user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Optional surface: a node without bots answers "no bot profile".
        if (!Supports("bots")) return null;
        var reply = await RequestAsync(new Frame(FrameType.GetBotProfile, 0, user.Key.Bytes.ToArray()));
        if (reply.BotProfileBytes is not { Length: > 0 } data) return null;
        try
        {
            var profile = BotProfile.Decode(data);
            // Both the account and the signature must match. A profile for another account is
            // dropped even if it is validly signed.
            return profile.Id == user && profile.VerifySignature() ? profile : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>Searches the listed bot profiles this node holds whose username starts with a
    /// prefix (spec §17.18.9), most-active-first ordering when the node has the signals.</summary>
    public async Task<IReadOnlyList<BotProfile>> SearchBotsAsync(string query)
    {
        if (!Supports("bots")) return [];
        var reply = await RequestAsync(new Frame(FrameType.SearchBots, 0, RoomMessages.EncodeQuery(query ?? "")));
        // Unlisted profiles are removed even if the node returned them.
        return [.. (reply.Bots ?? []).Where(b => b.Listed)];
    }

    /// <summary>This node's featured bots (spec §17.15): the node's own standards-based
    /// showcase, none of it from prospective bot profiles; empty on a node without
    /// featured-bots — the caller shows nothing, never a "no" beside it (9.12).</summary>
    public async Task<IReadOnlyList<BotProfile>> FeaturedBotsAsync()
    {
        if (!Supports("featured-bots")) return [];
        var reply = await RequestAsync(new Frame(FrameType.ListFeaturedBots, 0, []));
        return [.. (reply.Bots ?? []).Where(b => b.Listed)];
    }

    /// <summary>
    /// Pins or unpins a bot to its own node's lists (spec §17.18.10): <paramref name="bot"/> is
    /// proven THIS account's by a signature from its master; the node governs the lists
    /// itself and can refuse — the reply is the whole story, the caller shows nothing
    /// it wasn't told.
    /// </summary>
    public Task<NodeReply> PinBotAsync(UserId bot, bool featured) =>
        RequestAsync(new Frame(FrameType.PinBot, 0, BotMessages.EncodePin(new BotMessages.Pin(bot, featured))));

    /// <summary>
    /// Searches the node's known rooms (spec §12.12.1): every signed listing starting
    /// with the query. There is no global room list and never will be (§2.2) — a client
    /// queries the node it's talking to. Sent to verified hosting nodes only: a side
    /// node (including this one) answers that it isn't a host, and the signed rows
    /// those answers carry disclose interest the enquirer never asked to share.
    /// </summary>
    public Task<NodeReply> SearchRoomsAsync(string query) =>
        RequestAsync(new Frame(FrameType.SearchRooms, 0, RoomMessages.EncodeQuery(query)));

    /// <summary>
    /// Pins or unpins a room on its responsible nodes (spec §12.12.1): the client proves
    /// the room is its own by presenting its management-key signing key (the operation
    /// forgeable from the key), and the node governs both lists itself — the reply is
    /// the whole story, the client shows nothing it wasn't told.
    /// </summary>
    public Task<NodeReply> PinRoomAsync(SealedObjectId room, bool pinned) =>
        RequestAsync(new Frame(FrameType.PinRoom, 0, RoomMessages.Encode(new RoomMessages.Pin(room, pinned))));

    /// <summary>
    /// Starts a call with a person (spec §13.5.2, §17.9): the node creates a user-call room (management
    /// keys published, this device as first owner), posts the start into the callee's mailbox,
    /// and returns the session for the room join — live values, rosters, tickets, then pings in.
    /// </summary>
    public async Task<(VoiceMessages.Started? Session, string Problem)> StartCallAsync(UserId callee)
    {
        var reply = await RequestAsync(new Frame(FrameType.StartCall, 0,
            VoiceMessages.Encode(new VoiceMessages.Start(callee))));
        if (reply.Data is not { } data) return (null, reply.Message);
        try
        {
            var started = VoiceMessages.DecodeStarted(data);
            // Both signatures must verify, and the ticket's sponsor must be the node this
            // connection verified. Without a Node, no sponsor can match, so the session is
            // refused.
            return !started.Session.VerifySignature() || !started.Ticket.VerifySignature()
                   || started.Ticket.Sponsor != Node?.Id
                ? (null, "The node's call session didn't check out.")
                : (started, "");
        }
        catch (FormatException) { return (null, "The node's answer couldn't be read."); }
    }

    /// <summary>Re-issues the sponsor ticket for a session this client has joined (spec §14.5):
    /// valid through the later of the heartbeat window and its association window (§14.5.2).</summary>
    public async Task<(VoiceTicket? Ticket, string Problem)> GetCallTicketAsync(byte[] session)
    {
        var reply = await RequestAsync(new Frame(FrameType.GetCallTicket, 0,
            VoiceMessages.EncodeSessionId(session)));
        if (reply.Data is not { } data) return (null, reply.Message);
        try
        {
            var ticket = VoiceTicket.Decode(data);
            // A ticket whose signature fails is refused. Nothing else in it is checked here.
            return ticket.VerifySignature() ? (ticket, "") : (null, "The node's ticket didn't check out.");
        }
        catch (FormatException) { return (null, "The node's answer couldn't be read."); }
    }

    /// <summary>Sends a device's WebRTC offer (spec §14.6.1): the node verifies it skip-packet-
    /// signed by a member device and relays it to every other present; returns the sponsor's
    /// answer SDP, or null with a problem otherwise.</summary>
    public async Task<(string? AnswerSdp, string Problem)> JoinCallAsync(byte[] session,
        VoiceTicket? ticket, string offerSdp)
    {
        var reply = await RequestAsync(new Frame(FrameType.JoinCall, 0,
            VoiceMessages.Encode(new VoiceMessages.Join(session, ticket, offerSdp))));
        // The answer body is taken as UTF-8 SDP text.
        return reply.Data is { } answer ? (System.Text.Encoding.UTF8.GetString(answer), "")
                                        : (null, reply.Message);
    }

    /// <summary>A channel's join (spec §18.4.1), with the write-signed proof when this
    /// client holds the room's write key on an own-signing node (§18.3).</summary>
    public async Task<(VoiceMessages.Started? Session, string Problem)> JoinVoiceChannelAsync(
        SealedObjectId room, string channel, SigningKeyPair? writeKey = null)
    {
        // The proven join is built only when a write key is given, the node advertises
        // voice-join-proof and a device is known. Otherwise a plain join is sent and the write key
        // goes unused.
        VoiceMessages.ChannelJoin join = writeKey is not null
            && Supports("voice-join-proof") && _device is { } me
            ? VoiceMessages.ProvenJoin(room, channel, me.UserId, me.DeviceKey.PublicKey,
                writeKey, DateTimeOffset.UtcNow)
            : new VoiceMessages.ChannelJoin(room, channel);
        var reply = await RequestAsync(new Frame(FrameType.JoinVoiceChannel, 0,
            VoiceMessages.Encode(join)));
        if (reply.Data is not { } data) return (null, reply.Message);
        try
        {
            var started = VoiceMessages.DecodeStarted(data);
            // Same checks as StartCallAsync, plus the session must be a channel session.
            return !started.Session.VerifySignature() || started.Session.Kind != VoiceSessionKind.ChannelVoice
                   || !started.Ticket.VerifySignature() || started.Ticket.Sponsor != Node?.Id
                ? (null, "The node's call session didn't check out.")
                : (started, "");
        }
        catch (FormatException) { return (null, "The node's answer couldn't be read."); }
    }

    /// <summary>Reads the node's voice capabilities and owner catalogue (spec §17.15).</summary>
    public async Task<VoiceMessages.Settings?> GetVoiceSettingsAsync()
    {
        var reply = await RequestAsync(new Frame(FrameType.VoiceSettings, 0, []));
        try { return reply.Data is { } data ? VoiceMessages.DecodeSettings(data) : null; }
        catch (FormatException) { return null; }
    }

    /// <summary>Saves the node owner's availability catalogue (spec §17.15.1), then refreshes the
    /// node's advertised features.</summary>
    public async Task<(VoiceMessages.Settings? Settings, string Problem)> SetVoiceSettingsAsync(
        bool enabled, bool hostForOthers)
    {
        var reply = await RequestAsync(new Frame(FrameType.VoiceSettings, 0,
            VoiceMessages.Encode(new VoiceMessages.Settings(enabled, hostForOthers, []))));
        if (reply.Data is not { } data) return (null, reply.Message);
        // Settings can change which features the node advertises, so they are fetched again. An
        // answer without a feature set keeps the old one.
        var features = await RequestAsync(new Frame(FrameType.GetFeatures, 0, []));
        Features = features.Features ?? Features;
        // Changed fires before the settings are decoded. Listeners see the new features even when
        // the settings answer turns out unreadable.
        Changed?.Invoke();
        try { return (VoiceMessages.DecodeSettings(data), ""); }
        catch (FormatException) { return (null, "The node's answer couldn't be read."); }
    }

    /// <summary>Fires on a node's roster broadcast (spec §14.6.3), pushed to this device.</summary>
    public event Action<VoiceMessages.Roster>? RosterPushed;

    /// <summary>The node told this device its call moved to a sibling it holds (spec §14.15.9):
    /// reconnect to the sibling and offer again there (the session id is unchanged).</summary>
    public event Action<byte[]>? CallMoved;

    /// <summary>Leaves a call (spec §14.7.1); the node updates the roster and ends an
    /// empty session.</summary>
    public Task<NodeReply> LeaveCallAsync(byte[] session) =>
        RequestAsync(new Frame(FrameType.LeaveCall, 0,
            VoiceMessages.EncodeSessionId(session)));

    /// <summary>
    /// Fires when a node pushes mailbox items to this client (spec §17.9.4): typically a callee's
    /// voice start for an incoming call, landing within the node's reconnect window.
    /// </summary>
    public event Action<IReadOnlyList<MailboxMessages.Item>>? MailboxItemsPushed;

    /// <summary>
    /// Deposits a sealed item in a contact's mailbox (spec §17.9.1): shaped for this node to
    /// forward, onion-routed toward <paramref name="recipient"/>'s home when the system supports it
    /// (§17.9.2); clean delivery once the contact is online and this node is their home.
    /// </summary>
    public Task<NodeReply> DeliverAsync(UserId recipient, PublicKey recipientDevice, byte[] item) =>
        RequestAsync(new Frame(FrameType.Deliver, 0,
            MailboxMessages.Encode(new MailboxMessages.Deliver(recipient, recipientDevice, item))));

    /// <summary>
    /// Collects everything still waiting for this device at its account's home node (spec §17.9.3).
    /// Held items keep their identifiers for <see cref="AckAsync"/>.
    /// </summary>
    public async Task<IReadOnlyList<MailboxMessages.Item>> FetchMailboxAsync()
    {
        var reply = await RequestAsync(new Frame(FrameType.FetchMailbox, 0, []));
        return reply.Mailbox ?? [];
    }

    /// <summary>Removes collected items from this device's mailbox at the node (spec §17.9.4/§17.9.6).</summary>
    public Task<NodeReply> AckAsync(IReadOnlyList<ulong> ids) =>
        RequestAsync(new Frame(FrameType.AckMailbox, 0, MailboxMessages.Encode(new MailboxMessages.Ack(ids))));

    public async Task DisconnectAsync()
    {
        // The timer is stopped first, so a daily tick can't start a lookup against a connection
        // that is being torn down.
        _keepAlive?.Dispose();
        _keepAlive = null;
        var socket = _socket;
        // The field is cleared before closing, so new requests and sends fail at once with "Not
        // connected." instead of writing to a closing socket.
        _socket = null;
        if (socket is not null)
        {
            try
            {
                if (socket.State == WebSocketState.Open)
                {
                    // Closing is bounded to 2 seconds, so an unresponsive node can't hold up a
                    // disconnect. A timeout is absorbed like the other close errors.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token);
                }
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException
                                           or InvalidOperationException or OperationCanceledException) { }
        }
        if (_receiveStop is not null)
        {
            // Cancellation comes before the socket is disposed. The read loop then sees a
            // requested stop and doesn't report "The node closed the connection." over this
            // disconnect.
            await _receiveStop.CancelAsync();
            _receiveStop.Dispose();
            _receiveStop = null;
        }
        socket?.Dispose();
        // Every request still waiting is canceled. Its caller gets an OperationCanceledException
        // and doesn't wait out the 15-second timeout.
        FailPending();
        Node = null;
        // LastError is carried over, so a failure message set just before a disconnect is still
        // visible. An already disconnected connection raises no further Changed.
        if (State != ConnectionState.Disconnected)
            SetState(ConnectionState.Disconnected, LastError);
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        // The lock is disposed only after the disconnect. A send attempted after this throws
        // ObjectDisposedException.
        _sendLock.Dispose();
    }

    // ---- Wire ------------------------------------------------------------

    private async Task<NodeReply> RequestAsync(Frame request)
    {
        // This fails fast when no socket is set. SendAsync reads the field again, so a disconnect
        // in between still fails there.
        var socket = _socket ?? throw new WebSocketException("Not connected.");
        // Ids start at 1, because the counter starts at 0 and is incremented before use. Once the
        // int passes int.MaxValue it wraps to int.MinValue, and the unchecked cast turns that into
        // 2147483648, so ids keep climbing as unsigned values until all 2^32 are used.
        uint requestId = unchecked((uint)Interlocked.Increment(ref _nextRequestId));
        request = request with { RequestId = requestId };
        // Continuations run asynchronously, so the read loop's TrySetResult never runs the
        // requester's code inline. Running it inline would stall reading every later frame until
        // that code returned.
        TaskCompletionSource<Frame> awaiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The awaiter is registered before the frame goes out, because a reply can arrive before
        // the await. A reply whose id has no entry here is dropped by the read loop.
        _pending[requestId] = awaiter;
        using CancellationTokenSource timeout = new(RequestTimeout);
        // When the timeout fires, the awaiter is canceled and the caller gets an
        // OperationCanceledException instead of a reply. The same token bounds the send, so a
        // blocked send also counts against the 15 seconds.
        await using var registration = timeout.Token.Register(() => awaiter.TrySetCanceled());
        try
        {
            await SendAsync(request, timeout.Token);
            var reply = await awaiter.Task;
            return ToReply(reply);
        }
        finally
        {
            // The entry is removed on every exit, including timeouts and send failures. A reply
            // that arrives later finds no entry and is dropped.
            _pending.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// Decodes a pushed live value, tolerating anything that isn't one (spec §17.1.3): the push arrives
    /// here raw, and a body that doesn't decode is dropped rather than tearing the connection down
    /// over a frame that has nothing to do with the stream.
    /// </summary>
    private static LiveMessages.Live? TryDecodeLive(byte[] body)
    {
        try { return LiveMessages.Decode(body); }
        catch (FormatException) { return null; }
    }

    /// <summary>Decodes one pushed deletion override (spec §12.10), tolerating anything else — the
    /// body is never trusted until the push handler verifies who sent it.</summary>
    private static RoomDelete? TryDecodeDelete(byte[] body)
    {
        try { return RoomDelete.Decode(body); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Reads one answer: a Response frame carries only a status and its words; any other frame is
    /// the answer itself (Ok), its body kept as Data and, for the kinds below, decoded into the
    /// field its type names — a body that doesn't decode leaves that field null.
    /// </summary>
    private static NodeReply ToReply(Frame reply)
    {
        if (reply.Type == FrameType.Response)
        {
            var response = ClientMessages.DecodeResponse(reply.Body);
            return new(response.Status, response.Message, Lookup: null);
        }
        var body = reply.Body;
        var answer = new NodeReply(ClientStatus.Ok, "", Data: body);
        return reply.Type switch
        {
            FrameType.LookupResult => answer with { Lookup = DecodeOr(() => ClientMessages.DecodeLookupResult(body), null) },
            FrameType.MailboxItems => answer with { Mailbox = DecodeOr(() => MailboxMessages.DecodeItems(body).Entries, null) },
            FrameType.HandleResult => answer with { Handle = DecodeOr(() => HandleMessages.DecodeResult(body), null) },
            FrameType.HandleSearchResults => answer with { Handles = DecodeOr(() => HandleMessages.DecodeSearchResults(body), null) },
            FrameType.RoomItems => answer with { RoomItems = DecodeOr(() => RoomMessages.DecodeItems(body), null) },
            FrameType.RoomDirectory => answer with { Directory = DecodeOr(() => RoomMessages.DecodeDirectory(body), null) },
            FrameType.Features => answer with { Features = DecodeOr(() => FeatureMessages.Decode(body), null) },
            FrameType.RoomHistoryInfo => answer with { History = DecodeOr(() => RoomMessages.DecodeHistoryInfo(body), null) },
            FrameType.BotSearchResults => answer with { Bots = DecodeOr(() => BotMessages.DecodeSearchResults(body), null) },
            FrameType.BotProfileResult => answer with { BotProfileBytes = body },
            FrameType.FilePiece => answer with { Piece = body },
            FrameType.FileLimits => answer with { FileLimits = DecodeOr(() => FileMessages.DecodeLimits(body), null) },
            FrameType.NodeUpdateInfo => answer with { NodeUpdate = DecodeOr(() => ReleaseMessages.DecodeNodeUpdate(body), null) },
            FrameType.NodeSettingsInfo => answer with { NodeSettings = DecodeOr(() => NodeSettingsMessages.DecodeInfo(body), null) },
            FrameType.RoomHostList => answer with { Hosts = DecodeOr(() => RoomMessages.DecodeHosts(body).Nodes, null) },
            FrameType.RoomOwnerList => answer with { RoomOwners = DecodeOr(() => RoomMessages.DecodeOwners(body).Users.ToHashSet(), null) },
            _ => answer,
        };
    }

    /// <summary>The one-time replacement prompt (spec §8.6): a different node answered at this address.
    /// The socket is disposed; <see cref="NodeChanged"/> carries the facts so the prompt can render
    /// naming both — the recorded node and the one answering now.</summary>
    private async Task<bool> StopForChangeAsync(NodeChange change)
    {
        // The socket is torn down first. DisconnectAsync doesn't touch NodeChanged, so setting it
        // afterwards can't be undone by that teardown.
        await DisconnectAsync();
        NodeChanged = change;
        // This replaces any earlier error with the change message, and Changed fires after
        // NodeChanged is set, so handlers can read both.
        SetState(ConnectionState.Disconnected,
            "A different node answered at this address than this app knew.");
        return false;
    }

    /// <summary>Loads this connection's device-local remembered device lists and known nodes for an
    /// account once (spec §4.8): every lookup and register answer is filtered through them.</summary>
    private async Task LoadMemoryAsync(UserId account)
    {
        // Reconnecting for the same account keeps the in-memory lists and nodes without reloading
        // them. A different account clears both first, so one account's memory never filters
        // another's answers.
        if (account == _memoryOwner) return;
        DeviceLists.Clear();
        KnownNodes.Clear();
        // The owner is set before loading. Even when a stored blob can't be read, later saves go
        // to this account and replace it.
        _memoryOwner = account;
        if (deviceListStore is { } store && await store.LoadAsync(account) is { } saved)
        {
            try { DeviceLists.Import(saved); }
            catch (FormatException) { }   // an unreadable saved blob is simply not remembered
        }
        // An unreadable known-node blob is dropped just like the device-list one, and the account
        // starts with no remembered nodes.
        if (knownNodeStore is { } nodeStore && await nodeStore.LoadAsync(account) is { } nodes)
        {
            try { KnownNodes.Import(nodes); }
            catch (FormatException) { }
        }
    }

    private async Task ReceiveLoopAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        try
        {
            // Push frame types are checked before request ids. A frame that is neither a known
            // push nor an answer to a pending request is ignored. Handlers run on this loop, so a
            // slow handler delays every reply behind it.
            while (await ReceiveFrameAsync(socket, cancellationToken) is { } frame)
            {
                // These decoders are not wrapped. A FormatException from any of them leaves the
                // loop, which then reports the connection as closed. Live and delete pushes go
                // through the tolerant decoders below, which return null instead.
                if (frame.Type == FrameType.MailboxPush)
                    MailboxItemsPushed?.Invoke(MailboxMessages.DecodeItems(frame.Body).Entries);
                else if (frame.Type == FrameType.PresencePush)
                    PresencePushed?.Invoke(ProfileMessages.DecodePresence(frame.Body));
                else if (frame.Type == FrameType.VoiceRoster)
                    RosterPushed?.Invoke(VoiceMessages.DecodeRoster(frame.Body));
                else if (frame.Type == FrameType.VoiceMove)
                    CallMoved?.Invoke(VoiceMessages.DecodeSessionId(frame.Body));
                else if (frame.Type == FrameType.RoomPush)
                    RoomItemsPushed?.Invoke(RoomMessages.DecodeItems(frame.Body));
                else if (frame.Type == FrameType.TemporaryEntriesPush)
                {
                    // The forward itself must decode, or the loop ends as above. After that, only
                    // individual entries may fail.
                    var forward = TemporaryMessages.DecodeForward(frame.Body);
                    var entries = new List<TemporaryEntry>();
                    foreach (var raw in forward.Entries)
                    {
                        try { entries.Add(TemporaryEntry.Decode(raw)); }
                        catch (FormatException) { }   // one malformed entry doesn't void the forward
                    }
                    // Entries are handed on under the forward's stated room without comparing it
                    // to each entry's own room. FetchTemporaryEntriesAsync does compare them.
                    TemporaryPushed?.Invoke(forward.Room, entries);
                }
                else if (frame.Type == FrameType.LivePush)
                {
                    if (TryDecodeLive(frame.Body) is { } live)
                        LivePushed?.Invoke(live);
                }
                else if (frame.Type == FrameType.RoomDeletedPush)
                {
                    if (TryDecodeDelete(frame.Body) is { } notice)
                        RoomDeletedPushed?.Invoke(notice);
                }
                else if (_pending.TryGetValue(frame.RequestId, out var awaiter))
                    awaiter.TrySetResult(frame);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or FormatException
                                        or OperationCanceledException or ObjectDisposedException) { }

        // A requested cancellation means DisconnectAsync stopped the loop, and it fails pending
        // requests and sets the state itself. Only a remote close, a receive error or an oversized
        // or malformed frame reaches this block.
        if (!cancellationToken.IsCancellationRequested)
        {
            FailPending();
            SetState(ConnectionState.Disconnected, "The node closed the connection.");
        }
    }

    private async Task SendAsync(Frame frame, CancellationToken cancellationToken)
    {
        var socket = _socket ?? throw new WebSocketException("Not connected.");
        // WebSocket allows only one send in flight at a time. Requests, keep-alives and the
        // handshake share this lock so their frames never interleave.
        await _sendLock.WaitAsync(cancellationToken);
        try { await socket.SendAsync(frame.Encode(), WebSocketMessageType.Binary, endOfMessage: true, cancellationToken); }
        finally { _sendLock.Release(); }
    }

    private async Task<Frame> ReceiveExpectedAsync(FrameType type, CancellationToken cancellationToken)
    {
        // Only called during the handshake, after _socket has been set and before the read loop
        // starts. This keeps the two readers from competing for frames.
        var frame = await ReceiveFrameAsync(_socket!, cancellationToken)
                    ?? throw new HandshakeException("The node closed the connection.");
        // A frame out of order fails the handshake. The HandshakeException is caught in
        // ConnectCoreAsync, which turns it into a failed connection.
        if (frame.Type != type) throw new HandshakeException($"Expected {type}, got {frame.Type}.");
        return frame;
    }

    /// <summary>
    /// Reads one whole WebSocket message, however many fragments it arrives in, and decodes it as a
    /// frame. A close message yields null, which ends the caller's loop.
    /// </summary>
    private static async Task<Frame?> ReceiveFrameAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new ArrayBufferWriter<byte>();
        ValueWebSocketReceiveResult result;
        do
        {
            // Asks for at least 16 KiB of free space per read. The buffer grows as fragments
            // arrive.
            result = await socket.ReceiveAsync(buffer.GetMemory(16384), cancellationToken);
            // The close check comes before Advance, so a close never adds bytes to the frame.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            buffer.Advance(result.Count);
            // The cap is checked after each fragment. A message is refused once it exceeds 1048576
            // bytes, so up to one fragment beyond the limit is buffered before the throw.
            if (buffer.WrittenCount > 1048576)
                throw new FormatException("Frame too large.");
        }
        while (!result.EndOfMessage);
        return Frame.Decode(buffer.WrittenMemory);
    }

    private void FailPending()
    {
        // Enumerating a ConcurrentDictionary while removing from it is permitted. RequestAsync's
        // own finally may remove the same id again, and that second removal is a no-op.
        foreach (var (id, awaiter) in _pending)
        {
            awaiter.TrySetCanceled();
            _pending.TryRemove(id, out _);
        }
    }

    private void SetState(ConnectionState state, string? error)
    {
        State = state;
        // Every state change also overwrites LastError, with null on success states.
        LastError = error;
        // Raised on the calling thread, which can be the read loop or the keep-alive timer.
        Changed?.Invoke();
    }
}
