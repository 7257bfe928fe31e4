using System.Collections.Concurrent;
using System.Formats.Cbor;
using System.Net.WebSockets;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Peers;

/// <summary>
/// Runs the node's peer sessions, dialed and accepted alike: the mutual handshake (<see cref="PeerHandshake"/>), the
/// peer's node record merged into the node directory, one session per peer, and every frame the peer sends offered to
/// the registered <see cref="IPeerProtocol"/>s. Sending goes only over a session that is up; dialing is
/// <see cref="PeerConnector"/>'s.
/// </summary>
public sealed partial class PeerManager : IDisposable
{
    /// <summary>How long the four handshake frames may take, from the socket's opening.</summary>
    public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(30);

    private readonly LocalNode _local;
    private readonly RecordDirectory<NodeId, NodeRecord> _nodes;
    private readonly IReadOnlyList<IPeerProtocol> _protocols;
    private readonly ILogger<PeerManager> _logger;
    private readonly ConcurrentDictionary<NodeId, PeerSession> _sessions = new();
    /// <summary>Cancelled when the node shuts down, ending every session, dialed ones included.</summary>
    private readonly CancellationTokenSource _stopping = new();

    public PeerManager(LocalNode local, RecordDirectory<NodeId, NodeRecord> nodes, IEnumerable<IPeerProtocol> protocols,
        ILogger<PeerManager> logger)
    {
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(protocols);
        _local = local;
        _nodes = nodes;
        _protocols = [.. protocols];
        _logger = logger;
    }

    /// <summary>The sessions up right now, one per peer.</summary>
    public IReadOnlyCollection<PeerSession> ConnectedPeers => [.. _sessions.Values];

    /// <summary>Whether a session with the peer is up.</summary>
    public bool IsConnected(NodeId peer) => _sessions.ContainsKey(peer);

    /// <summary>Queues a frame on the peer's session. False when no session is up (nothing is dialed) or its queue is
    /// full.</summary>
    public bool TrySend(NodeId peer, Frame frame) => _sessions.TryGetValue(peer, out var session) && session.Send(frame);

