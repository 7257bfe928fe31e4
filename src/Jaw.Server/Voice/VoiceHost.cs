using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Buffers.Binary;
using Jaw.Media;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using Org.BouncyCastle.Security;

namespace Jaw.Server.Voice;

// The forwarding server. One UDP socket hears ICE checks, DTLS
// handshakes and SRTP from everyone; per-call state lives here. Each
// participant has its own DTLS association on top of a queued datagram
// transport that the socket loop feeds, and the server keeps one inbound
// and one outbound SRTP context per participant. Forwarding opens a
// sender's packet, rewrites its RTP header for each receiver and seals
// it again with that receiver's context.
//
// A participant's media can instead ride a /ws/voice WebSocket (see
// JoinAsync's over-WebSocket offers and RunWebSocketAsync): the same
// DTLS and SRTP layer over binary WebSocket messages, each connection
// addressed by a synthetic IPv6 stand-in endpoint that the existing
// dispatch treats as just another address. The ICE check still proves
// that the offerer holds the credentials on that path.

/// <summary>A live call on this node: admitted participants, each a
/// DTLS-SRTP association with this server.
/// </summary>
public sealed partial class VoiceHost : BackgroundService
{
    const int MaxPacket = 1500;
    const int MaxCallNameLength = 64;
    static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(2);

    readonly VoiceOptions
        _options;

    readonly ILogger<VoiceHost>
        _log;

    readonly TimeProvider
        _time;

    // One crypto instance for every handshake on this node.
    readonly BcTlsCrypto _crypto = new(new SecureRandom());

    ///<summary>
    ///<para>
    ///Fires when someone leaves a call, whatever the reason
    ///(hangup, idle timeout, a broken DTLS connection), with the
    ///call's name and the departing participant's ufrag.
    ///</para>
    ///</summary>
    public event Action<string, string>? ParticipantLeft;

    ///<summary>
    ///True once the UDP socket couldn't be bound, or no address could
    ///be found to offer callers. An onion-only node, which hosts calls
    ///over /ws/voice without the socket, doesn't set it.
    ///</summary>
    public bool Unavailable {
        get;
        private set;
    } = false;

    readonly Lock _gate = new();
    readonly Dictionary<string, VoiceHost.Call> _calls = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, VoiceHost.Participant> _byUfrag = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<IPEndPoint, VoiceHost.Participant> _byEndpoint = new();

    // Stand-in endpoint of each /ws/voice connection to its relay path.
    // The dispatch keys on IPEndPoint as an opaque value, so a synthetic
    // one per connection (an IPv6 address in 100::/64, see IsStandIn)
    // lets WebSocket media share it with UDP.
    readonly ConcurrentDictionary<IPEndPoint, VoiceSocketPath> _webSockets = new();
    readonly Lock _dispatch = new();
      // Serialises datagram handling. UDP has one reader task, but each
      // client's exclusive WebSocket gets its own; per-participant forwarding
      // state has no finer lock.
    long _nextStandIn;
    long _webSocketsAccepted;

    // Set once the socket is bound: the port offered to callers, which
    // an offer waits on before it names one.
    readonly TaskCompletionSource<int> _bound
        = new(TaskCreationOptions.RunContinuationsAsynchronously);

    // The bound UDP socket; null before binding and on an onion-only node.
    Socket? _socket;

    ///<summary>
    ///<para>
    ///Hosts voice calls: one UDP socket for the whole process, with
    ///per-call state kept below it.
    ///</para>
    ///</summary>
    public VoiceHost(VoiceOptions options, ILogger<VoiceHost> log, TimeProvider time) {
        this._options = options;
        this._log = log;
        this._time = time;
    }

    // --- Joining (signaling) ---

    /// <summary>The UDP port to offer callers, once bound (0 on an
    /// onion-only node). Callers asking before that wait; it faults
    /// if the socket couldn't be bound.</summary>
    public Task<int> Port => _bound.Task;

