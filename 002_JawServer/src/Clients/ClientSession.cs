using System.Net.WebSockets;
using System.Threading.Channels;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Server.Peers;

namespace Jaw.Server.Clients;

/// <summary>
/// One client's socket after the connection flow, as <see cref="ClientEndpoint"/> runs it: the device it proved (none
/// for an anonymous one), the account that device serves here once known, the session's id with
/// <see cref="SessionPushes"/>, and a send queue drained by one writer that carries the answers and the pushes alike.
/// </summary>
public sealed class ClientSession
{
    /// <summary>Frames waiting to go out; a client that falls this far behind misses what comes next.</summary>
    private const int MaxQueuedFrames = 256;

    /// <summary>Requests one session may have the node working on at once; the next waits for one to finish.</summary>
    public const int MaxRequestsAtOnce = 16;

    private readonly FrameSocket _socket;
    private readonly Channel<Frame> _outbox = Channel.CreateBounded<Frame>(
        new BoundedChannelOptions(MaxQueuedFrames) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    private readonly CancellationTokenSource _closing;
    /// <summary>The place this session holds among the sessions no account here names; given back once it has one.</summary>
    private IDisposable? _unregistered;

    internal ClientSession(FrameSocket socket, PublicKey? device, UserId? user, IDisposable? unregistered,
        CancellationToken ending)
    {
        _socket = socket;
        Device = device;
        User = user;
        _unregistered = unregistered;
        _closing = CancellationTokenSource.CreateLinkedTokenSource(ending);
    }

    /// <summary>The device key this socket proved in the connection flow; null for an anonymous device.</summary>
    public PublicKey? Device { get; }

    /// <summary>The account at home here whose device list names <see cref="Device"/>; null until one does.</summary>
    public UserId? User { get; private set; }

    /// <summary>This session's id with <see cref="SessionPushes"/> (what <see cref="SessionPushes.Watch"/> takes).</summary>
    public string PushId { get; internal set; } = "";

    /// <summary>Ends when the session closes.</summary>
    public CancellationToken Closing => _closing.Token;

    internal SemaphoreSlim Requests { get; } = new(MaxRequestsAtOnce, MaxRequestsAtOnce);

    /// <summary>The session now acts for this account, whose device list names its device.</summary>
    internal void Bind(UserId user)
    {
        User = user;
        Interlocked.Exchange(ref _unregistered, null)?.Dispose();
    }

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

    /// <summary>The next frame from the client, or null once it closed or the session ended.</summary>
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

    internal void Dispose()
    {
        Interlocked.Exchange(ref _unregistered, null)?.Dispose();
        _closing.Dispose();
    }
}
