/*
 * Plays the answering side of a call for tests. Answer reads the offer's SHA-256 fingerprint and
 * returns fixed ICE credentials, the host's own fingerprint and, over UDP, its port. The
 * constructor starts a receive loop that sorts each datagram. A binding request whose integrity
 * checks out is answered, and the first one fixes the client endpoint and starts a DTLS handshake
 * pinned to the offer's fingerprint. DTLS records go to that handshake, and anything else is tried
 * as SRTP from the client. Answer must come before the first check, and Send only after Keyed
 * completes.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Jaw.Media;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace Jaw.Tests.Media;

// The host's own UDP socket on loopback, whose port goes into the answer.
internal sealed class HostUdp : IDatagramPath
{
    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    public HostUdp() => _socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
    public int Port => ((IPEndPoint)_socket.LocalEndPoint!).Port;
    public IPEndPoint? FixedRemote => null;
    public bool Slow => false;
    public void Send(ReadOnlySpan<byte> datagram, IPEndPoint destination) => _socket.SendTo(datagram, destination);
    public async ValueTask<(int Length, IPEndPoint Remote)> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var result = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), cancellationToken);
        return (result.ReceivedBytes, (IPEndPoint)result.RemoteEndPoint);
    }
    public ValueTask DisposeAsync()
    {
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}

// The host side of one call, from the library's own pieces: answers ICE checks, accepts the
// DTLS-SRTP handshake pinned to the offer's fingerprint, opens and seals Opus over SRTP.
internal sealed class Host : IAsyncDisposable
{
    public const uint Ssrc = 0x4A4157;
    private readonly BcTlsCrypto _crypto = new(new SecureRandom());
    private readonly IDatagramPath _path;
    private readonly QueuedDatagramTransport _dtls;
    private readonly CancellationTokenSource _stop = new();
    private readonly byte[] _pwd = "hostpasswordhostpassword"u8.ToArray();
    private byte[] _clientFingerprint = [];
    private IPEndPoint? _client;
    private SrtpContext? _fromClient, _toClient;
    private ushort _sequence;

    public Host(IDatagramPath path)
    {
        _path = path;
        Identity = DtlsIdentity.Create(_crypto);
        // Outgoing DTLS records go to _client, which is always set before the handshake thread
        // starts.
        _dtls = new(d => _path.Send(d.Span, _client!));
        _ = ReceiveAsync();
    }

    public DtlsIdentity Identity { get; }
    public TaskCompletionSource Keyed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public TaskCompletionSource<byte[]> Heard { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public string Answer(string offer)
    {
        // The slice skips the 22 characters of "a=fingerprint:sha-256 ", and an offer without that
        // line makes First throw.
        _clientFingerprint = DtlsIdentity.Parse(offer.Split("\r\n").First(l => l.StartsWith("a=fingerprint:sha-256 "))[22..])!;
        // A WebSocket path has no port of its own, so the candidate names port 0.
        var port = (_path as HostUdp)?.Port ?? 0;
        return $"v=0\r\na=ice-ufrag:host\r\na=ice-pwd:{Encoding.UTF8.GetString(_pwd)}\r\n"
            + $"a=fingerprint:sha-256 {DtlsIdentity.Format(Identity.Fingerprint)}\r\n"
            + $"a=candidate:1 1 udp 2130706431 127.0.0.1 {port} typ host\r\n";
    }

    public void Send(ReadOnlySpan<byte> opus)
    {
        // The packet holds a 12-byte RTP header, then the payload, then room for the SRTP
        // authentication tag.
        var packet = new byte[12 + opus.Length + SrtpContext.TagLength];
        packet[0] = 0x80;
        packet[1] = 111;
        // The sequence is pre-incremented, so the first packet carries 1, and the ushort wraps
        // from 65535 to 0. The timestamp bytes stay zero.
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), ++_sequence);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), Ssrc);
        opus.CopyTo(packet.AsSpan(12));
        _path.Send(packet.AsSpan(0, _toClient!.Protect(packet, 12 + opus.Length, _sequence)), _client!);
    }

    private async Task ReceiveAsync()
    {
        var buffer = new byte[2048];
        try
        {
            while (true)
            {
                var (length, from) = await _path.ReceiveAsync(buffer, _stop.Token);
                // The range makes a copy, so what is passed on does not change when buffer is
                // filled by the next receive.
                var packet = buffer[..length];
                if (Stun.Parse(packet) is { Type: Stun.BindingRequest } check && Stun.VerifyIntegrity(packet, check, _pwd))
                {
                    _path.Send(Stun.BindingResponse(check.TransactionId, from, _pwd), from);
                    // Only the first verified check sets _client and starts a handshake; later
                    // checks are answered but change neither. The handshake gets its own
                    // long-running thread because Accept blocks until it ends.
                    if (Interlocked.CompareExchange(ref _client, from, null) is null)
                        _ = Task.Factory.StartNew(Handshake, TaskCreationOptions.LongRunning);
                }
                else if (packet[0] is >= 20 and <= 63)
                    _dtls.Deliver(packet);
                else if (_fromClient?.Unprotect(packet, length, out _) is > 0 and var plain)
                    Heard.TrySetResult(packet[Rtp.HeaderLength(packet)..plain]);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or IOException) { }
    }

    private void Handshake()
    {
        var server = new DtlsSrtpServer(_crypto, Identity, _clientFingerprint, 15_000);
        try
        {
            // Accept blocks until the handshake ends or fails. The keying material is then split
            // into the context that reads from the client and the one that writes to it.
            new DtlsServerProtocol().Accept(server, _dtls);
            (_fromClient, _toClient) = DtlsSrtpKeys.Split(server.KeyingMaterial!);
            Keyed.TrySetResult();
        }
        catch (IOException e)
        {
            // A failed handshake faults Keyed, so a test awaiting it sees the error instead of
            // timing out.
            Keyed.TrySetException(e);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the receive loop from reading a path that is about to be
        // disposed.
        await _stop.CancelAsync();
        _dtls.Close();
        await _path.DisposeAsync();
    }
}