    ///<summary>
    ///<para>
    ///Admits a participant to a call from its SDP offer, creating the
    ///call if it's new, and returns the SDP answer with this server's
    ///fingerprint, credentials and candidates, or the reason for refusal.
    ///</para>
    ///</summary>
    public async Task<VoiceJoin> JoinAsync(string callName, string offerSdp,
                                           int maxParticipants = int.MaxValue) {
        if (callName.Length is > MaxCallNameLength or 0)
            return new VoiceJoin(null, "bad call name");

        // Parsed before waiting for the port: an onion-only node can
        // admit an over-WebSocket offer without any UDP address.
        var offer = Sdp.ParseOffer(offerSdp);
        if (offer is null)
            return new VoiceJoin(null,
                "unsupported offer: bundled Opus audio sections are needed");
        if (!_options.Udp && !offer.OverWebSocket)
            return new VoiceJoin(null, "tor-only");

        int port;

        try { port = await Port.ConfigureAwait(false); }
        catch (SocketException) { return new VoiceJoin(null, "unavailable"); }

        // An over-WebSocket offer gets no UDP candidates.
        var candidates = offer.OverWebSocket
            ? Array.Empty<IPEndPoint>()
            : Candidates(port);

        if (candidates.Count == 0 && !offer.OverWebSocket)
            return new VoiceJoin(null, "no address to offer");

        var limit = Math.Min(maxParticipants, _options.MaxParticipants);
        var refusal = Refusal(callName, limit);

        if (refusal is not null)
            return refusal;

        // Key generation happens out here so joins to other calls
        // don't queue up behind it under the call lock.
        var identity = DtlsIdentity.Create(_crypto);

        lock (_gate) {
            // Re-check under the lock: two simultaneous joins must not
            // both squeeze through a one-participant ceiling.
            var again = Refusal(callName, limit);

            if (again is not null)
                return again;

            if (!_calls.TryGetValue(callName, out var call)) {
                call = new Call(callName);
                _calls[callName] = call;
            }

            var p = new Participant(call, offer, identity, _time.GetTimestamp()) {
                SendTo = Send,
            };

            call.Participants = [..call.Participants, p];
            _byUfrag[p.Ufrag] = p;
            var callForLog = Short(callName);
            LogJoined(p.Id, callForLog, p.Call.Participants.Length);
            return new VoiceJoin(
                Sdp.Answer(offer, p.Ufrag, p.Pwd, identity.Fingerprint,
                           p.SlotSsrcs, candidates), null, p.Ufrag);
        }
    }

    // Nothing if there's a seat for one more. Tried again under the
    // call lock: two simultaneous joins must not both squeeze
    // through a one-participant ceiling.
    VoiceJoin? Refusal(string callName, int limit) {
        lock (_gate)
            return _calls.TryGetValue(callName, out var existing)
                ? existing.Participants.Length >= limit ? new VoiceJoin(null, "full") : null
                : _calls.Count >= _options.MaxSessions ? new VoiceJoin(null, "busy") : null;
    }

    /// <summary>Hangs up for a participant, if it's still in a call.</summary>
    public void Leave(string participant) {
        if (_byUfrag.TryGetValue(participant, out var p))
            Remove(p, "hung up");
    }

    ///<summary>
    ///<para>
    ///Counters for every live call.
    ///</para>
    ///</summary>
    public IReadOnlyList<VoiceCallStats> Stats() {
        lock (_gate)
            return [.. _calls.Values.Select(c => new VoiceCallStats(
                c.Name, c.Participants.Length, c.Participants.Count(p => p.Media is not null),
                c.PacketsIn, c.PacketsForwarded, c.PacketsDropped))];
    }

    /// <summary>Whether a call by this name is live on this node.</summary>
    public bool HasCall(string callName) {
        lock (_gate)
            return _calls.ContainsKey(callName);
    }

    /// <summary>
    /// Whether a /ws/voice connection may attach for this participant: it
    /// joined with an over-WebSocket offer, isn't connected yet and has no
    /// socket attached, and the connection limit isn't reached.
    /// </summary>
    public bool CanAttach(string participant) =>
        _webSockets.Count < _options.MaxWebSockets
        && _byUfrag.TryGetValue(participant, out var existing)
        && !existing.Closed
        && existing.Media is null
        && existing.Offer.OverWebSocket
        && existing.Socket is null;

    /// <summary>
    /// Carries a participant's media over this /ws/voice socket until it
    /// closes, then removes the participant. A socket for someone who isn't
    /// waiting for one is refused.
    /// </summary>
    public async Task RunWebSocketAsync(WebSocket socket, string participant,
                                        CancellationToken stoppingToken) {
        ArgumentNullException.ThrowIfNull(socket);
        ArgumentNullException.ThrowIfNull(participant);

        var address = new byte[16];
        address[0] = 1;
        BinaryPrimitives.WriteInt64BigEndian(address.AsSpan(8),
            Interlocked.Increment(ref _nextStandIn));
        var standIn = new IPEndPoint(new IPAddress(address), 1);
        using var session = CancellationTokenSource
            .CreateLinkedTokenSource(stoppingToken);
        // AttachSocket runs before the Closed check, so a participant removed in between still has
        // its session set, and Remove's CloseSocket has something to cancel.
        if (!_byUfrag.TryGetValue(participant, out var owner)
            || !owner.AttachSocket(session)
            || owner.Closed) {
            LogWebSocketRefused(participant.Length > 16
                ? participant[..16] : participant);
            await CloseQuietlyAsync(socket,
                WebSocketCloseStatus.PolicyViolation).ConfigureAwait(false);
            return;
        }

        var path = new VoiceSocketPath(socket, owner, session.Token);
        _webSockets[standIn] = path;
        Interlocked.Increment(ref _webSocketsAccepted);
        LogWebSocketAccepted(participant);
        var buffer = new byte[MaxPacket + 64];

        try {
            while (!session.IsCancellationRequested) {
                var length = await ReceiveDatagramAsync(
                    socket, buffer, session.Token).ConfigureAwait(false);
                if (length < 0) break;
                Handle(buffer, length, standIn);
            }
        } catch (Exception ex) when (ex is WebSocketException
            or OperationCanceledException or IOException) {
        } finally {
            _webSockets.TryRemove(standIn, out _);
            Remove(owner, "closed the connection");
            // Cancelling the session first lets the drain stop without waiting for queued
            // datagrams; StoppedAsync then only completes the writer and awaits the pump.
            await session.CancelAsync().ConfigureAwait(false);
            await path.StoppedAsync().ConfigureAwait(false);
            await CloseQuietlyAsync(socket,
                WebSocketCloseStatus.NormalClosure).ConfigureAwait(false);
        }
    }