    /// <summary>
    /// Runs one peer session over an open WebSocket until it ends: the handshake in the given role (as initiator,
    /// <paramref name="expectedPeer"/> is the node that was dialed), then frames both ways. <paramref name="established"/>
    /// learns true once a session with that peer is up (this one, or one already running that is kept instead), false
    /// when the handshake fails. The socket stays the caller's to dispose.
    /// </summary>
    public async Task RunSessionAsync(WebSocket socket, HandshakeRole role, NodeId? expectedPeer = null,
        TaskCompletionSource<bool>? established = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(socket);
        using var frames = new FrameSocket(socket);
        using var ending = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stopping.Token);
        try
        {
            HandshakeResult result;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ending.Token))
            {
                timeout.CancelAfter(HandshakeTimeout);
                result = await HandshakeAsync(frames, role, expectedPeer, timeout.Token);
            }

            // The record is the one the peer just proved its key for; the directory still applies its own rules (age,
            // capacity, public endpoints), and a refusal there does not end the session.
            var merged = _nodes.Merge(result.PeerRecord);
            LogConnected(result.PeerId, role, merged);
            var session = new PeerSession(frames, result, role, ending.Token);
            try
            {
                if (!Register(session))
                {
                    // A session with this peer is already up and is the one both sides keep.
                    established?.TrySetResult(true);
                    LogDuplicate(result.PeerId);
                    await CloseQuietlyAsync(frames, WebSocketCloseStatus.NormalClosure, "Already connected.");
                    return;
                }
                await RunAsync(session, established);
            }
            finally
            {
                session.Dispose();
            }
            await CloseQuietlyAsync(frames, WebSocketCloseStatus.NormalClosure, "Session ended.");
        }
        catch (HandshakeException e)
        {
            LogRefused(role, e.Message);
            await CloseQuietlyAsync(frames, WebSocketCloseStatus.PolicyViolation, "Handshake refused.");
        }
        catch (OperationCanceledException)
        {
            // The handshake ran out of time, or the request or the node stopped: these are the only tokens given out.
            await CloseQuietlyAsync(frames, WebSocketCloseStatus.NormalClosure, "Closing.");
        }
        catch (Exception e) when (e is WebSocketException or IOException or FormatException or PeerProtocolException)
        {
            LogBroken(role, e.Message);
            await CloseQuietlyAsync(frames, WebSocketCloseStatus.ProtocolError, "Protocol error.");
        }
        finally
        {
            established?.TrySetResult(false);
        }
    }

    /// <summary>The four handshake frames: hello each way, then the initiator's auth and the responder's. The
    /// responder's signature goes out only once the initiator has proven its key.</summary>
    private async Task<HandshakeResult> HandshakeAsync(FrameSocket frames, HandshakeRole role, NodeId? expectedPeer,
        CancellationToken cancellationToken)
    {
        var handshake = new PeerHandshake(_local.Identity.Key, _local.Record, role,
            role == HandshakeRole.Initiator ? expectedPeer : null);
        if (role == HandshakeRole.Initiator)
        {
            await frames.SendAsync(new Frame(FrameType.Hello, body: handshake.CreateHello()), cancellationToken);
            var auth = handshake.ReceiveHello(await ExpectAsync(frames, FrameType.Hello, cancellationToken));
            await frames.SendAsync(new Frame(FrameType.Auth, body: auth), cancellationToken);
            return handshake.ReceiveAuth(await ExpectAsync(frames, FrameType.Auth, cancellationToken));
        }

        // The peer's hello is checked before ours goes out, so a peer that can't present a valid record learns nothing.
        var theirHello = await ExpectAsync(frames, FrameType.Hello, cancellationToken);
        var ourHello = handshake.CreateHello();
        var ourAuth = handshake.ReceiveHello(theirHello);
        await frames.SendAsync(new Frame(FrameType.Hello, body: ourHello), cancellationToken);
        var result = handshake.ReceiveAuth(await ExpectAsync(frames, FrameType.Auth, cancellationToken));
        await frames.SendAsync(new Frame(FrameType.Auth, body: ourAuth), cancellationToken);
        return result;
    }

    private static async Task<byte[]> ExpectAsync(FrameSocket frames, FrameType type, CancellationToken cancellationToken)
    {
        var frame = await frames.ReceiveAsync(cancellationToken)
                    ?? throw new HandshakeException("The peer closed during the handshake.");
        return frame.Type == type ? frame.Body : throw new HandshakeException($"Expected {type}, got {frame.Type}.");
    }

    /// <summary>
    /// Keeps one session per peer. When two are up at once (both nodes dialed each other), both nodes keep the one
    /// dialed by the node with the lower id, so they agree without a word; a second session dialed by the same side
    /// replaces the first, which may be a link that died unnoticed.
    /// </summary>
    private bool Register(PeerSession session)
    {
        while (true)
        {
            if (_sessions.TryAdd(session.PeerId, session))
                return true;
            if (!_sessions.TryGetValue(session.PeerId, out var existing))
                continue;
            if (existing.Role != session.Role && DialerKey(existing).SequenceCompareTo(DialerKey(session)) < 0)
                return false;
            if (_sessions.TryUpdate(session.PeerId, session, existing))
            {
                existing.Close();
                return true;
            }
        }
    }

    /// <summary>The key of the node that dialed the session.</summary>
    private ReadOnlySpan<byte> DialerKey(PeerSession session) =>
        session.Role == HandshakeRole.Initiator ? _local.Identity.Id.Key.Bytes : session.PeerId.Key.Bytes;

    /// <summary>Tells the protocols, then reads frames until the session ends; every protocol hears of the end.</summary>
    private async Task RunAsync(PeerSession session, TaskCompletionSource<bool>? established)
    {
        var sender = Task.Run(session.RunSenderAsync);
        try
        {
            foreach (var protocol in _protocols)
            {
                try
                {
                    protocol.OnConnected(session, this);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    LogProtocolFailed(protocol.GetType().Name, session.PeerId, e);
                }
            }
            established?.TrySetResult(true);
            while (await session.ReceiveAsync() is { } frame)
                Dispatch(session, frame);
        }
        finally
        {
            // Only this session's entry goes; a session that replaced it stays.
            _sessions.TryRemove(new KeyValuePair<NodeId, PeerSession>(session.PeerId, session));
            session.Close();
            foreach (var protocol in _protocols)
            {
                try
                {
                    protocol.OnDisconnected(session);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    LogProtocolFailed(protocol.GetType().Name, session.PeerId, e);
                }
            }
            await sender;
            LogDisconnected(session.PeerId);
        }
    }

    /// <summary>Offers the frame to each protocol in turn until one takes it. A frame no protocol knows is left alone (a
    /// newer peer may speak more); one a protocol can't read counts against the peer.</summary>
    private void Dispatch(PeerSession session, Frame frame)
    {
        foreach (var protocol in _protocols)
        {
            try
            {
                if (protocol.TryHandle(session, frame, this))
                    return;
            }
            catch (Exception e) when (e is FormatException or CborContentException or PeerProtocolException)
            {
                LogInvalidFrame(session.PeerId, frame.Type, e.Message);
                session.RecordInvalid();
                return;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // A fault of this node's own protocol code: the link and the other protocols carry on.
                LogProtocolFailed(protocol.GetType().Name, session.PeerId, e);
                return;
            }
        }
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
            // The peer is gone already.
        }
    }

    /// <summary>Ends every session; the node is stopping. The source stays undisposed, so a session still starting
    /// just ends.</summary>
    public void Dispose() => _stopping.Cancel();

    [LoggerMessage(Level = LogLevel.Information, Message = "Peer {Peer} connected ({Role}; its record: {Merged})")]
    private partial void LogConnected(NodeId peer, HandshakeRole role, MergeResult merged);

    [LoggerMessage(Level = LogLevel.Information, Message = "Peer {Peer} disconnected")]
    private partial void LogDisconnected(NodeId peer);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Peer {Peer} is connected already; closing the second session")]
    private partial void LogDuplicate(NodeId peer);

    [LoggerMessage(Level = LogLevel.Information, Message = "Refused a peer handshake as {Role}: {Reason}")]
    private partial void LogRefused(HandshakeRole role, string reason);

    [LoggerMessage(Level = LogLevel.Information, Message = "A peer session as {Role} broke off: {Reason}")]
    private partial void LogBroken(HandshakeRole role, string reason);

    [LoggerMessage(Level = LogLevel.Information, Message = "Peer {Peer} sent an invalid {Type} frame: {Reason}")]
    private partial void LogInvalidFrame(NodeId peer, FrameType type, string reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Peer protocol {Protocol} failed on {Peer}'s session")]
    private partial void LogProtocolFailed(string protocol, NodeId peer, Exception exception);
}
