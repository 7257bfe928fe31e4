using System.Buffers;
using System.Net.WebSockets;

using Jaw.Core.Protocol;

namespace Jaw.Server.Peers;

/// <summary>
/// Sends and receives encoded frames over a WebSocket.
/// </summary>
public sealed class FrameSocket(WebSocket socket) : IDisposable
{
    /// <summary>
    /// 1 MiB cap on a reassembled frame.
    /// </summary>
    private const int MaxFrameBytes = 1024 * 1024;

    private readonly WebSocket _socket = socket;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>
    /// Gets the underlying socket.
    /// </summary>
    public WebSocket Socket => _socket;

    /// <summary>
    /// Sends one binary frame; concurrent callers are serialized.
    /// </summary>
    public async Task SendAsync(Frame frame, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(frame);
        var bytes = frame.Encode();
        // WebSocket allows only one outstanding send, so sends wait here; cancellation while
        // waiting throws before anything is sent.
        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, endOfMessage: true, cancellationToken);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Receives one frame, or null on a clean close; bounded by frame size.
    /// </summary>
    public async Task<Frame?> ReceiveAsync(CancellationToken cancellationToken)
    {
        var buffer = new ArrayBufferWriter<byte>();
        while (true)
        {
            // Asks for at least 16 KiB of free space each read; the buffer grows as fragments
            // arrive.
            var memory = buffer.GetMemory(16 * 1024);
            var receipt = await _socket.ReceiveAsync(memory, cancellationToken);
            if (receipt.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            if (receipt.MessageType != WebSocketMessageType.Binary)
            {
                // Text messages are refused outright rather than decoded.
                throw new FormatException("Peers must send binary frames.");
            }

            buffer.Advance(receipt.Count);
            // Checked per fragment, so an oversized message is rejected as soon as the cap is
            // passed, without waiting for its end.
            if (buffer.WrittenCount > MaxFrameBytes)
            {
                throw new FormatException("Frame too large.");
            }

            if (receipt.EndOfMessage)
            {
                // Decode errors surface to the caller; a zero-length binary message still reaches
                // Decode.
                return Frame.Decode(buffer.WrittenMemory);
            }
        }
    }

    /// <summary>
    /// Closes the socket, ignoring a peer that already left.
    /// </summary>
    public async Task CloseAsync(WebSocketCloseStatus status, string reason, CancellationToken cancellationToken)
    {
        // Closing in other states would throw; CloseReceived still needs our close to finish the
        // handshake.
        if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
        {
            try
            {
                await _socket.CloseAsync(status, reason, cancellationToken);
            }
            catch (WebSocketException)
            {
                // The peer went away between the state check and close; nothing to report.
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The socket is not disposed here; its owner keeps that responsibility.
        _sendLock.Dispose();
    }
}