    internal long WebSocketsAccepted => Interlocked.Read(ref _webSocketsAccepted);

    // A datagram is one binary WebSocket message, reassembled from its
    // frames. A text or close message, an empty one, or one larger than
    // a packet ends the connection.
    static async Task<int> ReceiveDatagramAsync(
        WebSocket socket, byte[] buffer, CancellationToken cancellationToken) {
        var received = 0;
        while (true) {
            var result = await socket.ReceiveAsync(
                buffer.AsMemory(received), cancellationToken).ConfigureAwait(false);
            // A text or close frame ends the connection (-1), even part-way through a binary
            // message.
            if (result.MessageType != WebSocketMessageType.Binary) return -1;
            received += result.Count;

            // The buffer has 64 bytes beyond MaxPacket, so one frame that overruns is still caught
            // here rather than by ReceiveAsync filling the buffer; once full, a zero-length memory
            // would let it return nothing.
            if (received > MaxPacket) return -1;
            if (result.EndOfMessage) break;
        }
        // An empty binary message also ends the connection, since HandleOne reads packet[0]
        // unconditionally.
        return received == 0 ? -1 : received;
    }

    // Closes the socket if it's still open, ignoring failures.
    static async Task CloseQuietlyAsync(WebSocket socket,
                                        WebSocketCloseStatus status) {
        try {
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseAsync(
                    status, null, CancellationToken.None).ConfigureAwait(false);
        } catch (Exception ex) when (ex is WebSocketException
            or OperationCanceledException or IOException or ObjectDisposedException) {
        }
    }

    // Whether an endpoint is a /ws/voice stand-in: an IPv6 address whose
    // first byte is 1 and next seven are zero (100::/64), a prefix no
    // genuine UDP source uses.
    static bool IsStandIn(IPEndPoint endpoint) {
        if (endpoint.AddressFamily != AddressFamily.InterNetworkV6) return false;
        Span<byte> b = stackalloc byte[16];
        return endpoint.Address.TryWriteBytes(b, out _)
            && b[0] == 1 && b[1..8].IndexOfAnyExcept((byte)0) < 0;
    }

    ///<summary>
    ///<para>
    ///A participant's SRTP contexts, one per direction: FromClient opens
    ///the SRTP that arrives from it, ToClient seals what this server
    ///sends to it.
    ///</para>
    ///</summary>
    sealed record MediaKeys(SrtpContext FromClient, SrtpContext ToClient);

    ///<summary>
    ///<para>
    ///One of a receiver's outbound streams, with a fixed SSRC announced in
    ///its answer. A slot is taken by one sender at a time and released when
    ///that sender leaves. Forwarded packets carry the slot's SSRC and an
    ///index kept increasing per slot, derived from the source's own index
    ///plus an offset worked out on the first packet from each source.
    ///</para>
    ///</summary>
    sealed class Slot {
        public Slot(uint ssrc) { Ssrc = ssrc; }
        public uint Ssrc { get; }
        public Participant? Occupant { get; set; }

        public Slot Take(Participant sender) { Occupant = sender; return this; }

        // Next index for a packet from this source on this slot, or null
        // if it would not move forward. A new source SSRC re-derives the
        // offset so the slot's index continues after its last one.
        public ulong? NextOutIndex(uint sourceSsrc, ulong sourceIndex) {
            // A new source SSRC, or the very first packet, rebases the offset so this packet lands
            // one past the last index sent. For example, with last out 500 and a new source at
            // index 9000, the offset is 501 - 9000 = -8499 and this packet goes out as 501.
            if (_source != sourceSsrc || _lastOutIndex is null) {
                _source = sourceSsrc;
                _offset = (_lastOutIndex is { } previous ? (long)previous + 1 : 0) - (long)sourceIndex;
            }
            var next = (long)sourceIndex + _offset;
            // Late or repeated packets (next <= last) and anything that would map below zero are
            // dropped, so the slot's index only ever rises; a gap in the source leaves the same
            // gap in the output.
            if (next < 0 || (_lastOutIndex is { } last && (ulong)next <= last))
                return null;
            _lastOutIndex = (ulong)next;
            return _lastOutIndex;
        }

        ulong? _lastOutIndex;
        uint? _source;
        long _offset;
    }

    ///<summary>
    ///<para>
    ///Relays datagrams from the dispatch path to one /ws/voice connection.
    ///Sending drains on its own task, so neither forwarding nor ICE
    ///dispatch waits on a peer's WebSocket.
    ///</para>
    ///</summary>
    sealed
    class VoiceSocketPath {
        const int MaxQueuedBytes = 65536;
        readonly WebSocket _socket;
        readonly Task _pump;
        int _queued;
        readonly System.Threading.Channels.Channel<ReadOnlyMemory<byte>> _queue
            = System.Threading.Channels.Channel.CreateUnbounded<ReadOnlyMemory<byte>>(
                new() { SingleReader = true });

