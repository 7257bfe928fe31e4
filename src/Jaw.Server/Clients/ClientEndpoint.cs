using System.Net.WebSockets;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using Jaw.Server.Bots;
using Jaw.Server.Naming;
using Jaw.Server.Objects;
using Jaw.Server.Peers;
using Jaw.Server.Profiles;
using Jaw.Server.Rooms;
using Jaw.Server.Timelines;
using Jaw.Server.Updates;

namespace Jaw.Server.Clients;

/// <summary>
/// The node's door for clients (/ws/client). A socket is admitted against its source's cap (<see cref="TryAdmit"/>),
/// then <see cref="RunAsync"/> runs the connection flow as the client speaks it (see <see cref="ClientHandshake"/>:
/// the client's hello, the node's record and finish, the call for a device proof, the device's finish) and one
/// <see cref="ClientSession"/> for the socket: each request is answered by the handler that owns its kind, under the
/// request's id, and what <see cref="SessionPushes"/> delivers goes out as pushes with id 0.
/// </summary>
public sealed partial class ClientEndpoint
{
    /// <summary>How long the connection flow may take, from the socket's opening.</summary>
    public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(30);

    private readonly IServiceProvider _services;
    private readonly ClientAdmission _admission;
    private readonly LocalNode _local;
    private readonly HomeUsers _homeUsers;
    private readonly NodeOwners _owners;
    private readonly SessionPushes _pushes;
    private readonly ILogger<ClientEndpoint> _logger;
    private readonly IReadOnlyList<Route> _routes;

    private delegate Task<Frame> Answer(ClientSession session, Frame request, CancellationToken cancellationToken);

    /// <summary>Which request kinds a handler owns, and how a session's request reaches it.</summary>
    private sealed record Route(Func<FrameType, bool> Owns, Answer Answer);

    public ClientEndpoint(IServiceProvider services, ClientOptions options, LocalNode local, HomeUsers homeUsers,
        NodeOwners owners, SessionPushes pushes, ILogger<ClientEndpoint> logger)
    {
        _services = services;
        _admission = new ClientAdmission(options);
        _local = local;
        _homeUsers = homeUsers;
        _owners = owners;
        _pushes = pushes;
        _logger = logger;
        // One line per handler; the handlers are resolved when a request comes, so a part adds its request kinds with
        // its handler class and one line here.
        _routes =
        [
            new(AccountClientHandler.Owns, (s, f, _) => Done(Get<AccountClientHandler>().Handle(s, f))),
            new(NodeClientHandler.Owns, (s, f, _) => Done(Get<NodeClientHandler>().Handle(IsOwner(s), f))),
            new(TemporaryClientHandler.Owns, (s, f, _) => Signed(s, (user, registered) =>
                Done(Get<TemporaryClientHandler>().Handle(user, registered, f)))),
            new(TimelineClientHandler.Owns, (s, f, c) => Signed(s, (user, registered) =>
                Get<TimelineClientHandler>().HandleAsync(user, registered, f, c))),
            new(ReleaseClientHandler.Owns, (s, f, _) => Done(Get<ReleaseClientHandler>().Handle(IsOwner(s), f))),
            new(Storage.Files.FileClientHandler.Owns, (s, f, c) => Signed(s, (user, registered) =>
                Get<Storage.Files.FileClientHandler>().HandleAsync(user, registered, f, c))),
            new(HandleClientHandler.Owns, (s, f, _) => Done(Get<HandleClientHandler>().Handle(f))),
            new(ProfileClientHandler.Owns, (s, f, c) => Get<ProfileClientHandler>().HandleAsync(s, IsRegistered(s), IsOwner(s), f, c)),
            new(BotClientHandler.Owns, (s, f, _) => Done(Get<BotClientHandler>().Handle(IsOwner(s), f))),
            new(RoomClientHandler.Owns, (s, f, _) => Done(Get<RoomClientHandler>().Handle(s, IsRegistered(s), IsOwner(s), f))),
            new(MailboxClientHandler.Owns, (s, f, c) => Get<MailboxClientHandler>().HandleAsync(s, IsRegistered(s), IsOwner(s), f, c)),
            new(Voice.VoiceClientHandler.Owns, (s, f, c) => Get<Voice.VoiceClientHandler>().HandleAsync(s, IsRegistered(s), f, c)),
            new(Forwarding.ForwarderClientHandler.Owns, (s, f, c) => Get<Forwarding.ForwarderClientHandler>().HandleAsync(IsRegistered(s), f, c)),
            new(NodeApps.NodeAppClientHandler.Owns, (s, f, c) => Signed(s, (user, registered) =>
                Get<NodeApps.NodeAppClientHandler>().HandleAsync(user, registered, f, c))),
        ];
    }

