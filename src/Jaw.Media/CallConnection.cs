using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Channels;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace Jaw.Media;

/// <summary>
/// One call, over UDP on the LAN or a WebSocket through Tor: the offer carries
/// <see cref="Slots"/> audio streams with a throwaway certificate, the host answers
/// with its own, and the first candidate that answers the ICE checks carries the
/// DTLS handshake. After it, Opus rides SRTP (AES_CM_128_HMAC_SHA1_80).
/// </summary>
public sealed class CallConnection : IAsyncDisposable
{
    /// <summary>Streams one offer carries.</summary>
    public const int Slots = 8;
    /// <summary>
    /// Marks an offer whose path is a WebSocket to a fixed remote endpoint rather
    /// than UDP.
    /// </summary>
    public const string WebSocketOfferLine = "a=jaw-media:websocket";
    private const int OpusPayloadType = 111;
    private const uint SamplesPerFrame = 960;
    private const int RtpHeader = 12;
    // A check's PRIORITY is a peer-reflexive candidate's: type preference 110, one component.
    private const uint CheckPriority = (110u << 24) | (65535u << 8) | 255;

    private readonly IDatagramPath _path;
    private readonly DtlsIdentity _identity;
    private readonly QueuedDatagramTransport _dtls;
    private static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(5);
    private readonly BcTlsCrypto _crypto = new(new SecureRandom());
    private readonly Channel<(byte[] Datagram, IPEndPoint Source)> _stun =
        Channel.CreateBounded<(byte[], IPEndPoint)>(64);
    private readonly Channel<CallPacket> _received = Channel.CreateBounded<CallPacket>(
        new BoundedChannelOptions(512) { FullMode = BoundedChannelFullMode.DropOldest });
    private readonly CancellationTokenSource _stop = new();
    private readonly string _ufrag = RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz", 8);
    private readonly string _pwd = RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz0123456789", 24);
    private readonly uint _ssrc = BinaryPrimitives.ReadUInt32BigEndian(RandomNumberGenerator.GetBytes(4)) | 1;
    private readonly ulong _tieBreaker = BinaryPrimitives.ReadUInt64BigEndian(RandomNumberGenerator.GetBytes(8));
    private readonly Lock _sendGate = new();
    private string _hostUfrag = "";
    private byte[] _hostPwd = [];
    private byte[] _hostFingerprint = [];
    private List<IPEndPoint> _candidates = [];
    private ulong _index = (ulong)RandomNumberGenerator.GetInt32(1, 30_000);
    private IPEndPoint? _host;
    private SrtpContext? _send, _receive;

    /// <param name="path">The wire; null is UDP at the LAN settings.</param>
    public CallConnection(IDatagramPath? path = null)
    {
        _identity = DtlsIdentity.Create(_crypto);
        _path = path ?? new UdpDatagramPath();
        _dtls = new(d => { if (_host is { } h) Send(d.Span, h); });
        ReceiveLoopAsync();
    }

    /// <summary>Decrypted Opus frames from the host; the oldest drop when the reader falls behind.</summary>
    public ChannelReader<CallPacket> Received => _received.Reader;

    /// <summary>True once the handshake has produced the SRTP keys.</summary>
    public bool Connected => _send is not null;

    /// <summary>The host's ICE username fragment in an answer, or null when it has none.</summary>
    public static string? HostUfragOf(string answerSdp)
    {
        ArgumentNullException.ThrowIfNull(answerSdp);
        var line = answerSdp.Split('\n')
                            .Select(l => l.TrimEnd('\r'))
                            .FirstOrDefault(l => l.StartsWith("a=ice-ufrag:", StringComparison.Ordinal));
        return line?["a=ice-ufrag:".Length..];
    }