        ///<summary>
        ///<para>
        ///Starts the outbound drain immediately.
        ///</para>
        ///</summary>
        public VoiceSocketPath(WebSocket socket, Participant owner,
                               CancellationToken stopping) {
            _socket = socket;
            Owner = owner;
            _pump = PumpAsync(stopping);
        }

        public Participant Owner { get; }

        // Never waits on the socket: a datagram that would push the queue
        // past its limit, or can't be queued, is dropped.
        public void Send(ReadOnlyMemory<byte> datagram) {
            // The count is reserved before the write and given back on refusal, so concurrent
            // senders can't jointly overshoot MaxQueuedBytes. For example, with 65,000 bytes
            // queued, a 600-byte datagram brings the count to 65,600 and is dropped.
            if (Interlocked.Add(ref _queued, datagram.Length) > MaxQueuedBytes
                || !_queue.Writer.TryWrite(datagram))
                Interlocked.Add(ref _queued, -datagram.Length);
        }

        // Accepts no more datagrams and returns the drain, which ends once
        // the queue is empty or the connection is cancelled.
        public Task StoppedAsync() {
            _queue.Writer.TryComplete();
            return _pump;
        }

        async Task PumpAsync(CancellationToken stopping) {
            try {
                await foreach (var datagram in _queue.Reader.ReadAllAsync(stopping)
                                   .ConfigureAwait(false)) {
                    // The byte count is released as soon as an item is dequeued, before the send,
                    // so one slow SendAsync holds back at most the 64 KiB already queued behind
                    // it.
                    Interlocked.Add(ref _queued, -datagram.Length);
                    await _socket.SendAsync(datagram,
                        WebSocketMessageType.Binary, true, stopping)
                        .ConfigureAwait(false);
                }
            } catch (Exception ex) when (ex is OperationCanceledException
                or WebSocketException or IOException or ObjectDisposedException) {
            }
        }
    }

    ///<summary>
    ///<para>
    ///One admitted party: its ICE-lite state, its DTLS transport and,
    ///once that has handshaken, its SRTP contexts.
    ///</para>
    ///</summary>
    sealed class Participant
    {
        public Participant(Call call, SdpOffer offer, DtlsIdentity identity, long now) {
            this.Call = call;
            Offer = offer;
            Identity = identity;
            Joined = now;
            _lastHeard = now;

            Ufrag = RandomToken(8);
            Pwd = RandomToken(24);
            PwdKey = Encoding.UTF8.GetBytes(Pwd);

            // Random odd SSRCs from the OS CSPRNG, one per slot the offer asks for.
            Slots = [
                ..Enumerable.Range(0, offer.Slots)
                    .Select(_ => new Slot(BinaryPrimitives.ReadUInt32BigEndian(RandomNumberGenerator.GetBytes(4)) | 1u)),
            ];

            // Ufrag is eight characters, so the first six always exist.
            Id = Ufrag[..6];   // the short id used in logs

            Transport = new QueuedDatagramTransport(d => {
                // Endpoint is read once per datagram, so a renomination made during a send applies
                // only to the next one.
                var at = Endpoint;

                if (at is not null)
                    SendTo?.Invoke(d, at);
            });
        }

        public Call Call { get; }
        public SdpOffer Offer { get; }
        public DtlsIdentity Identity { get; }
        public string Id { get; }
        public string Ufrag { get; }
        public string Pwd { get; }
        public byte[] PwdKey { get; }

        /// <summary>This receiver's outbound streams, one per slot the offer
        /// asked for; the array itself never changes.</summary>
        public Slot[] Slots { get; }

        public IReadOnlyList<uint> SlotSsrcs =>
            [.. System.Linq.Enumerable.Select(Slots, s => s.Ssrc)];

        public Slot? SlotFor(Participant sender) {
            // The Slots array itself is the lock: Forward may run for several senders while
            // Release runs from Remove.
            lock (Slots)
                return Array.Find(Slots, s => s.Occupant == sender)
                     ?? Array.Find(Slots, s => s.Occupant is null)?.Take(sender);
        }

        public void Release(Participant sender) {
            lock (Slots)
                foreach (var slot in Array.FindAll(Slots, s => s.Occupant == sender))
                    slot.Occupant = null;
        }

        public long Joined { get; }

        ///<summary>
        ///<para>
        ///Read by the sweep task, written (without the gate, from the
        ///socket's read loop) as packets arrive: an atomic
        ///Interlocked.Read/Exchange pair instead.
        ///</para>
        ///</summary>
        public long LastHeard => Interlocked.Read(ref _lastHeard);

        public QueuedDatagramTransport Transport { get; }

        // Endpoint is the nominated candidate, set by the ICE check that
        // wins it; DTLS records go there. Media is set once the DTLS
        // handshake has produced keys.
        public volatile IPEndPoint? Endpoint;
        public volatile MediaKeys? Media;
        public Action<ReadOnlyMemory<byte>, IPEndPoint>? SendTo { get; set; }