    /// <summary>A place for one more socket from this source (see <see cref="ClientAdmission.SourceOf"/>), held until
    /// disposed; null when the source has all it may have.</summary>
    public ClientAdmission.Lease? TryAdmit(string source) => _admission.TryAdmit(source);

    /// <summary>Runs the connection flow and then the session over an open WebSocket until it ends. The socket stays
    /// the caller's to dispose.</summary>
    public async Task RunAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(socket);
        using var frames = new FrameSocket(socket);
        try
        {
            PublicKey? device;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(HandshakeTimeout);
                device = await HandshakeAsync(frames, timeout.Token);
            }

            // A device on the list of an account at home here acts for it from the start. Any other session holds one
            // of the places for sessions no account here names, until it registers.
            var user = device is null ? null : _homeUsers.UserOf(device);
            var unregistered = user is null ? _admission.TryUnregistered() : null;
            if (user is null && unregistered is null)
            {
                LogBusy();
                await CloseQuietlyAsync(frames, WebSocketCloseStatus.EndpointUnavailable, "Too many sessions without an account.");
                return;
            }
            var session = new ClientSession(frames, device, user, unregistered, cancellationToken);
            try
            {
                await ServeAsync(session);
            }
            finally
            {
                session.Dispose();
            }
            await CloseQuietlyAsync(frames, WebSocketCloseStatus.NormalClosure, "Session ended.");
        }
        catch (HandshakeException e)
        {
            LogRefused(e.Message);
            await CloseQuietlyAsync(frames, WebSocketCloseStatus.PolicyViolation, "Handshake refused.");
        }
        catch (OperationCanceledException)
        {
            // The handshake ran out of time, or the request or the node stopped.
            await CloseQuietlyAsync(frames, WebSocketCloseStatus.NormalClosure, "Closing.");
        }
        catch (Exception e) when (e is WebSocketException or IOException or FormatException)
        {
            LogBroken(e.Message);
            await CloseQuietlyAsync(frames, WebSocketCloseStatus.ProtocolError, "Protocol error.");
        }
    }

    /// <summary>
    /// The node's side of the connection flow; returns the device key the client proved, or null for an anonymous
    /// device.
    /// </summary>
    private async Task<PublicKey?> HandshakeAsync(FrameSocket frames, CancellationToken cancellationToken)
    {
        var clientHello = await ExpectAsync(frames, FrameType.ClientHello, cancellationToken);
        var nodeHello = _local.Record.Encode();
        // The finish reads the client's hello first, so a malformed one, or one naming no version this node speaks,
        // ends the flow before the node says anything.
        var finish = ClientHandshake.CreateNodeFinish(_local.Identity.Key, nodeHello, clientHello);
        await frames.SendAsync(new Frame(FrameType.ClientHello, body: nodeHello), cancellationToken);
        await frames.SendAsync(new Frame(FrameType.ClientAuth, body: finish), cancellationToken);
        // Sent to every client; one with no key to prove answers without waiting for it.
        await frames.SendAsync(new Frame(FrameType.DeviceAuthHello, body: DeviceAuthHello.Current.Encode()), cancellationToken);
        var proof = DeviceAuthFinish.Decode(await ExpectAsync(frames, FrameType.ClientAuth, cancellationToken));
        if (proof.IsAnonymous)
            return null;
        return proof.Verify(_local.Identity.Key.PublicKey, ClientHandshake.ReadClientHello(clientHello).Nonce)
            ? proof.Device
            : throw new HandshakeException("The device didn't prove its key.");
    }

    /// <summary>Opens the session's pushes, then answers its requests until it ends.</summary>
    private async Task ServeAsync(ClientSession session)
    {
        session.PushId = _pushes.Open(new SessionPushes.Pusher(
            Items: (room, items) =>
            {
                foreach (var batch in RoomMessages.Batches(items))
                    session.Send(new Frame(FrameType.RoomPush, body: RoomMessages.Encode(new RoomMessages.Items(room, 0, batch))));
            },
            // A live item goes to everyone watching but the session it came from.
            Live: (room, item, origin) =>
            {
                if (!ReferenceEquals(origin, session))
                    session.Send(new Frame(FrameType.LivePush, body: LiveMessages.Encode(new LiveMessages.Live(room, item))));
            },
            Temporary: (room, entry) => session.Send(new Frame(FrameType.TemporaryEntriesPush,
                body: TemporaryMessages.Encode(new TemporaryMessages.Forward(room, [entry], [])))),
            Deleted: delete => session.Send(new Frame(FrameType.RoomDeletedPush, body: delete.Encode()))));
        LogOpened(session.Device?.ToString() ?? "an anonymous device", session.User?.ToString() ?? "none yet");
        // Its account is around while the session is open.
        _services.GetService<PresenceTracker>()?.Attach(session);
        // A device back on a call it had joined hears the call on this session from now on.
        if (session.Device is { } device)
            _services.GetService<Voice.CallSessions>()?.Reattach(device, push => Task.FromResult(session.Send(push)));
        var sender = Task.Run(session.RunSenderAsync);
        try
        {
            while (await session.ReceiveAsync() is { } request)
            {
                await session.Requests.WaitAsync(session.Closing);
                _ = AnswerAsync(session, request);
            }
        }
        finally
        {
            _pushes.Close(session.PushId);
            session.Close();
            await sender;
            // The requests still running finish before the session's state goes.
            for (var i = 0; i < ClientSession.MaxRequestsAtOnce; i++)
                await session.Requests.WaitAsync();
        }
    }

    /// <summary>Answers one request under its id; a kind no handler owns gets an answer saying so.</summary>
    private async Task AnswerAsync(ClientSession session, Frame request)
    {
        try
        {
            var route = _routes.FirstOrDefault(r => r.Owns(request.Type));
            var answer = route is null
                ? Status(ClientStatus.BadRequest, $"This node doesn't answer {request.Type} requests.")
                : await route.Answer(session, request, session.Closing);
            session.Send(answer with { RequestId = request.RequestId });
        }
        catch (OperationCanceledException)
        {
            // The session ended; nobody is waiting.
        }
        catch (Exception e)
        {
            // A handler that fails still answers, so the client doesn't wait out its timeout.
            LogFailed(request.Type, e);
            session.Send(Status(ClientStatus.Refused, "The node couldn't answer that.") with { RequestId = request.RequestId });
        }
        finally
        {
            session.Requests.Release();
        }
    }

    /// <summary>Whether the session acts for an account at home here.</summary>
    private bool IsRegistered(ClientSession session) => session.User is { } user && _homeUsers.Contains(user);

    private bool IsOwner(ClientSession session) => IsRegistered(session) && _owners.IsOwner(session.User!);

    /// <summary>For the handlers that answer an account: the session's, and whether it is at home here; a session with
    /// none is told to register.</summary>
    private Task<Frame> Signed(ClientSession session, Func<UserId, bool, Task<Frame>> answer) =>
        session.User is { } user
            ? answer(user, IsRegistered(session))
            : Done(Status(ClientStatus.NotRegistered, "Register with this node first."));

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    private static Task<Frame> Done(Frame frame) => Task.FromResult(frame);

    private static Frame Status(ClientStatus status, string message)
        => new(FrameType.Response, body: ClientMessages.Encode(new ClientMessages.Response(status, message)));

    private static async Task<byte[]> ExpectAsync(FrameSocket frames, FrameType type, CancellationToken cancellationToken)
    {
        var frame = await frames.ReceiveAsync(cancellationToken)
                    ?? throw new HandshakeException("The client closed during the handshake.");
        return frame.Type == type ? frame.Body : throw new HandshakeException($"Expected {type}, got {frame.Type}.");
    }

    private static async Task CloseQuietlyAsync(FrameSocket frames, WebSocketCloseStatus status, string reason)
    {
        using var bounded = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try
        {
            await frames.CloseAsync(status, reason, bounded.Token);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or ObjectDisposedException)
        {
            // The client is gone already.
        }
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Client session opened for {Device} (account: {User})")]
    private partial void LogOpened(string device, string user);

    [LoggerMessage(Level = LogLevel.Information, Message = "Refused a client handshake: {Reason}")]
    private partial void LogRefused(string reason);

    [LoggerMessage(Level = LogLevel.Information, Message = "A client session broke off: {Reason}")]
    private partial void LogBroken(string reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Turned a client away: the sessions of devices no account here names are all taken")]
    private partial void LogBusy();

    [LoggerMessage(Level = LogLevel.Warning, Message = "A client's {Type} request failed")]
    private partial void LogFailed(FrameType type, Exception exception);
}