    /// <summary>The SDP this end offers; deposit it and <see cref="ConnectAsync"/> for the answer.</summary>
    public string Offer()
    {
        string fingerprint = DtlsIdentity.Format(_identity.Fingerprint);
        var sdp = new System.Text.StringBuilder();
        void Line(string s) => sdp.Append(s).Append("\r\n");
        Line("v=0");
        Line("");
        Line("s=-");
        Line("t=0 0");
        if (_path.FixedRemote is not null)
            Line(WebSocketOfferLine);
        Line("a=group:BUNDLE " + string.Join(' ', Enumerable.Range(0, Slots)));
        for (int slot = 0; slot < Slots; slot++)
        {
            Line(FormattableString.Invariant($"m=audio 9 UDP/TLS/RTP/SAVPF {OpusPayloadType}"));
            Line("");
            Line("a=ice-ufrag:" + _ufrag);
            Line("a=ice-pwd:" + _pwd);
            Line("a=fingerprint:sha-256 " + fingerprint);
            Line("a=setup:actpass");
            Line(FormattableString.Invariant($"a=mid:{slot}"));
            Line(slot == 0 ? "a=sendrecv" : "a=recvonly");
            Line("");
            Line(FormattableString.Invariant($"a=rtpmap:{OpusPayloadType} opus/48000/2"));
            if (slot == 0)
                Line(FormattableString.Invariant($"a=ssrc:{_ssrc} cname:jaw"));
        }
        return sdp.ToString();
    }

    /// <summary>Reads the host's answer, finds an address that answers the checks and runs the handshake.</summary>
    /// <param name="answerSdp">Whatever hands an SDP between two places (a Nostr signal, in <c>jaw-media</c>).</param>
    public async Task ConnectAsync(string answerSdp, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(answerSdp);
        ReadAnswer(answerSdp);
        if (_path.FixedRemote is { } fixedRemote)
            _candidates = [fixedRemote];
        foreach (var candidate in _candidates)
        {
            if (await CheckAsync(candidate, useCandidate: true, cancellationToken).ConfigureAwait(false))
            {
                _host = candidate;
                break;
            }
        }
        if (_host is null)
            throw new IOException(_path.Slow
                ? "The call's host didn't answer through Tor."
                : "The call's host couldn't be reached (no address answered over UDP).");

        var client = new DtlsSrtpClient(_crypto, _identity, _hostFingerprint,
                                        _path.Slow ? 60_000 : 15_000);
        await Task.Factory.StartNew(() =>
                new DtlsClientProtocol().Connect(client, _dtls),
            cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default).ConfigureAwait(false);
        var (send, receive) = DtlsSrtpKeys.Split(client.KeyingMaterial
            ?? throw new IOException("No keys from the handshake."));

        // Each direction has its own SRTP context, keyed from its own master.
        _receive = receive;
        _send = send;
        KeepAliveAsync();
    }