        // The session of the attached /ws/voice connection, cancelled when
        // this participant is removed so its socket doesn't outlive it.
        CancellationTokenSource? _socket;
        public CancellationTokenSource? Socket => Volatile.Read(ref _socket);

        // At most one WebSocket per participant, and only before it has connected.
        public bool AttachSocket(CancellationTokenSource session) =>
            Offer.OverWebSocket && Media is null
            && Interlocked.CompareExchange(ref _socket, session, null) is null;

        public void CloseSocket() {
            // The session may already be disposed by the RunWebSocketAsync using block once its
            // loop has ended.
            try { Socket?.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        public bool Closed => Volatile.Read(ref _closed) != 0;

        public void Heard(long now) => Interlocked.Exchange(ref _lastHeard, now);

        public bool StartHandshake() =>
            Interlocked.Exchange(ref _handshakeStarted, 1) == 0;

        // A recently seen transaction id arriving from a different
        // endpoint is a replay; from the same endpoint it's a retransmission.
        public bool IsReplayedCheck(byte[] transactionId, IPEndPoint from) {
            // The scan stops at the first match. A transaction id from the same endpoint is a
            // retransmission and is answered again, while from any other endpoint it is refused.
            foreach (var old in _recentChecks) {
                if (old is null || !transactionId.AsSpan().SequenceEqual(old.Value.Item1))
                    continue;
                return !old.Value.Item2.Equals(from);
            }
            // Only new ids are recorded, in a ring of 16 that overwrites the oldest, so an id can
            // be replayed once it has aged out of the last 16 distinct checks.
            _recentChecks[_nextCheck] = (transactionId, from);
            _nextCheck = (_nextCheck + 1) % _recentChecks.Length;
            return false;
        }

        public bool Close() {
            // Exchange makes Close succeed exactly once; every later caller gets false and does no
            // cleanup.
            if (Interlocked.Exchange(ref _closed, 1) != 0) return false;
            Transport.Close();
            return true;
        }

        static string RandomToken(int length) =>
            System.Security.Cryptography.RandomNumberGenerator.GetString(
                "abcdefghijklmnopqrstuvwxyz0123456789", length);

        readonly (byte[], IPEndPoint)?[] _recentChecks = new (byte[], IPEndPoint)?[16];
        int _handshakeStarted, _closed, _nextCheck;
        long _lastHeard;
    }

    ///<summary>
    ///<para>
    ///One live call. Everything the read loop does goes through
    ///byUfrag/byEndpoint instead, so there's no per-packet lock hop to
    ///find a participant.
    ///</para>
    ///</summary>
    sealed class Call
    {
        public Call(string name) {
            Name = name;
            Participants = [];
        }

        public string Name {
            get;
        }

        // Read by the packet path without the lock (the whole array is
        // replaced on join or leave), hence volatile.
        public volatile Participant[] Participants;

        // Totals since the call began.
        public long PacketsIn, PacketsForwarded, PacketsDropped;
    }

    // --- The socket ---

    /// <summary>
    /// One long-lived UDP listener feeding datagrams to the dispatch, plus
    /// the sweep. It ends when the stopping token is cancelled (shutdown).
    /// </summary>
    protected override async Task ExecuteAsync(
        CancellationToken stoppingToken
    ) {
        if (!_options.Udp) {
            // No socket: only the sweep runs.
            _bound.TrySetResult(0);
            LogWebSocketOnly();

            using var sweepOnly = new PeriodicTimer(SweepInterval, _time);
            await SweepLoopAsync(sweepOnly, stoppingToken).ConfigureAwait(false);
            return;
        }

        // IPv4 only, matching Addresses, which offers only InterNetwork addresses.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

        try {
            socket.Bind(new IPEndPoint(IPAddress.Any, _options.UdpPort));
        } catch (SocketException ex) {
            // Shouldn't crash the whole server over it.
            LogBindFailed(_options.UdpPort, ex.SocketErrorCode);
            Unavailable = true;
            socket.Dispose();
            _bound.TrySetException(ex);
            return;
        }

        _socket = socket;
        var port = ((IPEndPoint)socket.LocalEndPoint!).Port;
        _bound.TrySetResult(port);
        LogListening(port);

        // A missing address marks the host unavailable, but the read loop still runs; JoinAsync
        // refuses UDP offers when it finds no candidates.
        if (Addresses(out var error).Count == 0) {
            LogNoAddress(error ?? "no IPv4 address");
            Unavailable = true;
        }

        // The sweep runs alongside the read loop and is awaited when it ends.
        using var sweep = new PeriodicTimer(SweepInterval, _time);
        var sweeping = SweepLoopAsync(sweep, stoppingToken);
        var buffer = new byte[MaxPacket + 64];
        var any = new IPEndPoint(IPAddress.Any, 0);

        try {
            while (!stoppingToken.IsCancellationRequested) {
                SocketReceiveFromResult got;

                try {
                    // The buffer has 64 bytes beyond MaxPacket, so an oversized datagram shows up
                    // as too long and is skipped below rather than truncated to exactly MaxPacket.
                    got = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, stoppingToken).ConfigureAwait(false);
                }
                catch (SocketException) {
                    continue;  // recent ICMP error reported on the socket
                }

                // Empty or oversized datagrams are never handled.
                if (got.ReceivedBytes <= 0 || got.ReceivedBytes > MaxPacket) continue;
                Handle(buffer, got.ReceivedBytes, (IPEndPoint)got.RemoteEndPoint);
            }
        } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
        } finally {
            // Closing each transport wakes its DTLS thread, which would otherwise block in a
            // receive on a queue the loop no longer feeds.
            foreach (var p in _byUfrag.Values) p.Transport.Close();  // unwedge their DTLS threads
            socket.Dispose();
            await sweeping.ConfigureAwait(false);
        }
    }

