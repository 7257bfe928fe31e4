using System.Net.WebSockets;
using System.Threading.Channels;
using Jaw.Core.Protocol;

namespace Jaw.Server.Peers;

/// <summary>
/// A socket after its connection flow, as a client's or a peer's session runs it: a send queue drained by one writer,
/// and the session's end.
/// </summary>
public abstract class FrameSession
{
    /// <summary>Frames waiting to go out; a session that falls this far behind misses what comes next.</summary>
    private const int MaxQueuedFrames = 256;

    private readonly FrameSocket _socket;
    private readonly Channel<Frame> _outbox = Channel.CreateBounded<Frame>(
        new BoundedChannelOptions(MaxQueuedFrames) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    private readonly CancellationTokenSource _closing;

    private protected FrameSession(FrameSocket socket, CancellationToken ending)
    {
        _socket = socket;
        _closing = CancellationTokenSource.CreateLinkedTokenSource(ending);
    }

    /// <summary>Ends when the session closes.</summary>
    public CancellationToken Closing => _closing.Token;

    /// <summary>Queues a frame (an answer, or a push with request id 0) without waiting. False when the session has
    /// closed or its queue is full; the frame is then not sent.</summary>
    public bool Send(Frame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        return !_closing.IsCancellationRequested && _outbox.Writer.TryWrite(frame);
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

    /// <summary>The next frame from the other side, or null once it closed or the session ended.</summary>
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

    internal virtual void Dispose() => _closing.Dispose();
}