    /// <summary>Ends: runs down the checks, the keepalive and the socket.</summary>
    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        _dtls.Close();
        await _path.DisposeAsync().ConfigureAwait(false);
        _received.Writer.TryComplete();
        _stop.Dispose();
    }

    /// <summary>
    /// Sends one Opus frame: frames over 1200 bytes are dropped, and until
    /// <see cref="ConnectAsync"/> returns there's nowhere to send, so nothing goes.
    /// </summary>
    public void Send(ReadOnlySpan<byte> payload, bool marker = false)
    {
        var host = _host;
        if (_send is null || host is null || payload.Length > 1200) return;
        var datagram = new byte[RtpHeader + payload.Length + SrtpContext.TagLength];
        int protectedLength;
        // One gate for the sequence index and the cipher state.
        lock (_sendGate)
        {
            ulong n = _index++;
            datagram[0] = 0x80;
            datagram[1] = (byte)((marker ? 0x80 : 0) | OpusPayloadType);
            BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(2), (ushort)n);
            BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(4), (uint)(n * SamplesPerFrame));
            BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(8), _ssrc);
            payload.CopyTo(datagram.AsSpan(RtpHeader));
            protectedLength = _send.Protect(datagram, RtpHeader + payload.Length, n);
        }
        if (protectedLength > 0) Send(datagram.AsSpan(0, protectedLength), host);
    }

    private void ReadAnswer(string answer)
    {
        var addresses = new List<IPEndPoint>();
        foreach (var raw in answer.Split('\n')
                                  .Select(l => l.TrimEnd('\r')))
        {
            if (raw.StartsWith("a=ice-ufrag:", StringComparison.Ordinal))
                _hostUfrag = raw["a=ice-ufrag:".Length..];
            else if (raw.StartsWith("a=ice-pwd:", StringComparison.Ordinal))
                _hostPwd = System.Text.Encoding.UTF8.GetBytes(raw["a=ice-pwd:".Length..]);
            else if (raw.StartsWith("a=fingerprint:sha-256 ", StringComparison.Ordinal))
                _hostFingerprint = DtlsIdentity.Parse(
                    raw["a=fingerprint:sha-256 ".Length..].Trim()) ?? [];
            else if (raw.StartsWith("a=candidate:", StringComparison.Ordinal))
            {
                // candidate:<foundation> <component> udp <priority> <ip> <port> ...:
                // only IPv4 UDP candidates are kept.
                var parts = raw.Split(' ');
                if (parts.Length >= 6
                    && parts[2].Equals("udp", StringComparison.OrdinalIgnoreCase)
                    && IPAddress.TryParse(parts[4], out var ip)
                    && ip.AddressFamily == AddressFamily.InterNetwork
                    && int.TryParse(parts[5], NumberStyles.None, CultureInfo.InvariantCulture, out var port)
                    && port is > 0 and < 65_536)
                    addresses.Add(new IPEndPoint(ip, port));
            }
        }
        if (_hostUfrag.Length == 0 || _hostPwd.Length == 0 || _hostFingerprint.Length != 32
            || (addresses.Count == 0 && _path.FixedRemote is null))
            throw new IOException("The host's answer is missing its connection details.");
        // At most eight candidates are checked, in the answer's order.
        _candidates = [.. addresses.Take(8)];
    }

    private async Task<bool> CheckAsync(IPEndPoint to, bool useCandidate, CancellationToken cancellationToken)
    {
        // Three attempts, each waiting two seconds for its answer over UDP and fifteen
        // through Tor, whose circuits take their time.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            var transaction = RandomNumberGenerator.GetBytes(12);
            Send(Stun.BindingRequestMessage(transaction, _hostUfrag + ":" + _ufrag, _hostPwd,
                                            useCandidate, CheckPriority, _tieBreaker), to);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
            timeout.CancelAfter(_path.Slow ? TimeSpan.FromSeconds(15) : TimeSpan.FromSeconds(2));
            try
            {
                while (true)
                {
                    var (datagram, source) = await _stun.Reader.ReadAsync(timeout.Token).ConfigureAwait(false);
                    var message = Stun.Parse(datagram);
                    if (message is null) continue;
                    if (!source.Equals(to) || !message.TransactionId.AsSpan().SequenceEqual(transaction)) continue;
                    if (message.Type == Stun.BindingSuccess
                        && message.FingerprintValid
                        && Stun.VerifyIntegrity(datagram, message, _hostPwd))
                        return true;
                    break;
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested
                                                      && !_stop.IsCancellationRequested) { }
        }
        return false;
    }

    private async Task KeepAliveAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(KeepAlive);
            while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
                if (_host is { } host)
                    Send(Stun.BindingRequestMessage(
                        RandomNumberGenerator.GetBytes(12), _hostUfrag + ":" + _ufrag, _hostPwd, true,
                        CheckPriority, _tieBreaker),
                        host);
        }
        catch (OperationCanceledException) { }
    }

    private void Send(ReadOnlySpan<byte> datagram, IPEndPoint to) => _path.Send(datagram, to);

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[2048];
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var (length, from) = await _path.ReceiveAsync(buffer, _stop.Token).ConfigureAwait(false);
                if (length == 0) continue;
                // Once a host is chosen only it is heard, STUN aside; before that only
                // the answer's candidates are.
                if (_host is { } host && !host.Equals(from) && buffer[0] >= 4) continue;
                if (_host is null && !_candidates.Contains(from)) continue;

                byte first = buffer[0];
                if (first < 4)
                    _stun.Writer.TryWrite((buffer[..length], from));
                else if (first is >= 20 and <= 63)
                    _dtls.Deliver(buffer.AsSpan(0, length));
                else if (first is >= 128 and <= 191
                         && !Rtp.IsRtcp(buffer.AsSpan(0, length))
                         && _receive is { } receive)
                {
                    var packet = buffer[..length];
                    int plain = receive.Unprotect(packet, length, out _);
                    int header = plain > 0 ? Rtp.HeaderLength(packet.AsSpan(0, plain)) : -1;
                    if (header >= 0)
                        _received.Writer.TryWrite(new CallPacket(
                            BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(8)),
                            packet[header..plain]));
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException
                                      or IOException or WebSocketException) { }
    }

    // The DTLS 1.2 client of the handshake: it asks for the SRTP profile, checks the
    // host's certificate against the answer's fingerprint, and exports the SRTP key
    // material once the handshake finishes.
    private sealed class DtlsSrtpClient(
        BcTlsCrypto crypto, DtlsIdentity identity, byte[] hostFingerprint, int handshakeTimeoutMillis) : DefaultTlsClient(crypto)
    {
        private readonly int _handshakeTimeoutMillis = handshakeTimeoutMillis;
        private readonly byte[] _hostFingerprint = hostFingerprint;
        private readonly BcTlsCrypto _crypto = crypto;
        private readonly DtlsIdentity _identity = identity;

        public byte[]? KeyingMaterial { get; private set; }
        protected override ProtocolVersion[] GetSupportedVersions() => ProtocolVersion.DTLSv12.Only();
        public override int GetHandshakeTimeoutMillis() => _handshakeTimeoutMillis;
        public override bool RequiresExtendedMasterSecret() => true;
        public override IDictionary<int, byte[]> GetClientExtensions()
        {
            var extensions = TlsExtensionsUtilities.EnsureExtensionsInitialised(base.GetClientExtensions());
            TlsSrtpUtilities.AddUseSrtpExtension(extensions, new UseSrtpData(
                protectionProfiles: [SrtpProtectionProfile.SRTP_AES128_CM_HMAC_SHA1_80], mki: []));
            return extensions;
        }
        public override void ProcessServerExtensions(IDictionary<int, byte[]> serverExtensions)
        {
            base.ProcessServerExtensions(serverExtensions);
            if (TlsSrtpUtilities.GetUseSrtpExtension(serverExtensions) is null)
                throw new TlsFatalAlert(AlertDescription.handshake_failure);
        }
        public override TlsAuthentication GetAuthentication() => new Authentication(this);
        public override void NotifyHandshakeComplete()
        {
            base.NotifyHandshakeComplete();
            KeyingMaterial = m_context.ExportKeyingMaterial(
                ExporterLabel.dtls_srtp, context_value: null, DtlsSrtpKeys.Length);
        }

        private sealed class Authentication(DtlsSrtpClient owner) : TlsAuthentication
        {
            public void NotifyServerCertificate(TlsServerCertificate serverCertificate)
            {
                // The answer's fingerprint is the whole identity of the peer.
                var served = serverCertificate.Certificate.GetCertificateAt(0).GetEncoded();
                var match = CryptographicOperations.FixedTimeEquals(
                    SHA256.HashData(served), owner._hostFingerprint);
                if (!match) throw new TlsFatalAlert(AlertDescription.bad_certificate);
            }
            // The host asks for a certificate and pins it to the offer's fingerprint.
            public TlsCredentials? GetClientCredentials(CertificateRequest certificateRequest) =>
                new BcDefaultTlsCredentialedSigner(new TlsCryptoParameters(owner.m_context), owner._crypto,
                    owner._identity.PrivateKey, owner._identity.Certificate,
                    new SignatureAndHashAlgorithm(Org.BouncyCastle.Tls.HashAlgorithm.sha256, SignatureAlgorithm.ecdsa));
        }
    }
}
