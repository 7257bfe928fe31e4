/*
 * Carries datagrams over a single WebSocket, one binary message per datagram. The socket arrives
 * either through the constructor or later through Attach, and both ReceiveAsync and the background
 * pump wait on it. Send copies each datagram into a channel, keeping the total bounded with a byte
 * counter, and PumpAsync writes them to the socket in order. ReceiveAsync reassembles fragmented
 * messages and skips any that are not usable datagrams. DisposeAsync stops the pump before closing
 * and disposing the socket.
 */
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Threading.Channels;

namespace Jaw.Media;

public sealed class WebSocketDatagramPath : IDatagramPath, IAsyncDisposable
{
    /// <summary>
    /// The only remote this path reports and the only destination Send accepts; datagrams addressed
    /// elsewhere are dropped.
    /// </summary>
    public static readonly IPEndPoint Host = new(IPAddress.Parse("100::1"), 1);
    public const int MaxDatagram = 1500;
    public const int MaxQueuedBytes = 64 * 1024;

    /// <summary>
    /// Continuations run asynchronously, so completing it in Attach does not run the pump or a
    /// pending receive on the caller's thread.
    /// </summary>
    private readonly TaskCompletionSource<WebSocket> _socket = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Channel<byte[]> _outgoing = Channel.CreateUnbounded<byte[]>(new() { SingleReader = true });
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _pump;
    /// <summary>
    /// Holds the bytes Send has accepted that the pump has not yet taken. It is changed only
    /// through Interlocked because Send and the pump run concurrently.
    /// </summary>
    private int _queued;

    public WebSocketDatagramPath(WebSocket? socket = null)
    {
        if (socket is not null)
        {
            _socket.SetResult(socket);
        }
        _pump = PumpAsync();
    }

    public IPEndPoint FixedRemote => Host;
    public bool Slow => true;

    /// <summary>
    /// Throws if a socket is already set, including one passed to the constructor.
    /// </summary>
    public void Attach(WebSocket socket)
    {
        ArgumentNullException.ThrowIfNull(socket);
        if (!_socket.TrySetResult(socket))
        {
            throw new InvalidOperationException("This path already has its connection.");
        }
    }

    /// <summary>
    /// Empty datagrams, datagrams over 1500 bytes and other destinations are dropped without error.
    /// </summary>
    public void Send(ReadOnlySpan<byte> datagram, IPEndPoint destination)
    {
        if (datagram.Length > MaxDatagram || datagram.Length == 0 || !destination.Equals(Host))
        {
            return;
        }
        // Reserves first and backs out on overflow. With 65000 bytes queued, a 1000-byte datagram
        // brings the total to 66000, which exceeds 65536, so the count is restored and the
        // datagram dropped.
        if (Interlocked.Add(ref _queued, datagram.Length) > MaxQueuedBytes)
        {
            Interlocked.Add(ref _queued, -datagram.Length);
            return;
        }
        // Writing fails once DisposeAsync has completed the writer, so the reservation is
        // returned.
        if (!_outgoing.Writer.TryWrite(datagram.ToArray()))
        {
            Interlocked.Add(ref _queued, -datagram.Length);
        }
    }

    public async ValueTask<(int Length, IPEndPoint Remote)> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var socket = await _socket.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        while (true)
        {
            var length = 0;
            ValueWebSocketReceiveResult result;
            do
            {
                // Checked before each read. If earlier fragments filled the buffer without ending
                // the message, it throws. For example, with a 1500-byte buffer a 1600-byte message
                // fills it on the first read, and the next pass throws.
                if (length >= buffer.Length)
                {
                    throw new IOException("The host sent a datagram that is too big.");
                }
                result = await socket.ReceiveAsync(buffer[length..], cancellationToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    throw new ObjectDisposedException(nameof(WebSocketDatagramPath), "The host closed the call's connection.");
                }
                length += result.Count;
            }
            while (!result.EndOfMessage);

            // Text, empty or oversized messages are skipped, and the loop waits for the next
            // message.
            if (result.MessageType == WebSocketMessageType.Binary && length is > 0 and <= MaxDatagram)
            {
                return (length, Host);
            }
        }
    }

    private async Task PumpAsync()
    {
        try
        {
            var socket = await _socket.Task.WaitAsync(_stop.Token).ConfigureAwait(false);
            await foreach (var datagram in _outgoing.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                // The count is decremented before sending, so it reflects only what still waits in
                // the channel.
                Interlocked.Add(ref _queued, -datagram.Length);
                await socket.SendAsync(datagram, WebSocketMessageType.Binary, endOfMessage: true, _stop.Token).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or WebSocketException or ObjectDisposedException or IOException)
        {
        }
    }

    /// <summary>
    /// The writer is completed and the pump is cancelled and awaited before the socket is touched,
    /// so no SendAsync can run on a disposed socket. The token source is disposed last, after
    /// nothing uses it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _outgoing.Writer.TryComplete();
        await _stop.CancelAsync().ConfigureAwait(false);
        await _pump.ConfigureAwait(false);
        if (_socket.Task.IsCompletedSuccessfully)
        {
            var socket = _socket.Task.Result;
            try
            {
                if (socket.State == WebSocketState.Open)
                {
                    // The close handshake is bounded at two seconds so disposal cannot hang on an
                    // unresponsive host.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or IOException)
            {
            }
            socket.Dispose();
        }
        _stop.Dispose();
    }
}
