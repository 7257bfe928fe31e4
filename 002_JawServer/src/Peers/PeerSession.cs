using System.Net.WebSockets;
using System.Threading.Channels;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;

namespace Jaw.Server.Peers;

/// <summary>
/// One authenticated link to another node, as <see cref="PeerManager"/> runs it: the peer's proven identity, a send
/// queue drained by one writer, and a count of the peer's faults that ends the link once it passes a limit.
/// </summary>
public sealed class PeerSession
{
    /// <summary>Frames waiting to go out; a peer that falls this far behind misses what comes next.</summary>
    private const int MaxQueuedFrames = 256;

    /// <summary>Malformed or forbidden frames a peer may send before the link is closed.</summary>
    public const int MaxInvalidFrames = 16;

    private readonly FrameSocket _socket;
    private readonly Channel<Frame> _outbox = Channel.CreateBounded<Frame>(
        new BoundedChannelOptions(MaxQueuedFrames) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    private readonly CancellationTokenSource _closing;
    private int _invalid;

    internal PeerSession(FrameSocket socket, HandshakeResult handshake, HandshakeRole role, CancellationToken ending)
    {
        _socket = socket;
        PeerRecord = handshake.PeerRecord;
        ProtocolVersion = handshake.ProtocolVersion;
        Role = role;
        _closing = CancellationTokenSource.CreateLinkedTokenSource(ending);
    }

    /// <summary>The peer's node id, proven by the handshake.</summary>
    public NodeId PeerId => PeerRecord.Id;

    /// <summary>The node record the peer presented in the handshake.</summary>
    public NodeRecord PeerRecord { get; }

    /// <summary>The protocol version both sides agreed on.</summary>
    public int ProtocolVersion { get; }

    /// <summary>Initiator when this node dialed the peer, Responder when the peer dialed in.</summary>
    public HandshakeRole Role { get; }

    /// <summary>Ends when the session closes.</summary>
    public CancellationToken Closing => _closing.Token;

    /// <summary>How many invalid frames the peer has sent.</summary>
    public int InvalidFrames => Volatile.Read(ref _invalid);

    /// <summary>Queues a frame for the peer without waiting. False when the session has closed or its queue is full;
    /// the frame is then not sent.</summary>
    public bool Send(Frame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        return !_closing.IsCancellationRequested && _outbox.Writer.TryWrite(frame);
    }

    /// <summary>Counts a frame the peer should not have sent; past <see cref="MaxInvalidFrames"/> the session closes.</summary>
    public void RecordInvalid()
    {
        if (Interlocked.Increment(ref _invalid) > MaxInvalidFrames)
            Close();
    }

    /// <summary>Ends the session: nothing more is sent, and the receive loop stops.</summary>
    public void Close()
    {
        _outbox.Writer.TryComplete();
        try
        {
            _closing.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Already over.
        }
    }

    /// <summary>Sends queued frames in order until the session closes or the socket fails.</summary>
    internal async Task RunSenderAsync()
    {
        try
        {
            await foreach (var frame in _outbox.Reader.ReadAllAsync(_closing.Token))
                await _socket.SendAsync(frame, _closing.Token);
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException or IOException or ObjectDisposedException)
        {
            // The receive side sees the same end and tidies up.
        }
        finally
        {
            Close();
        }
    }

    /// <summary>The next frame from the peer, or null once the peer closed or the session ended.</summary>
    internal async Task<Frame?> ReceiveAsync()
    {
        try
        {
            return await _socket.ReceiveAsync(_closing.Token);
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            return null;
        }
    }

    internal void Dispose() => _closing.Dispose();
}
