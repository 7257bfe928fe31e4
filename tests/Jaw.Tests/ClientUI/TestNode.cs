/*
 * Listens on a loopback port for WebSocket clients, takes each through the node side of the
 * handshake and device auth, then loops reading request frames and replying with the answer tagged
 * with the request's id. The constructor starts the listener and the accept loop, so a test can
 * connect as soon as it holds an instance; RunAsync gives each accepted socket its own ServeAsync
 * task. Serve keeps state shared by all connections: accounts, room logs, mailbox entries and
 * pieces live in fields guarded by locks or concurrent dictionaries, and room posts and deliveries
 * are pushed to the other matching connections. DisposeAsync cancels the shared token, disposes
 * the sockets and closes the listener, which ends the accept loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using Jaw.Core.Records;

namespace Jaw.Tests.ClientUI;

/// <summary>
/// A node stand-in on 127.0.0.1 for client tests: it runs the node's half of the client
/// connection flow with Core's ClientHandshake, then answers each request frame through
/// <see cref="Answer"/> (null: no answer; the default keeps accounts, rooms, mailboxes and
/// pieces in memory the way a node would, without checking them) and can push frames.
/// </summary>
sealed class TestNode : IAsyncDisposable
{
    /// <summary>
    /// Closing it in DisposeAsync makes GetContextAsync throw, and that is what ends RunAsync.
    /// </summary>
    readonly HttpListener _listener = new();
    /// <summary>
    /// Cancelled on dispose; its token goes to every socket send and receive so pending calls end
    /// with the instance.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Connections that passed device auth, in arrival order, so PushAsync targets the newest.
    /// Locking this list also guards each Client's Rooms set.
    /// </summary>
    readonly List<Client> _clients = [];
    /// <summary>
    /// Keyed by user id; a second Register for the same user replaces the first.
    /// </summary>
    readonly ConcurrentDictionary<UserId, (UserRecord User, DeviceList Devices)> _accounts = new();
    /// <summary>
    /// Encoded items per room in post order; an item's index in its list is the position
    /// FetchRoom's From counts from. Each list is locked on its own.
    /// </summary>
    readonly ConcurrentDictionary<SealedObjectId, List<byte[]>> _rooms = new();
    /// <summary>
    /// Keyed by the upper-case hex of the SHA-256 of the piece, the same form GetPiece builds from
    /// the requested hash.
    /// </summary>
    readonly ConcurrentDictionary<string, byte[]> _pieces = new();
    /// <summary>
    /// Each entry remembers its recipient device; entries leave only through AckMailbox.
    /// </summary>
    readonly List<(PublicKey Device, MailboxMessages.Item Item)> _mail = [];
    /// <summary>
    /// Raised with Interlocked.Increment, so the first mailbox id is 1 and ids stay distinct across
    /// connections.
    /// </summary>
    ulong _mailIds;

    sealed class Client(WebSocket socket)
    {
        public WebSocket Socket { get; } = socket;
        /// <summary>
        /// One permit: replies and pushes sent from other connections' tasks are serialised, since
        /// a WebSocket allows only one send in progress at a time.
        /// </summary>
        public SemaphoreSlim Send { get; } = new(1, 1);
        /// <summary>
        /// Set after device auth; Deliver routing and the mailbox fetch and ack compare against it.
        /// </summary>
        public PublicKey? Device { get; set; }
        /// <summary>
        /// Rooms this connection asked to host; PostRoomItem pushes only to connections holding the
        /// room here.
        /// </summary>
        public HashSet<SealedObjectId> Rooms { get; } = [];
    }

    public TestNode(SigningKeyPair? key = null, int? port = null)
    {
        Key = key ?? SigningKeyPair.Generate();
        Port = port ?? FreePort();
        Endpoint = new Uri($"ws://127.0.0.1:{Port}/ws/client");
        // Advertises the loopback endpoint with sequence 1; its encoding is what the client
        // receives as the node's hello.
        Record = NodeRecord.Create(Key, [Endpoint.ToString()], 1, DateTimeOffset.UtcNow);
        // HttpListener needs the trailing slash; it accepts the WebSocket upgrade on the http form
        // of the same path as Endpoint.
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/ws/client/");
        _listener.Start();
        // Tests may replace Answer; a null result sends nothing back for that request.
        Answer = Serve;
        // Not awaited: the accept loop runs for the life of the instance.
        _ = RunAsync();
    }

    public SigningKeyPair Key { get; }
    public int Port { get; }
    public NodeRecord Record { get; }
    public Uri Endpoint { get; }
    /// <summary>The key the last device proved, or null for an anonymous one.</summary>
    public PublicKey? ProvenDevice { get; private set; }
    /// <summary>Signs the finish with this key instead of the node's own (a node that can't prove itself).</summary>
    public SigningKeyPair? SignFinishWith { get; init; }
    /// <summary>
    /// Returned for GetFeatures before Answer is consulted, so a replaced Answer never sees that
    /// request.
    /// </summary>
    public string[] Features { get; set; } =
        [NodeFeatures.Files, NodeFeatures.Rooms, NodeFeatures.RoomIdsV2, NodeFeatures.ObjectHeaders, NodeFeatures.TimedItems];
    public Func<Frame, Frame?> Answer { get; set; }
    /// <summary>
    /// Every request after auth, GetFeatures included, in receive order; readers should lock the
    /// list as ServeAsync does.
    /// </summary>
    public List<Frame> Requests { get; } = [];
    /// <summary>
    /// Completed when the first connection passes device auth; later connections find it already
    /// set. Continuations run asynchronously so awaiting test code does not run on the serve loop.
    /// </summary>
    public TaskCompletionSource Authenticated { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Built with request id 0; ServeAsync stamps the real id before sending.
    /// </summary>
    public static Frame Status(ClientStatus status, string message) =>
        new(FrameType.Response, 0, ClientMessages.Encode(new ClientMessages.Response(status, message)));

    /// <summary>Pushes to the connection that came last.</summary>
    public Task PushAsync(Frame frame)
    {
        Client client;
        // With no authenticated connection yet, _clients[^1] throws.
        lock (_clients) client = _clients[^1];
        return SendAsync(client, frame);
    }

    async Task RunAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            WebSocket socket;
            // No subprotocol is negotiated (null).
            try { socket = (await (await _listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket; }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            // Each connection is served on its own task so a slow client does not hold up
            // accepting the next.
            _ = ServeAsync(new Client(socket));
        }
    }

    /// <summary>
    /// Answer receives only the frame, so ServeAsync puts the connection here just before calling
    /// it and Serve reads it synchronously on the same thread.
    /// </summary>
    [ThreadStatic] static Client? _current;

    async Task ServeAsync(Client client)
    {
        try
        {
            // Step order: read the client hello, send the node record, send the finish signed over
            // the record and the hello body, send the device auth hello, then read the device's
            // finish.
            var hello = await ReceiveAsync(client);
            await SendAsync(client, new Frame(FrameType.ClientHello, 0, Record.Encode()));
            await SendAsync(client, new Frame(FrameType.ClientAuth, 0,
                ClientHandshake.CreateNodeFinish(SignFinishWith ?? Key, Record.Encode(), hello!.Body)));
            await SendAsync(client, new Frame(FrameType.DeviceAuthHello, 0, DeviceAuthHello.Current.Encode()));
            var finish = DeviceAuthFinish.Decode((await ReceiveAsync(client))!.Body);
            // An anonymous finish skips the check; a named device must have signed over this
            // node's key and the nonce from the client hello. On failure the method returns and
            // the client is never added, so it gets no further replies.
            if (!finish.IsAnonymous && !finish.Verify(Key.PublicKey, ClientHandshake.ReadClientHello(hello.Body).Nonce))
                return;
            // Each connection overwrites ProvenDevice, so it reflects the most recent one.
            ProvenDevice = client.Device = finish.Device;
            // Added only after auth, so pushes never reach a connection still in the handshake.
            lock (_clients) _clients.Add(client);
            Authenticated.TrySetResult();
            // ReceiveAsync returns null on a close message, which ends the loop.
            while (await ReceiveAsync(client) is { } request)
            {
                Frame? answer;
                lock (Requests) Requests.Add(request);
                if (request.Type == FrameType.GetFeatures)
                    answer = new Frame(FrameType.Features, 0, FeatureMessages.Encode(Features));
                else
                {
                    _current = client;
                    answer = Answer(request);
                }
                // `with` copies the answer with the request's id so the client can match it;
                // answers themselves are built with 0.
                if (answer is not null) await SendAsync(client, answer with { RequestId = request.RequestId });
            }
        }
        catch (Exception ex) when (ex is WebSocketException or HttpListenerException or ObjectDisposedException
            or OperationCanceledException or FormatException) { }
    }

    /// <summary>The default answers: what a node keeps, kept in memory.</summary>
    public Frame? Serve(Frame request)
    {
        // Only meaningful when called from ServeAsync's loop, which sets _current first.
        var client = _current!;
        switch (request.Type)
        {
            case FrameType.Register:
                var register = ClientMessages.DecodeRegister(request.Body);
                // A later Register for the same user replaces the stored user and devices.
                _accounts[register.User.Id] = (register.User, register.Devices);
                return Status(ClientStatus.Ok, "Registered.");
            case FrameType.Lookup:
                var lookup = ClientMessages.DecodeLookup(request.Body);
                var found = _accounts.TryGetValue(lookup.User, out var account);
                // An unknown user gets a LookupResult with both parts null rather than an error
                // status.
                return new Frame(FrameType.LookupResult, 0, ClientMessages.Encode(
                    new ClientMessages.LookupResult(found ? account.User : null, found ? account.Devices : null)));
            case FrameType.HostRoom:
                lock (_clients) client.Rooms.Add(RoomMessages.DecodeHost(request.Body).Room);
                return Status(ClientStatus.Ok, "Hosted.");
            case FrameType.PostRoomItem:
                var item = SealedItem.Decode(request.Body);
                // A timed item gets this node's receipt, as a receiving node gives it.
                var stored = (item.IsTimed ? item.WithReceipt(Key) : item).Encode();
                // GetOrAdd creates an empty log the first time a room is seen.
                var held = _rooms.GetOrAdd(item.Room, _ => []);
                lock (held) held.Add(stored);
                Client[] others;
                // Copies the matching connections under the lock, the poster excluded, then sends
                // outside it.
                lock (_clients) others = [.. _clients.Where(c => c != client && c.Rooms.Contains(item.Room))];
                foreach (var other in others)
                    _ = SendAsync(other, new Frame(FrameType.RoomPush, 0,
                        RoomMessages.Encode(new RoomMessages.Items(item.Room, 0, [stored]))));
                return Status(ClientStatus.Ok, "Posted.");
            case FrameType.FetchRoom:
                var fetch = RoomMessages.DecodeFetch(request.Body);
                // Fetching an unknown room creates its empty log and returns an empty page.
                var items = _rooms.GetOrAdd(fetch.Room, _ => []);
                byte[][] page;
                // From is an index into the log: with 5 items and From 2 the page holds items 2 to
                // 4 and the next position is 2 + 3 = 5. A From past the end gives an empty page
                // and hands From back unchanged.
                lock (items) page = [.. items.Skip((int)fetch.From)];
                return new Frame(FrameType.RoomItems, 0, RoomMessages.Encode(
                    new RoomMessages.Items(fetch.Room, fetch.From + (ulong)page.Length, page)));
            case FrameType.GetRoomOwners:
                return new Frame(FrameType.RoomOwnerList, 0, RoomMessages.Encode(
                    new RoomMessages.Owners(RoomMessages.DecodeOwnersQuery(request.Body).Room, [])));
            case FrameType.GetRoomHosts:
                return new Frame(FrameType.RoomHostList, 0, RoomMessages.Encode(
                    new RoomMessages.Hosts(RoomMessages.DecodeHostsQuery(request.Body).Room, [Record.Id])));
            case FrameType.Deliver:
                var deliver = MailboxMessages.DecodeDeliver(request.Body);
                var mail = new MailboxMessages.Item(Interlocked.Increment(ref _mailIds), deliver.Item);
                lock (_mail) _mail.Add((deliver.RecipientDevice, mail));
                Client[] recipients;
                // Pushes to every live connection proven as the recipient device, in addition to
                // storing the item.
                lock (_clients) recipients = [.. _clients.Where(c => c.Device == deliver.RecipientDevice)];
                foreach (var recipient in recipients)
                    _ = SendAsync(recipient, new Frame(FrameType.MailboxPush, 0,
                        MailboxMessages.Encode(new MailboxMessages.Items([mail]))));
                return Status(ClientStatus.Ok, "Delivered.");
            case FrameType.FetchMailbox:
                MailboxMessages.Item[] waiting;
                // Returns all unacknowledged items for this connection's device in delivery order
                // without removing them.
                lock (_mail) waiting = [.. _mail.Where(m => m.Device == client.Device).Select(m => m.Item)];
                return new Frame(FrameType.MailboxItems, 0, MailboxMessages.Encode(new MailboxMessages.Items(waiting)));
            case FrameType.AckMailbox:
                var acked = MailboxMessages.DecodeAck(request.Body).Ids.ToHashSet();
                // Removes only the listed ids that belong to this connection's device; unknown ids
                // are ignored.
                lock (_mail) _mail.RemoveAll(m => m.Device == client.Device && acked.Contains(m.Item.Id));
                return Status(ClientStatus.Ok, "Removed.");
            case FrameType.PutPiece:
                var piece = FileMessages.DecodePut(request.Body).Piece;
                // Content-addressed: putting the same bytes again replaces an identical entry.
                _pieces[Convert.ToHexString(SHA256.HashData(piece))] = piece;
                return Status(ClientStatus.Ok, "Stored.");
            case FrameType.GetPiece:
                var hash = Convert.ToHexString(FileMessages.DecodeFetch(request.Body).Hash);
                return _pieces.TryGetValue(hash, out var bytes)
                    ? new Frame(FrameType.FilePiece, 0, bytes)
                    : Status(ClientStatus.NotFound, "No such piece.");
            case FrameType.GetFileLimits:
                return new Frame(FrameType.FileLimits, 0, FileMessages.Encode(new FileMessages.Limits(0)));
            default:
                // Any other request type gets an Ok status with an empty message.
                return Status(ClientStatus.Ok, "");
        }
    }

    async Task SendAsync(Client client, Frame frame)
    {
        // Waits for the per-client permit; errors from closed or cancelled sockets are swallowed
        // so unawaited pushes cannot fault.
        await client.Send.WaitAsync();
        try { await client.Socket.SendAsync(frame.Encode(), WebSocketMessageType.Binary, true, _stop.Token); }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException) { }
        finally { client.Send.Release(); }
    }

    async Task<Frame?> ReceiveAsync(Client client)
    {
        // A message must fit in 1 << 20 = 1,048,576 bytes; fragments are appended until
        // EndOfMessage.
        var buffer = new byte[1 << 20];
        var length = 0;
        WebSocketReceiveResult result;
        do
        {
            result = await client.Socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), _stop.Token);
            // A close message yields null, which ends ServeAsync's request loop.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            length += result.Count;
        }
        while (!result.EndOfMessage);
        // Decodes only the bytes received, not the rest of the buffer.
        return Frame.Decode(buffer.AsMemory(0, length));
    }

    static int FreePort()
    {
        // Binding port 0 lets the OS pick a free loopback port; the probe is released when the
        // method returns so the listener can take it.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so pending sends and receives end, then dispose the sockets and close the
        // listener, which ends RunAsync.
        await _stop.CancelAsync();
        lock (_clients) foreach (var client in _clients) client.Socket.Dispose();
        _listener.Close();
    }
}