    void Handle(byte[] buffer, int length, IPEndPoint from) {
        // One lock serialises the UDP loop and every WebSocket loop, because Slot indices, the
        // replay ring and endpoint nomination have no lock of their own.
        using var _ = _dispatch.EnterScope();
        HandleOne(buffer, length, from);
    }

    void HandleOne(byte[] buffer, int length, IPEndPoint from) {
        var packet = buffer.AsSpan(0, length);
        var type = packet[0];

        // ICE check (STUN, RFC 7983 first byte 0..3).
        if (type < 4) {
            HandleStun(packet, from);
            return;
        }

        // Demultiplexed by first byte (RFC 7983): DTLS (20..63) goes to the
        // participant's DTLS transport; RTP (128..191, but not RTCP) is
        // forwarded. Both only from a nominated endpoint.
        if (type is >= 20 and <= 63) {
            // DTLS from an endpoint that hasn't won an ICE check is dropped, so no handshake can
            // begin without valid credentials.
            if (_byEndpoint.TryGetValue(from, out var participant)) {
                participant.Heard(_time.GetTimestamp());
                participant.Transport.Deliver(packet);
                return;
            }
        }
        else if (type is >= 128 and <= 191 && !Rtp.IsRtcp(packet)
                 && _byEndpoint.TryGetValue(from, out var sender)) {
            Forward(sender, buffer, length);
        }
    }

