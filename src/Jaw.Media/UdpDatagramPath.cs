/*
 * Implements the LAN datagram path as one IPv4 UDP socket that sends to any endpoint and hears any
 * sender. It has no fixed remote and is not slow, so CallConnection checks the answer's UDP
 * candidates with two-second waits.
 */
using System.Net;
using System.Net.Sockets;

namespace Jaw.Media;

/// <summary>The LAN path: one UDP socket, any source address.</summary>
public sealed class UdpDatagramPath : IDatagramPath
{
    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram,
                                          ProtocolType.Udp);
    /// <summary>Binds to an ephemeral port at creation.</summary>
    public UdpDatagramPath()
    {
        // Port 0 lets the OS pick a free port; binding on all interfaces lets replies arrive on
        // any local address.
        _socket.Bind(new IPEndPoint(IPAddress.Any, 0));
    }
    public IPEndPoint? FixedRemote => null;
    public bool Slow => false;
    public void Send(ReadOnlySpan<byte> datagram, IPEndPoint destination)
    {
        try { _socket.SendTo(datagram, destination); }
        catch (SocketException) { } // checks and DTLS retransmit
        catch (ObjectDisposedException) { }
    }
    public async ValueTask<(int Length, IPEndPoint Remote)> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        // This endpoint only sets the address family; the sender's real address comes back in the
        // result.
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            try
            {
                // A socket error here is retried rather than thrown, so only cancellation or
                // disposal ends the receive loop.
                var result = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any,
                                                            cancellationToken).ConfigureAwait(false);
                return (result.ReceivedBytes, (IPEndPoint)result.RemoteEndPoint);
            }
            catch (SocketException) { continue; }
        }
    }
    public ValueTask DisposeAsync()
    {
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}