    void HandleStun(ReadOnlySpan<byte> packet, IPEndPoint from) {
        var message = Stun.Parse(packet);

        // Only binding requests (type 1) with a username and a valid fingerprint.
        if (message is not { Type: 1, Username: { } } || !message.FingerprintValid)
            return;

        var colon = message.Username.IndexOf(':');

        // Our ufrag (who it's addressed to), then theirs.
        if (colon <= 0 || !_byUfrag.TryGetValue(message.Username[..colon], out var p)
            || p.Closed || !string.Equals(message.Username[(colon + 1)..], p.Offer.IceUfrag, StringComparison.Ordinal)
            || !Stun.VerifyIntegrity(packet, message, p.PwdKey)
            || p.IsReplayedCheck(message.TransactionId, from))
            return;

        // A check over a /ws/voice stand-in must come from that participant's
        // own socket, and a participant that offered over WebSocket takes no
        // checks over plain UDP.
        if (IsStandIn(from)
            ? !_webSockets.TryGetValue(from, out var standIn) || standIn.Owner != p
            : p.Offer.OverWebSocket) return;

        p.Heard(_time.GetTimestamp());
        // The response goes out before nomination, so even a check that doesn't move the endpoint
        // is answered.
        Send(Stun.BindingResponse(message.TransactionId, from, p.PwdKey), from);

        // The first check nominates its endpoint; later ones only move it
        // when they carry USE-CANDIDATE from a different endpoint.
        var previous = p.Endpoint;

        if (previous is null || (message.UseCandidate && !previous.Equals(from))) {
            // Never nominate a second participant onto an endpoint owned by
            // another live party.
            if (_byEndpoint.TryGetValue(from, out var owner) && owner != p) return;

            if (previous is not null)
                _byEndpoint.TryRemove(new KeyValuePair<IPEndPoint, Participant>(previous, p));

            p.Endpoint = from;
            _byEndpoint[from] = p;

            // First time only.
            if (previous is null)
                LogChecked(p.Id);
        }

        // StartHandshake is true only the first time, so later checks or a renomination never
        // start a second DTLS thread. The thread is LongRunning because Accept and Receive block
        // it.
        if (p.StartHandshake())
            Task.Factory.StartNew(() => RunDtls(p), CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    void RunDtls(Participant p) {
        Org.BouncyCastle.Tls.DtlsTransport transport;

        try {
            var server = new DtlsSrtpServer(_crypto, p.Identity, p.Offer.Fingerprint,
                                            (int)HandshakeTimeoutFor(p).TotalMilliseconds);
            transport = new DtlsServerProtocol().Accept(server, p.Transport);
            var (fromClient, toClient) = DtlsSrtpKeys.Split(server.KeyingMaterial);
            p.Media = new MediaKeys(fromClient, toClient);
            LogConnected(p.Id);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) {
            if (!p.Closed) {
                var type = ex.GetType().Name;
                LogDtlsFailed(p.Id, type);
                // A failed handshake gives up its seat in the call.
                Remove(p, "handshake failed");
            }

            return;
        }

        // Keep reading the association for a while after the handshake;
        // a close or a broken transport ends it early.
        try {
            var record = new byte[MaxPacket];
            // After the handshake the association is read for 30 seconds at most, in 1-second
            // waits, so close alerts are noticed; once that ends, the thread exits while media
            // continues.
            var deadline = _time.GetTimestamp() + 30 * _time.TimestampFrequency;

            while (!p.Closed && _time.GetTimestamp() < deadline)
                transport.Receive(record, 0, record.Length, 1000);
        }
        catch (Exception ex) when (ex is TlsException or IOException) {
            if (!p.Closed) Remove(p, "closed the connection");
        }
    }

    // --- Media ---

    // Opens the sender's SRTP packet, then for every other connected
    // participant rebuilds it with a plain header on the slot that
    // receiver keeps for this sender, and seals it with that receiver's
    // context. Packets that don't open are counted as dropped.
    void Forward(Participant sender, byte[] buffer, int length) {
        var call = sender.Call;

        // Nothing to open until the handshake has produced keys.
        if (sender.Media is not { FromClient: var fromClient }) return;

        int n;

        if ((n = fromClient.Unprotect(buffer, length, out var index)) < 0) {
            Interlocked.Increment(ref call.PacketsDropped);
            return;
        }

        sender.Heard(_time.GetTimestamp());
        Interlocked.Increment(ref call.PacketsIn);

        var header = Rtp.HeaderLength(buffer.AsSpan(0, n));
        // The marker and padding bits are copied from the sender's header; extensions and CSRCs
        // are dropped because the rebuilt header is always 12 bytes.
        var marker = buffer[1] & 0x80;
        var padding = buffer[0] & 0x20;
        var sourceSsrc = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(8));
        var timestamp = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(4));
        var payload = buffer.AsSpan(header, n - header);

        // A 12-byte header, the payload and room for the 80-bit SRTP auth tag.
        var outPacket = new byte[12 + payload.Length + 10];

        foreach (var receiver in call.Participants) {
            if (receiver == sender || receiver.Media is not { ToClient: var leg } || receiver.Endpoint is not { } at)
                continue;

            // The receiver's slot for this sender; none free means no forward.
            if (receiver.SlotFor(sender) is not { } slot) continue;

            // Each receiver's slot keeps its own index, so a drop for one receiver doesn't affect
            // another.
            if (slot.NextOutIndex(sourceSsrc, index) is not { } outIndex) continue;

            outPacket[0] = (byte)(0x80 | padding);
            outPacket[1] = (byte)(marker | receiver.Offer.OpusPayloadType);
            // The RTP sequence number is the low 16 bits of the slot's index; the full index still
            // goes to Protect, so rollover is counted there.
            BinaryPrimitives.WriteUInt16BigEndian(outPacket.AsSpan(2), (ushort)outIndex);
            BinaryPrimitives.WriteUInt32BigEndian(outPacket.AsSpan(4), timestamp);
            BinaryPrimitives.WriteUInt32BigEndian(outPacket.AsSpan(8), slot.Ssrc);
            payload.CopyTo(outPacket.AsSpan(12));

            var m = leg.Protect(outPacket, 12 + payload.Length, outIndex);

            if (m > 0) {
                Send(outPacket.AsSpan(0, m).ToArray(), at);
                Interlocked.Increment(ref call.PacketsForwarded);
            }
        }
    }

    // A WebSocket participant gets the longer of the two handshake timeouts.
    TimeSpan HandshakeTimeoutFor(Participant p) =>
        p.Offer.OverWebSocket && _options.WebSocketHandshakeTimeout > _options.HandshakeTimeout
            ? _options.WebSocketHandshakeTimeout
            : _options.HandshakeTimeout;

    ///<summary>
    ///<para>
    ///Sends a datagram to a peer: over the UDP socket, or for a /ws/voice
    ///stand-in through that connection's relay path. Failures are ignored.
    ///</para>
    ///</summary>
    void Send(ReadOnlyMemory<byte> datagram, IPEndPoint to) {
        if (IsStandIn(to)) {
            if (_webSockets.TryGetValue(to, out var path)) path.Send(datagram);
            return;
        }
        try { _socket?.SendTo(datagram.Span, SocketFlags.None, to); }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    // --- Cleanup ---

    async Task SweepLoopAsync(PeriodicTimer timer, CancellationToken stoppingToken) {
        try {
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false)) {
                var now = _time.GetTimestamp();

                foreach (var p in _byUfrag.Values) {
                    // A join whose DTLS handshake never finished would
                    // otherwise hold its seat against the room ceiling.
                    if (p.Media is null && _time.GetElapsedTime(p.Joined, now) > HandshakeTimeoutFor(p))
                        Remove(p, "didn't connect");
                    else if (_time.GetElapsedTime(p.LastHeard, now) > _options.IdleTimeout)
                        Remove(p, "went quiet");
                }
            }
        } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {}
    }

    // Takes a participant out of its call, once, whatever the reason:
    // frees its slots at the others and raises ParticipantLeft.
    void Remove(Participant p, string reason) {
        // The socket session is cancelled before the close-once test, so every caller cancels it,
        // including one that loses the race.
        p.CloseSocket();
        // Close-once first: any competing path returns here.
        if (!p.Close()) return;
        _byUfrag.TryRemove(p.Ufrag, out _);

        if (p.Endpoint is { } at)
            _byEndpoint.TryRemove(new KeyValuePair<IPEndPoint, Participant>(at, p));

        lock (_gate) {
            // The array is replaced rather than edited, so Forward iterating the old one without
            // the lock is unaffected.
            p.Call.Participants = [.. p.Call.Participants.Where(x => x != p)];

            // Emptied calls go.
            if (p.Call.Participants.Length == 0) _calls.Remove(p.Call.Name);
        }

        LogLeft(p.Id, reason);
        // The list is read after the lock, so one taken over by a later leave releases from the
        // newer array; an emptied call has nobody to release.
        foreach (var other in p.Call.Participants)
            other.Release(p);
        ParticipantLeft?.Invoke(p.Call.Name, p.Ufrag);
    }

    // --- Small stuff ---

    static string Short(string name) =>
        // Call names are logged as a short hash, not as given.
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(name)))[..8];

    ///<summary>
    ///<para>
    ///One host candidate for each of up to eight addresses from
    ///Addresses, on the bound port.
    ///</para>
    ///</summary>
    IReadOnlyList<IPEndPoint> Candidates(int port) {
        return Addresses(out _).Take(8).Select(a => new IPEndPoint(a, port)).ToList();
    }

    ///<summary>
    ///<para>
    ///The IPv4 addresses to offer callers: the configured ones if any,
    ///else the host's interface addresses with loopback last. Empty, with
    ///the reason in error, when the interfaces can't be listed.
    ///</para>
    ///</summary>
    internal IReadOnlyList<IPAddress> Addresses(out string? error) {
        error = null;
        var configured = _options.PublicAddresses;
        IEnumerable<IPAddress> addresses = configured;

        if (configured.Count == 0) {
            try {
                // IsLoopback sorts false before true, so loopback addresses come last; with
                // Take(8) in Candidates they are the first to be cut.
                addresses = (InterfaceAddresses ?? ListInterfaces)()
                    .OrderBy(IPAddress.IsLoopback).ToList();
            }
            catch (Exception ex) when (ex is System.Net.NetworkInformation.NetworkInformationException
                or SocketException or PlatformNotSupportedException
                or UnauthorizedAccessException) {
                error = ex.Message;   // can't name an address to offer
                return [];
            }
        }

        // Configured addresses go through the same IPv4 and deduplication filter, so configuring
        // only IPv6 leaves the list empty.
        return addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Distinct().ToList();
    }

    // Replaces the interface listing, so tests can supply known addresses.
    internal Func<IEnumerable<IPAddress>>? InterfaceAddresses { get; set; }

    // Every unicast address of the interfaces that are up.
    static IEnumerable<IPAddress> ListInterfaces()
        => System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address);

    // --- Logging ---

    [LoggerMessage(Level = LogLevel.Information, Message = "Voice: forwarding server listening on UDP port {Port}")]
    private partial void LogListening(int port);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Voice: couldn't open UDP port {Port} ({Error}); calls are off. Free the port, choose another with Jaw:Voice:UdpPort, or set Jaw:Voice:Enabled to false")]
    private partial void LogBindFailed(int port, SocketError error);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Voice: no address to offer callers ({Error}); calls are unavailable. Set Jaw:Voice:PublicAddresses:0 to this node's public IPv4 address (or allow AF_NETLINK in the service's RestrictAddressFamilies)")]
    private partial void LogNoAddress(string error);

    [LoggerMessage(Level = LogLevel.Information, Message = "Voice: participant {Participant} joined call {Call} ({Count} in call)")]
    private partial void LogJoined(string participant, string call, int count);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Voice: participant {Participant} passed the connection check")]
    private partial void LogChecked(string participant);

    [LoggerMessage(Level = LogLevel.Information, Message = "Voice: participant {Participant} connected (DTLS-SRTP)")]
    private partial void LogConnected(string participant);

    [LoggerMessage(Level = LogLevel.Information, Message = "Voice: no UDP on this onion-only node; calls are hosted over /ws/voice through Tor only")]
    private partial void LogWebSocketOnly();

    [LoggerMessage(Level = LogLevel.Information, Message = "Voice: refused a /ws/voice connection for {Participant} (not a joined participant waiting for one)")]
    private partial void LogWebSocketRefused(string participant);

    [LoggerMessage(Level = LogLevel.Information, Message = "Voice: participant {Participant} connected over /ws/voice")]
    private partial void LogWebSocketAccepted(string participant);

    [LoggerMessage(Level = LogLevel.Information, Message = "Voice: participant {Participant} handshake failed ({Error})")]
    private partial void LogDtlsFailed(string participant, string error);

    [LoggerMessage(Level = LogLevel.Information, Message = "Voice: participant {Participant} left ({Reason})")]
    private partial void LogLeft(string participant, string reason);
}
