/*
 * Runs voice for one device: direct one-to-one calls that ring the peer's devices with signed call
 * signals, and voice channels inside rooms where every participant exchanges sender keys. Starting
 * a call or joining a channel goes through Begin, which resets the call state and creates a fresh
 * local key. HostAllowedAsync may then pause on HostWarning until ApproveHostAsync runs the
 * deferred step. After that, JoinHostAsync connects to the hosting node, starts the transport and
 * exchanges SDP. Incoming signals arrive either as messenger items or as room temporary entries,
 * and all of them pass through TakeSignalAsync and HandleSignalAsync. _generation is bumped by
 * every new call and by EndAsync, and each async continuation compares its captured value so stale
 * work stops. In channels, roster pushes, room changes and WatchKeysAsync drive ReconcileAsync,
 * which runs under _rosterLock and rotates and distributes our sender key.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Bots;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using static Jaw.Core.Protocol.VoiceMessages;
using Jaw.Core.Records;
using Jaw.Core.Rooms;
using Jaw.Core.Voice;

namespace Jaw.Client.UI.Calls;







public sealed class CallService : IDisposable
{
    /// <summary>
    /// Used for both the outgoing "No answer." timer and the incoming "Missed call." timer when the
    /// constructor got no ringTime.
    /// </summary>
    public static readonly TimeSpan DefaultRingTime = TimeSpan.FromSeconds(45);

    /// <summary>
    /// A call that ended with a note stays in the Ended phase this long before EndAsync's timer
    /// calls Dismiss.
    /// </summary>
    static readonly TimeSpan EndedShownFor = TimeSpan.FromSeconds(6);
    /// <summary>
    /// This is the period of the WatchKeysAsync timer and its starting backoff. It is also the
    /// grace time a roster device gets before a missing key from it counts.
    /// </summary>
    internal static TimeSpan KeyCheckInterval { get; set; } = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Caps the doubling heal backoff: from 3 s it goes 3, 6, 12, 24, 48 s, then stays at 60 s.
    /// </summary>
    static readonly TimeSpan MaxKeyHealBackoff = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan KeySwitchDelay = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Lifetime given to temporary room entries that carry call signals.
    /// </summary>
    static readonly TimeSpan SignalEntryLife = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Milliseconds compared against the ticket's ExpiresAt in Unix milliseconds: a ticket within
    /// 30 s of expiry is refreshed before joining another node.
    /// </summary>
    const long TicketMargin = 30000;

    readonly NodeConnection _connection;
    readonly IdentityService _identity;
    readonly Messenger _messenger;
    readonly IVoiceTransport? _transport;
    readonly TimeSpan? _ringTime;
    readonly Network.IWebSocketConnector? _connector;
    readonly ILocalStore? _store;
    readonly RoomService? _rooms;
    readonly NetworkPrivacy? _privacy;

    /// <summary>
    /// Kept so Stop removes the same delegate instance that Start registered.
    /// </summary>
    Func<byte[], Task<bool>>? _handler;
    bool _started;
    /// <summary>
    /// Session id of the current call, compared byte by byte with incoming signals and rosters;
    /// null whenever no call is active.
    /// </summary>
    byte[]? _call;
    VoiceSession? _session;
    /// <summary>
    /// Our sender key and its id. The key is zeroed both on rotation in ReconcileAsync and in
    /// EndAsync.
    /// </summary>
    byte[]? _localKey;
    ulong _localKid;
    (ulong KeyId, byte[] Key)? _remoteKey;
    /// <summary>
    /// Set only after the host accepted our join; EndAsync calls LeaveCallAsync only when it is
    /// set.
    /// </summary>
    bool _joined;
    /// <summary>
    /// Separate connection used when the session's host is not the node we are already connected
    /// to.
    /// </summary>
    NodeConnection? _hostConnection;
    /// <summary>
    /// Step deferred until the user approves an unknown host; cleared by Begin, EndAsync and
    /// CancelHostAsync.
    /// </summary>
    Func<Task>? _afterApproval;
    CancellationTokenSource? _timer;
    /// <summary>
    /// Incremented by every new call and every EndAsync; async work captures it and stops when it
    /// no longer matches.
    /// </summary>
    int _generation;
    /// <summary>
    /// Hex SHA-256 of signal signatures already handled, so a replayed signal is ignored.
    /// </summary>
    readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    readonly HashSet<string> _allowedHosts = new(StringComparer.Ordinal);
    /// <summary>
    /// Set on the first load attempt, so the store is read at most once per service.
    /// </summary>
    bool _allowedLoaded;
    VoiceChannel? _channel;
    IReadOnlyList<RosterEntry> _roster = Array.Empty<RosterEntry>();
    /// <summary>
    /// Devices our current key was successfully delivered to; the byte value is unused.
    /// </summary>
    readonly ConcurrentDictionary<PublicKey, byte> _keyed = new();
    readonly SemaphoreSlim _rosterLock = new(1, 1);
    /// <summary>
    /// Remembers whether we were muted before deafening, so undeafening restores that state.
    /// </summary>
    bool _mutedBeforeDeafen;
    /// <summary>
    /// Time each roster device was first seen, used by MissingKeys to give newcomers a grace
    /// period.
    /// </summary>
    readonly ConcurrentDictionary<PublicKey, DateTimeOffset> _rosterSince = new();
    /// <summary>
    /// Keeps EnterChannelAsync to one automatic rejoin retry at a time.
    /// </summary>
    bool _retried;
    /// <summary>
    /// The listener set the current key was generated for; a change in this set triggers rotation.
    /// </summary>
    HashSet<PublicKey> _keyFor = new();
    /// <summary>
    /// Maps a key id to the user who sent it, for removing revoked speakers and for SpeakerOf.
    /// </summary>
    readonly ConcurrentDictionary<ulong, UserId> _keysFrom = new();
    /// <summary>
    /// Latest key id seen from each device, used to tell fresh keys from repeats.
    /// </summary>
    readonly ConcurrentDictionary<PublicKey, ulong> _lastKeyFrom = new();



    public CallService(NodeConnection connection, IdentityService identity, Messenger messenger,
        IVoiceTransport? transport = null, TimeSpan? ringTime = null, Network.IWebSocketConnector? connector = null,
        ILocalStore? store = null, RoomService? rooms = null, NetworkPrivacy? privacy = null)
    {
        _connection = connection;
        _identity = identity;
        _messenger = messenger;
        _transport = transport;
        _ringTime = ringTime;
        _connector = connector;
        _store = store;
        _rooms = rooms;
        _privacy = privacy;
    }

    /// <summary>
    /// Hook that, when it returns true, makes a signal count as taken while skipping all
    /// processing.
    /// </summary>
    internal Func<CallSignal, bool>? LosesSignal { get; set; }

    /// <summary>
    /// Purpose string that scopes the data protector for the stored allowed-host list.
    /// </summary>
    const string AllowedHostsPurpose = "voice-hosts";


    public event Action? Changed;
    public CallPhase Phase { get; private set; }
    public UserId? Peer { get; private set; }
    public string PeerName { get; private set; } = "";
    public bool Outgoing { get; private set; }
    public bool Muted { get; private set; }
    public bool Deafened { get; private set; }
    public DateTimeOffset? ConnectedAt { get; private set; }
    public string? Note { get; private set; }


    public HostPrompt? HostWarning { get; private set; }


    public VoiceChannel? Channel => _channel;


    public IReadOnlyList<RosterEntry> Roster => _roster;
    public bool CanSpeak { get; private set; } = true;


    /// <summary>
    /// Channels need the transport, a room service and node support for both "voice" and
    /// "voice-channels".
    /// </summary>
    public bool ChannelsAvailable => Available && _rooms != null && _connection.Supports("voice-channels");

    public IReadOnlyCollection<string> AllowedHosts => _allowedHosts;
    public bool Available => _transport != null && _connection.Supports("voice");
    /// <summary>
    /// True for every active phase; None and Ended count as free.
    /// </summary>
    public bool Busy => Phase is CallPhase.Calling or CallPhase.Ringing or CallPhase.Connecting or CallPhase.InCall;


    /// <summary>
    /// When set, signals for other call ids are left for other handlers (returned false), except
    /// invites while AnswersRings is true.
    /// </summary>
    public bool TakesOnlyItsOwnSignals { get; init; }


    public bool AnswersRings { get; init; } = true;

    /// <summary>
    /// When _seen grows past this count, it is emptied completely.
    /// </summary>
    const int MaxSeen = 256;

    /// <summary>
    /// Calling it more than once does nothing; the handler and event subscriptions are added once
    /// per start.
    /// </summary>
    public void Start()
    {
        if (_started) return;
        _started = true;
        _handler ??= HandleItemAsync;
        _messenger.AddItemHandler(_handler);
        if (_rooms != null) _rooms.TemporaryReceived += OnTemporaryAsync;
        _connection.RosterPushed += OnRoster;
        _connection.CallMoved += OnMoved;
        if (_rooms != null) _rooms.Changed += OnRoomsChanged;
    }

    /// <summary>
    /// Unsubscribes from everything Start hooked and ends any active call without awaiting it, so
    /// Start can be called again later.
    /// </summary>
    public void Stop()
    {
        _connection.RosterPushed -= OnRoster;
        _connection.CallMoved -= OnMoved;
        if (_rooms != null) _rooms.Changed -= OnRoomsChanged;
        if (_handler != null)
        {
            _messenger.RemoveItemHandler(_handler);
            if (_rooms != null) _rooms.TemporaryReceived -= OnTemporaryAsync;
        }
        _started = false;
        _ = EndAsync();
    }

    /// <summary>
    /// Returns null on success or while waiting for host approval; otherwise it returns a message
    /// for the user. The checks run cheapest first, and the node creates the session only after the
    /// callee's devices have been found.
    /// </summary>
    public async Task<string?> CallAsync(UserId callee, string calleeName)
    {
        ArgumentNullException.ThrowIfNull(callee);
        if (!Available || _transport == null) return "Calls aren't available here.";
        var device = _identity.Device;
        if (device is null) return "Unlock your identity first.";
        if (Busy) return "You're already in a call.";
        if (callee == device.UserId) return "You can't call yourself.";

        if (_rooms != null && _rooms.DirectRoomWith(callee) == null)
            return "They haven't accepted your messages yet. Send a message first; you can call once they accept.";

        var targets = await DevicesOfAsync(callee);
        if (targets.Count == 0) return "Couldn't find that person's devices on the mesh.";

        var (started, problem) = await _connection.StartCallAsync(callee);
        if (started is null) return problem;

        // The generation is taken before Begin so the deferred RingAsync can detect a call ended
        // during approval.
        var generation = ++_generation;
        Begin(CallPhase.Calling, callee, calleeName, outgoing: true, started.Session);

        if (!await HostAllowedAsync())
        {
            // Ringing is postponed; ApproveHostAsync runs it later, and CancelHostAsync drops it.
            _afterApproval = () => RingAsync(started, callee, targets, generation);
            Changed?.Invoke();
            return null;
        }

        return await RingAsync(started, callee, targets, generation);
    }

    /// <summary>
    /// Joins the host's media first, then invites the callee's devices. The generation check
    /// catches a call cancelled while the approval prompt was shown.
    /// </summary>
    async Task<string?> RingAsync(Started started, UserId callee, IReadOnlyList<DeviceCertificate> targets, int generation)
    {
        var device = _identity.Device;
        if (device is null || _generation != generation) return "The call ended.";

        var joinProblem = await JoinHostAsync(started.Ticket, generation);
        if (joinProblem != null)
        {
            await EndAsync(joinProblem);
            return joinProblem;
        }

        // The invite carries the encoded session and our sender key, so the callee can verify the
        // host and decrypt our audio as soon as it answers.
        var invite = CallSignal.Create(CallSignalKind.Invite, _call!, device.UserId, device.DeviceKey, callee,
            DateTimeOffset.UtcNow, started.Session.Encode(), _localKid, _localKey);

        // SendAsync counts successful deliveries to devices other than ours; zero means nobody can
        // ring.
        if (await SendAsync(callee, targets, invite) == 0)
        {
            await EndAsync("Their devices couldn't be reached. Try again later.");
            return Note;
        }

        // The timer hangs up only if we are still calling within the same generation; an answer or
        // hang-up bumps or changes that.
        StartTimer(_ringTime ?? DefaultRingTime, async () =>
        {
            if (Phase == CallPhase.Calling && _generation == generation)
            {
                await TellAsync(callee, CallSignalKind.HangUp);
                await EndAsync("No answer.");
            }
        });
        return null;
    }




    /// <summary>
    /// Joining the channel we are already in returns null and does nothing. Any other active call
    /// blocks the join.
    /// </summary>
    public async Task<string?> JoinChannelAsync(SealedObjectId room, string channelId, string channelName)
    {
        ArgumentNullException.ThrowIfNull(room);
        if (!ChannelsAvailable || _transport == null || _rooms == null) return "Voice channels aren't available here.";
        var device = _identity.Device;
        if (device is null) return "Unlock your identity first.";

        if (Busy) return _channel is { } current && current.Room == room && current.Id == channelId
            ? null : "You're already in a call.";

        var state = _rooms.Get(room)?.State;
        if (state is null || !state.MayConnect(device.UserId, channelId))
            return "You can't join that voice channel.";

        // The room write key is disposed in the finally block on every path, including the early
        // returns.
        var writeKey = _rooms.CurrentWriteKey(room);
        try
        {
            var (started, problem) = await _connection.JoinVoiceChannelAsync(room, channelId, writeKey);
            if (started is null) return problem;

            var generation = ++_generation;
            // A channel has no single peer, so our own user id is stored as Peer and the phase
            // starts at Connecting.
            Begin(CallPhase.Connecting, device.UserId, channelName, outgoing: true, started.Session);
            _channel = new VoiceChannel(room, channelId, channelName);
            // Members who may connect but not speak are muted on entry in EnterChannelAsync.
            CanSpeak = state.MaySpeak(device.UserId, channelId);

            if (!await HostAllowedAsync())
            {
                _afterApproval = () => EnterChannelAsync(started, generation);
                Changed?.Invoke();
                return null;
            }

            return await EnterChannelAsync(started, generation);
        }
        finally
        {
            writeKey?.Dispose();
        }
    }

    /// <summary>
    /// After the host join, switches to InCall and starts the key watcher. If the host says the
    /// call has ended, it ends locally and rejoins once, which gets a fresh session from the node;
    /// _retried stops that from recursing.
    /// </summary>
    async Task<string?> EnterChannelAsync(Started started, int generation)
    {
        var problem = await JoinHostAsync(started.Ticket, generation);
        if (problem != null)
        {
            if (problem == "That call has ended." && _channel is { } retry && _generation == generation && !_retried)
            {
                _retried = true;
                try
                {
                    await EndAsync();
                    return await JoinChannelAsync(retry.Room, retry.Id, retry.Name);
                }
                finally { _retried = false; }
            }

            await EndAsync(problem);
            return problem;
        }

        if (!CanSpeak && _transport != null)
        {
            Muted = true;
            await _transport.SetMutedAsync(true);
        }

        Phase = CallPhase.InCall;
        ConnectedAt = DateTimeOffset.UtcNow;
        Changed?.Invoke();
        // The watcher runs without being awaited and exits on its own when the generation changes
        // or the channel is cleared.
        _ = WatchKeysAsync(generation);
        return null;
    }

    /// <summary>
    /// Each tick, it heals missing keys. A pass with missing keys, or one where some listener
    /// stayed unkeyed, schedules the next attempt after a doubled backoff. Example: failures at 0 s
    /// and 3 s push the next attempts to 3 s and then 9 s later. One full success resets the
    /// backoff to KeyCheckInterval.
    /// </summary>
    async Task WatchKeysAsync(int generation)
    {
        var backoff = KeyCheckInterval;
        var next = DateTimeOffset.MinValue;

        using var timer = new PeriodicTimer(KeyCheckInterval);
        while (await timer.WaitForNextTickAsync() && _generation == generation && _channel != null)
        {
            var now = DateTimeOffset.UtcNow;
            if (now < next) continue;

            var missing = MissingKeys(now);
            var healed = await ReconcileAsync(newKey: missing);
            if (missing || !healed)
            {
                next = now + backoff;
                backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxKeyHealBackoff.Ticks));
            }
            else
            {
                backoff = KeyCheckInterval;
                next = DateTimeOffset.MinValue;
            }
        }
    }

    /// <summary>
    /// True when another roster device whose user may speak has not sent us any key and has been in
    /// the roster for longer than KeyCheckInterval.
    /// </summary>
    bool MissingKeys(DateTimeOffset now)
    {
        if (_channel is not { } channel || _identity.Device is not { } device ||
            _rooms?.Get(channel.Room)?.State is not { } state)
            return false;

        var me = device.DeviceKey.PublicKey;
        return _roster.Any(e => e.Device != me && state.MaySpeak(e.User, channel.Id) &&
            !_lastKeyFrom.ContainsKey(e.Device) && _rosterSince.TryGetValue(e.Device, out var since) &&
            now - since > KeyCheckInterval);
    }

    /// <summary>
    /// Applies only to the roster of the current session. Newcomers get a first-seen time, entries
    /// for departed devices are removed, and keys are reconciled for the new set.
    /// </summary>
    void OnRoster(Roster roster)
    {
        if (_call != null && roster.Session.AsSpan().SequenceEqual(_call))
        {
            _roster = roster.Entries;
            var now = DateTimeOffset.UtcNow;
            foreach (var entry in roster.Entries)
                _rosterSince.TryAdd(entry.Device, now);
            foreach (var gone in _rosterSince.Keys.Where(d => !roster.Entries.Any(e => e.Device == d)).ToList())
                _rosterSince.TryRemove(gone, out _);
            Changed?.Invoke();
            _ = ReconcileAsync();
        }
    }

    /// <summary>
    /// The node reports the call moved; only a channel call with the matching session is rejoined.
    /// </summary>
    void OnMoved(byte[] session)
    {
        if (_channel is { } channel && _call != null && session.AsSpan().SequenceEqual(_call))
            _ = RejoinAsync(channel);
    }

    /// <summary>
    /// The channel is passed in because EndAsync clears _channel. A failed rejoin leaves the Ended
    /// phase with the problem as its note.
    /// </summary>
    async Task RejoinAsync(VoiceChannel channel)
    {
        await EndAsync();
        var problem = await JoinChannelAsync(channel.Room, channel.Id, channel.Name);
        if (problem is not null)
        {
            Note = problem;
            Phase = CallPhase.Ended;
            Changed?.Invoke();
        }
    }

    void OnRoomsChanged()
    {
        // Room state changes can alter who may connect or speak, so permissions and keys are
        // re-checked.
        if (_channel != null && Busy) _ = ReconcileAsync();
    }






    /// <summary>
    /// Returns true when every listener has received our current key, and also when there is
    /// nothing to do. The lock serializes roster, room and watcher triggers so only one rotation
    /// runs at a time.
    /// </summary>
    async Task<bool> ReconcileAsync(bool newKey = false)
    {


        await _rosterLock.WaitAsync();
        try
        {
        if (_channel is not { } channel || _call == null ||
            _identity.Device is not { } device ||
            _rooms?.Get(channel.Room)?.State is not { } state ||
            _transport == null || _localKey == null)
            return true;

        // Losing connect permission ends the call without awaiting it, and the reconcile stops.
        if (!state.MayConnect(device.UserId, channel.Id))
        {
            _ = EndAsync("You can no longer be in this voice channel.");
            return true;
        }

        // When speak permission is lost, we are forcibly muted. Regaining it does not unmute; the
        // user does that.
        var canSpeak = state.MaySpeak(device.UserId, channel.Id);
        if (canSpeak != CanSpeak)
        {
            CanSpeak = canSpeak;
            if (!canSpeak && !Muted)
            {
                Muted = true;
                await _transport.SetMutedAsync(true);
            }
            Changed?.Invoke();
        }

        // Keys from users who may no longer speak are removed from the transport, so their audio
        // is no longer decrypted.
        foreach (var (kid, speaker) in _keysFrom.Where(k => !state.MaySpeak(k.Value, channel.Id)).ToList())
        {
            await _transport.RemoveKeyAsync(kid);
            _keysFrom.TryRemove(kid, out _);
        }

        var me = device.DeviceKey.PublicKey;
        // Listeners are the other devices permitted in the channel, one entry per device even if
        // the roster repeats it.
        var listeners = _roster.Where(e => e.Device != me && state.MayConnect(e.User, channel.Id))
            .DistinctBy(e => e.Device).ToList();

        // With an unchanged listener set and no forced rotation, the current key is only retried
        // for listeners that have not received it yet.
        if (listeners.Count == _keyFor.Count && listeners.All(l => _keyFor.Contains(l.Device)) && !newKey)
        {

            foreach (var straggler in listeners.Where(l => !_keyed.ContainsKey(l.Device)))
                await SendKeyAsync(straggler, device, _call, _localKid, _localKey);
            return listeners.All(l => _keyed.ContainsKey(l.Device));
        }





        // The set changed, or newKey is true, so a new key replaces the old one. A listener that
        // left holds only the old key.
        CryptographicOperations.ZeroMemory(_localKey);
        _localKey = SFrame.NewBaseKey();
        // Key ids are random in the range 1 to int.MaxValue - 1, so they are never 0.
        _localKid = (ulong)RandomNumberGenerator.GetInt32(1, int.MaxValue);
        _keyed.Clear();
        _keyFor = new HashSet<PublicKey>(listeners.Select(l => l.Device));

        foreach (var l in listeners)
            await SendKeyAsync(l, device, _call, _localKid, _localKey);


        // Listeners get the new key first; our sending switches to it only after KeySwitchDelay
        // (500 ms), so they can install it before frames use it.
        await Task.Delay(KeySwitchDelay);
        // EndAsync may have cleared the key during the delay.
        if (_localKey != null)
            await _transport.SetSenderKeyAsync(_localKid, _localKey);

        return listeners.All(l => _keyed.ContainsKey(l.Device));
        }
        finally { _rosterLock.Release(); }
    }

    /// <summary>
    /// Sends our key to the one roster device whose certificate matches. It is marked keyed only if
    /// delivery succeeds, and a missing certificate leaves it unkeyed for the next retry.
    /// </summary>
    async Task SendKeyAsync(RosterEntry entry, LocalDevice device, byte[] call, ulong kid, byte[] key)
    {
        var certificate = (await DevicesOfAsync(entry.User)).FirstOrDefault(d => d.DeviceKey == entry.Device);
        if (certificate is null) return;

        var signal = CallSignal.Create(CallSignalKind.Key, call, device.UserId, device.DeviceKey, entry.User,
            DateTimeOffset.UtcNow, null, kid, key);
        if (await DeliverSignalAsync(entry.User, certificate, signal))
            _keyed[entry.Device] = 0;
    }

    /// <summary>
    /// Sends the current key to one device directly, without changing _keyed or rotating.
    /// </summary>
    async Task ResendKeyAsync(UserId user, PublicKey deviceKey)
    {
        if (_call is not { } call || _localKey is not { } key || _identity.Device is not { } me) return;
        var kid = _localKid;
        var certificate = (await DevicesOfAsync(user)).FirstOrDefault(d => d.DeviceKey == deviceKey);
        if (certificate is null) return;
        var signal = CallSignal.Create(CallSignalKind.Key, call, me.UserId, me.DeviceKey, user,
            DateTimeOffset.UtcNow, null, kid, key);
        await DeliverSignalAsync(user, certificate, signal);
    }

    /// <summary>
    /// Does nothing unless a call is ringing. An unknown host defers the answer until approval.
    /// </summary>
    public async Task AnswerAsync()
    {
        if (Phase != CallPhase.Ringing || _transport == null || _identity.Device is null || Peer is not { } caller || _call == null) return;

        if (!await HostAllowedAsync())
        {
            _afterApproval = AnswerCoreAsync;
            Changed?.Invoke();
            return;
        }

        await AnswerCoreAsync();
    }

    /// <summary>
    /// Re-checks the ringing state because approval can arrive long after the prompt, or after the
    /// call has ended.
    /// </summary>
    async Task AnswerCoreAsync()
    {
        if (Phase != CallPhase.Ringing || _transport == null || _identity.Device is not { } device || Peer is not { } caller || _call == null) return;

        var generation = _generation;
        StopTimer();
        await _transport.RingAsync(false);
        Phase = CallPhase.Connecting;
        Changed?.Invoke();

        // The callee needs its own ticket for the existing call id before joining the host.
        var (ticket, problem) = await _connection.GetCallTicketAsync(_call);
        if (ticket is null) { await EndAsync(problem); return; }

        var joinProblem = await JoinHostAsync(ticket, generation);
        if (joinProblem != null) { await EndAsync(joinProblem); return; }


        // The caller's key from the invite is installed so its audio can be decrypted right away.
        if (_remoteKey is { } remote)
            await _transport.AddKeyAsync(remote.KeyId, remote.Key);


        var answer = CallSignal.Create(CallSignalKind.Answer, _call!, device.UserId, device.DeviceKey, caller,
            DateTimeOffset.UtcNow, keyId: _localKid, senderKey: _localKey);
        if (await SendAsync(caller, await DevicesOfAsync(caller), answer) == 0)
        {
            await EndAsync("The caller couldn't be reached.");
            return;
        }

        // Our other devices also receive the answer, so they stop ringing with "Answered on
        // another device.".
        await SendAsync(device.UserId, await DevicesOfAsync(device.UserId),
            CallSignal.Create(CallSignalKind.Answer, _call!, device.UserId, device.DeviceKey, device.UserId,
                DateTimeOffset.UtcNow, keyId: _localKid, senderKey: _localKey));
        // A hang-up or end during the sends bumps the generation, and then the call must not be
        // marked connected.
        if (_generation != generation) return;

        Phase = CallPhase.InCall;
        ConnectedAt = DateTimeOffset.UtcNow;
        Changed?.Invoke();
    }

    /// <summary>
    /// Clears the prompt and runs the deferred step. With always set, the host id is added and
    /// persisted so it is not asked about again.
    /// </summary>
    public async Task ApproveHostAsync(bool always)
    {
        if (HostWarning is not { } prompt) return;
        HostWarning = null;

        if (always && _allowedHosts.Add(prompt.Host.ToString()))
            await SaveAllowedAsync();

        var next = _afterApproval;
        _afterApproval = null;
        Changed?.Invoke();
        if (next != null) await next();
    }

    /// <summary>
    /// A ringing call is declined, so the caller hears about it; any other phase just ends locally.
    /// </summary>
    public async Task CancelHostAsync()
    {
        HostWarning = null;
        _afterApproval = null;
        if (Phase == CallPhase.Ringing) await DeclineAsync();
        else await EndAsync();
    }

    public async Task ForgetHostAsync(string nodeId)
    {
        if (_allowedHosts.Remove(nodeId))
        {
            await SaveAllowedAsync();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Tells the caller, then our own other devices, so they stop ringing as well.
    /// </summary>
    public async Task DeclineAsync()
    {
        if (Phase != CallPhase.Ringing || _identity.Device is not { } device || Peer is not { } caller) return;
        await TellAsync(caller, CallSignalKind.Decline);
        await TellAsync(device.UserId, CallSignalKind.Decline);
        await EndAsync();
    }

    /// <summary>
    /// Channels are left without any signal; direct calls send HangUp. The "Call ended." note
    /// appears only if the call had connected, otherwise the phase goes back to None.
    /// </summary>
    public async Task HangUpAsync()
    {
        if (!Busy) return;
        if (Phase == CallPhase.Ringing) { await DeclineAsync(); return; }
        if (_channel != null) { await EndAsync(); return; }
        if (Peer is { } peer) await TellAsync(peer, CallSignalKind.HangUp);
        await EndAsync(Phase == CallPhase.InCall ? "Call ended." : null);
    }

    /// <summary>
    /// Unmuting also undeafens, because hearing nothing while speaking is not a state this service
    /// keeps.
    /// </summary>
    public async Task ToggleMuteAsync()
    {
        if (_transport is null || Phase is not (CallPhase.Calling or CallPhase.Connecting or CallPhase.InCall)) return;
        Muted = !Muted;
        await _transport.SetMutedAsync(Muted);

        if (!Muted && Deafened)
        {
            Deafened = false;
            await _transport.SetDeafenedAsync(false);
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Deafening remembers the mute state and forces mute. Example: unmuted, then deafen, gives
    /// muted and deafened; undeafen then unmutes again, but only if we may still speak.
    /// </summary>
    public async Task ToggleDeafenAsync()
    {
        if (_transport is null || Phase is not (CallPhase.Calling or CallPhase.Connecting or CallPhase.InCall)) return;
        Deafened = !Deafened;
        await _transport.SetDeafenedAsync(Deafened);

        if (Deafened)
        {
            _mutedBeforeDeafen = Muted;
            if (!Muted)
            {
                Muted = true;
                await _transport.SetMutedAsync(true);
            }
        }
        else if (!_mutedBeforeDeafen && Muted && CanSpeak)
        {
            Muted = false;
            await _transport.SetMutedAsync(false);
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Only the Ended phase is cleared; an active call is unaffected.
    /// </summary>
    public void Dismiss()
    {
        if (Phase == CallPhase.Ended)
        {
            Phase = CallPhase.None;
            Note = null;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Lets the UI fill in a display name, for example for an incoming caller that Begin stored
    /// with an empty name.
    /// </summary>
    public void Name(string peerName)
    {
        if (PeerName != peerName)
        {
            PeerName = peerName;
            Changed?.Invoke();
        }
    }

    public void Dispose()
    {
        Stop();
        _timer?.Dispose();
    }


    /// <summary>
    /// Returns false for items that are not call signals sealed to this device. When a room service
    /// exists, opened signals are reported as taken without being processed, because signals then
    /// travel as room temporary entries.
    /// </summary>
    async Task<bool> HandleItemAsync(byte[] data)
    {
        if (_identity.Device is not { } device ||
            !CallSignalEnvelope.TryOpen(device.Encryption, device.DeviceKey.PublicKey, data, out var signal))
            return false;

        return _rooms != null || await TakeSignalAsync(signal, device);
    }


    /// <summary>
    /// Signals from senders who are not members of the room are consumed and dropped. Members'
    /// signals are processed, and undecodable or badly signed content is left for other handlers.
    /// </summary>
    async Task<bool> OnTemporaryAsync(RoomEntry entry, byte[] content)
    {
        if (_identity.Device is not { } device) return false;
        CallSignal signal;
        try { signal = CallSignal.Decode(content); }
        catch (FormatException) { return false; }
        if (!signal.VerifySignature()) return false;

        var stranger = entry.State?.IsMember(signal.From) != true;
        return stranger || await TakeSignalAsync(signal, device);
    }



    /// <summary>
    /// With rooms, the signal goes as a temporary entry in the channel room or the direct room,
    /// which needs node support for "temporary-entries". Without rooms, it is sealed to the target
    /// device and delivered directly.
    /// </summary>
    async Task<bool> DeliverSignalAsync(UserId user, DeviceCertificate target, CallSignal signal)
    {
        if (_rooms != null)
        {
            var room = _channel?.Room ?? _rooms.DirectRoomWith(user)?.Id;
            var sent = room != null && _connection.Supports("temporary-entries");
            if (sent)
                sent = await _rooms.PostTemporaryAsync(room!, target, signal.Encode(), SignalEntryLife);
            return sent;
        }

        var reply = await _connection.DeliverAsync(user, target.DeviceKey, CallSignalEnvelope.Seal(signal, target));
        return reply.Ok;
    }

    /// <summary>
    /// Returning true means the signal is consumed. Setup failures from the transport or the JS
    /// interop end the call with a note instead of propagating.
    /// </summary>
    async Task<bool> TakeSignalAsync(CallSignal signal, LocalDevice device)
    {



        if (TakesOnlyItsOwnSignals && (_call is null || !signal.Call.AsSpan().SequenceEqual(_call))
            && (!AnswersRings || signal.Kind != CallSignalKind.Invite))
            return false;

        if (LosesSignal?.Invoke(signal) == true) return true;

        try { await HandleSignalAsync(signal, device); }
        catch (Exception exception) when (exception is InvalidOperationException or Microsoft.JSInterop.JSException or FormatException)
        {
            await EndAsync("The call couldn't be set up on this device.");
        }

        return true;
    }

    /// <summary>
    /// Drops signals whose send time is more than MaxAge away from now in either direction, repeats
    /// of a seen signature, and senders whose device is not among their published devices. The
    /// kind, the call id, the sender and our phase then choose what to do.
    /// </summary>
    async Task HandleSignalAsync(CallSignal signal, LocalDevice device)
    {
        var now = DateTimeOffset.UtcNow;
        var sent = DateTimeOffset.FromUnixTimeMilliseconds(signal.SentAt);
        if (Math.Abs((now - sent).TotalMilliseconds) > CallSignal.MaxAge.TotalMilliseconds) return;

        var key = Convert.ToHexString(SHA256.HashData(signal.Signature));
        if (_seen.Contains(key)) return;
        _seen.Add(key);
        // Clearing everything past 256 entries bounds the memory, after which earlier signatures
        // are no longer remembered.
        if (_seen.Count > MaxSeen) _seen.Clear();


        if ((await DevicesOfAsync(signal.From)).All(d => d.DeviceKey != signal.FromDevice)) return;

        // "mine" means the signal comes from another device of our own user.
        var mine = signal.From == device.UserId;
        var forCall = _call != null && signal.Call.AsSpan().SequenceEqual(_call);

        switch (signal.Kind)
        {
            case CallSignalKind.Invite:
                if (!mine) await OnInviteAsync(signal);
                break;

            case CallSignalKind.Answer when forCall && !mine
                && Phase == CallPhase.Calling
                && signal.From == Peer:
                StopTimer();
                _remoteKey = (signal.KeyId, signal.SenderKey);
                if (_transport != null) await _transport.AddKeyAsync(signal.KeyId, signal.SenderKey);
                Phase = CallPhase.InCall;
                ConnectedAt = now;
                Changed?.Invoke();
                break;

            case CallSignalKind.Answer when forCall && mine
                && Phase == CallPhase.Ringing
                && signal.FromDevice != device.DeviceKey.PublicKey:
                await EndAsync("Answered on another device.");
                break;

            case CallSignalKind.Decline when forCall && !mine
                && Phase == CallPhase.Calling:
                await EndAsync("Declined.");
                break;

            case CallSignalKind.Decline when forCall && mine
                && Phase == CallPhase.Ringing
                && signal.FromDevice != device.DeviceKey.PublicKey:
                await EndAsync();
                break;

            case CallSignalKind.Busy when forCall && !mine
                && Phase == CallPhase.Calling:
                await EndAsync("They're on another call.");
                break;

            case CallSignalKind.HangUp when forCall && !mine
                && signal.From == Peer && Busy:
                await EndAsync(Phase == CallPhase.Ringing ? "Missed call." : "Call ended.");
                break;

            // The channel case is tested before the direct-call Key case, so in a channel every
            // participant's keys take this path.
            case CallSignalKind.Key when forCall && _channel is { } channel && _transport != null && Busy:
                if (signal.FromDevice == device.DeviceKey.PublicKey) return;

                // A key is fresh when this device has never sent one or when its key id differs
                // from the last one.
                var fresh = !_lastKeyFrom.TryGetValue(signal.FromDevice, out var lastKid) || lastKid != signal.KeyId;
                _lastKeyFrom[signal.FromDevice] = signal.KeyId;

                var state = _rooms?.Get(channel.Room)?.State;
                // Only keys from users allowed to speak are installed, and they are recorded so
                // ReconcileAsync can revoke them later.
                if (fresh && state != null && state.MaySpeak(signal.From, channel.Id))
                {
                    await _transport.AddKeyAsync(signal.KeyId, signal.SenderKey);
                    _keysFrom[signal.KeyId] = signal.From;
                }

                // A new key from a device we had already keyed makes us send our current key to it
                // again.
                if (fresh && _keyed.ContainsKey(signal.FromDevice) && state != null &&
                    state.MayConnect(signal.From, channel.Id))
                    await ResendKeyAsync(signal.From, signal.FromDevice);
                break;

            // In a direct call, a key from the peer replaces the stored remote key once we are
            // connecting or connected.
            case CallSignalKind.Key when forCall && !mine
                && signal.From == Peer && _transport != null && Phase is CallPhase.Connecting or CallPhase.InCall:
                _remoteKey = (signal.KeyId, signal.SenderKey);
                await _transport.AddKeyAsync(signal.KeyId, signal.SenderKey);
                break;
        }
    }

    /// <summary>
    /// The session must decode, verify, be a direct call and match the invite's call id. Otherwise
    /// the invite is ignored without reply.
    /// </summary>
    async Task OnInviteAsync(CallSignal invite)
    {

        VoiceSession session;
        try { session = VoiceSession.Decode(invite.Session!); }
        catch (FormatException) { return; }

        if (!session.VerifySignature() || session.Kind != VoiceSessionKind.DirectCall ||
            !session.Id.AsSpan().SequenceEqual(invite.Call)) return;

        // A repeated invite for our own current call is ignored; any other call gets Busy.
        if (Busy)
        {

            if (_call is null || !invite.Call.AsSpan().SequenceEqual(_call))
                await TellAsync(invite.From, CallSignalKind.Busy, invite.Call);
            return;
        }

        if (!Available)
        {
            await TellAsync(invite.From, CallSignalKind.Busy, invite.Call);
            return;
        }


        // A host that is a home node of neither the caller nor us is dropped without reply.
        if (!await HostIsAHomeNodeAsync(session.Host, invite.From)) return;




        // Declines calls from bots we have never interacted with.
        if (!await MayRingUsAsync(invite.From))
        {
            await TellAsync(invite.From, CallSignalKind.Decline, invite.Call);
            return;
        }

        var generation = ++_generation;
        // Incoming calls start with an empty peer name until Name is called.
        Begin(CallPhase.Ringing, invite.From, "", outgoing: false, session);
        _remoteKey = (invite.KeyId, invite.SenderKey);
        if (_transport != null) await _transport.RingAsync(true);

        StartTimer(_ringTime ?? DefaultRingTime, async () =>
        {
            if (Phase == CallPhase.Ringing && _generation == generation)
                await EndAsync("Missed call.");
        });
    }



    /// <summary>
    /// Resets the per-call state for a new session and creates a fresh sender key with a nonzero
    /// random id. It does not touch channel or roster fields; EndAsync clears those.
    /// </summary>
    void Begin(CallPhase phase, UserId peer, string peerName, bool outgoing, VoiceSession session)
    {
        Phase = phase;
        Peer = peer;
        PeerName = peerName;
        Outgoing = outgoing;
        Muted = false;
        Deafened = false;
        ConnectedAt = null;
        Note = null;
        HostWarning = null;
        _afterApproval = null;
        _call = session.Id;
        _session = session;
        _localKey = SFrame.NewBaseKey();


        _localKid = (ulong)RandomNumberGenerator.GetInt32(1, int.MaxValue);
        _remoteKey = null;
        _joined = false;
        Changed?.Invoke();
    }





    /// <summary>
    /// Our own node, or a host on the allowed list, passes. Otherwise HostWarning is set with the
    /// host's fingerprint and the result is false.
    /// </summary>
    async Task<bool> HostAllowedAsync()
    {
        if (_session is not { } session || session.Host == _connection.Node?.Id) return true;
        await LoadAllowedAsync();
        if (_allowedHosts.Contains(session.Host.ToString())) return true;

        HostWarning = new HostPrompt(session.Host, session.Host.Key.Fingerprint(), UsesTorPath);
        return false;
    }

    /// <summary>
    /// True when the privacy settings say we are on Tor, or when every session endpoint is an onion
    /// address; an empty endpoint list does not count.
    /// </summary>
    bool UsesTorPath => _privacy?.OnTor == true || _session is { Endpoints: { Count: > 0 } endpoints } &&
        endpoints.All(OnionAddress.IsOnion);



    /// <summary>
    /// Returns null on success or a problem message. Generation checks after each await abandon the
    /// join if the call ended meanwhile. _joined is set only once the host returned an SDP answer.
    /// </summary>
    async Task<string?> JoinHostAsync(VoiceTicket ticket, int generation)
    {
        if (_transport is null || _call is null || _localKey is null || _session is null)
            return "Calls aren't available here.";

        var (host, problem) = await HostConnectionAsync();
        if (host is null || _generation != generation) return problem ?? "The call ended.";

        // On Tor, or when the host requires it, media goes over a WebSocket to the host's
        // /ws/voice endpoint with the participant in the query, instead of direct transport.
        if (_privacy?.OnTor == true || host.Supports("voice-tor-only"))
        {
            if (!_transport.SupportsMediaSocket) return "Calls through Tor need the Jaw app for Windows or Android.";
            if (_connector is null || !host.Supports("voice-tor") || host.Endpoint is not { } endpoint)
                return "This call's host can't take calls over Tor.";

            var media = new UriBuilder(endpoint) { Path = "/ws/voice", Query = null }.Uri;
            _transport.UseMediaSocket((participant, cancellationToken) => _connector.ConnectAsync(
                new UriBuilder(media) { Query = $"p={Uri.EscapeDataString(participant)}" }.Uri, cancellationToken));
        }
        else
        {
            _transport.UseMediaSocket(null);
        }

        var start = await _transport.StartAsync(_localKid, _localKey, OnTransportState);
        if (start.OfferSdp is null || _generation != generation) return start.Problem ?? "The call ended.";




        // Tickets from our own node are used as given; for another host, a ticket near expiry is
        // refreshed first.
        if (!ReferenceEquals(host, _connection) && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() > ticket.ExpiresAt - TicketMargin)
        {
            var (fresh, refreshProblem) = await _connection.GetCallTicketAsync(_call);
            if (fresh is null || _generation != generation) return fresh is null ? refreshProblem : "The call ended.";
            ticket = fresh;
        }

        var (answer, joinProblem) = await host.JoinCallAsync(_call, ticket, start.OfferSdp);
        if (answer is null || _generation != generation) return answer is null ? joinProblem : "The call ended.";

        _joined = true;
        await _transport.AcceptAsync(answer);
        return null;
    }



    /// <summary>
    /// Reuses our node or a live host connection. Otherwise it connects to the first ws/wss
    /// endpoint, with onion endpoints first on the Tor path, rewritten to /ws/client.
    /// </summary>
    async Task<(NodeConnection? Connection, string? Problem)> HostConnectionAsync()
    {
        if (_session!.Host == _connection.Node?.Id) return (_connection, null);
        if (_hostConnection is { State: ConnectionState.Connected or ConnectionState.Connecting } existing)
            return (_hostConnection, null);
        if (_connector is null || _identity.Device is not { } device)
            return (null, "This app can't connect to other nodes for calls.");

        var addresses = _session.Endpoints
            .Select(address => Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
                uri.Scheme is "ws" or "wss" ? uri : null)
            .OfType<Uri>()

            .OrderBy(uri => UsesTorPath && OnionAddress.IsOnion(uri) ? 0 : 1)
            .Select(uri => new UriBuilder(uri) { Path = "/ws/client", Query = null }.Uri);
        var address = addresses.FirstOrDefault();
        if (address is null) return (null, "The node hosting this call has no address.");

        var connection = new NodeConnection(_connector);
        if (!await connection.ConnectAsync(address, device, _session.Host))
        {
            await connection.DisposeAsync();
            return (null, "Couldn't reach the node hosting this call.");
        }

        connection.RosterPushed += OnRoster;
        connection.CallMoved += OnMoved;
        var generation = _generation;
        // Only the current host connection reconnects when it drops; a replaced or disposed
        // connection is ignored.
        connection.Changed += () =>
        {




            if (connection.State == ConnectionState.Disconnected && ReferenceEquals(_hostConnection, connection))
                _ = ReconnectHostAsync(connection, generation);
        };
        _hostConnection = connection;
        return (connection, null);
    }


    /// <summary>
    /// Tries up to five times after delays of 1, 2, 4, 8 and 16 s. Clearing _hostConnection makes
    /// HostConnectionAsync open a new connection. Restoring the dropped one after a failure keeps
    /// the ReferenceEquals check valid for the next attempt.
    /// </summary>
    async Task ReconnectHostAsync(NodeConnection dropped, int generation)
    {
        dropped.RosterPushed -= OnRoster;
        dropped.CallMoved -= OnMoved;
        for (var attempt = 0; attempt < 5; attempt++)
        {
            await Task.Delay(TimeSpan.FromSeconds(1 << attempt));
            if (_generation != generation || !ReferenceEquals(_hostConnection, dropped) || _session is null) return;
            _hostConnection = null;
            if ((await HostConnectionAsync()).Connection is not null)
            {
                await dropped.DisposeAsync();
                return;
            }
            _hostConnection = dropped;
        }
    }

    /// <summary>
    /// A failed or closed transport ends the call only while we are connecting or connected.
    /// </summary>
    void OnTransportState(string state)
    {
        if ((state == "failed" || state == "closed") && Phase is CallPhase.Connecting or CallPhase.InCall)
            _ = EndAsync("The connection was lost.");
    }



    /// <summary>
    /// Bumps the generation first so pending continuations stop, then snapshots what it needs and
    /// clears all call state before any await. Transport stop, leaving the host and disposal
    /// follow. A note sets Ended and, if a call was active, schedules an auto-dismiss; no note
    /// means None.
    /// </summary>
    async Task EndAsync(string? note = null)
    {
        _generation++;
        StopTimer();
        var wasActive = Phase != CallPhase.None;
        var call = _call;
        var joined = _joined;
        var hostConnection = _hostConnection;
        _call = null;
        _session = null;
        _joined = false;
        _remoteKey = null;
        _hostConnection = null;
        HostWarning = null;
        _afterApproval = null;
        _channel = null;
        _roster = [];
        _keyed.Clear();
        _keyFor = new HashSet<PublicKey>();
        _rosterSince.Clear();
        _keysFrom.Clear();
        _lastKeyFrom.Clear();
        CanSpeak = true;
        if (_localKey != null)
        {
            CryptographicOperations.ZeroMemory(_localKey);
            _localKey = null;
        }
        Phase = note is null ? CallPhase.None : CallPhase.Ended;
        Note = note;
        Muted = false;
        Deafened = false;
        ConnectedAt = null;
        Changed?.Invoke();

        if (_transport != null)
        {
            try
            {
                await _transport.RingAsync(false);
                await _transport.StopAsync();
            }
            catch (Exception exception) when (exception is InvalidOperationException or Microsoft.JSInterop.JSException) { }
        }

        if (joined && call != null) await (hostConnection ?? _connection).LeaveCallAsync(call);
        if (hostConnection != null) await hostConnection.DisposeAsync();

        if (note != null && wasActive)
        {
            var ended = _generation;
            StartTimer(EndedShownFor, () =>
            {
                if (Phase == CallPhase.Ended && _generation == ended) Dismiss();
                return Task.CompletedTask;
            });
        }
    }

    /// <summary>
    /// Sends a bare signal for the given call id, or for the current call, to every device of the
    /// user except ours.
    /// </summary>
    async Task TellAsync(UserId user, CallSignalKind kind, byte[]? call = null)
    {
        if (_identity.Device is not { } device || (call ?? _call) is not { } session) return;
        var signal = CallSignal.Create(kind, session, device.UserId, device.DeviceKey, user,
            DateTimeOffset.UtcNow);
        await SendAsync(user, await DevicesOfAsync(user), signal);
    }

    /// <summary>
    /// Skips our own device and returns how many deliveries succeeded.
    /// </summary>
    async Task<int> SendAsync(UserId user, IReadOnlyList<DeviceCertificate> targets, CallSignal signal)
    {
        var own = _identity.Device?.DeviceKey.PublicKey;
        var sent = 0;
        foreach (var target in targets.Where(t => t.DeviceKey != own))
            if (await DeliverSignalAsync(user, target, signal)) sent++;
        return sent;
    }

    /// <summary>
    /// The host passes if it is our node, or if the verified user record of the caller or of
    /// ourselves lists it as a home node.
    /// </summary>
    async Task<bool> HostIsAHomeNodeAsync(NodeId host, UserId caller)
    {
        if (host == _connection.Node?.Id) return true;



        foreach (var user in new[] { caller, _identity.UserId })
        {
            var record = (await _connection.LookupAsync(user)).Lookup?.User;
            if (record?.Id == user && record.VerifySignature() && record.HomeNodes.Contains(host)) return true;
        }

        return false;
    }



    /// <summary>
    /// Non-bots may always ring. A bot may ring only if we have sent it a direct message, approved
    /// it in a room, or interacted with one of its messages.
    /// </summary>
    async Task<bool> MayRingUsAsync(UserId caller)
    {


        if ((await _connection.GetBotProfileAsync(caller)) == null) return true;

        var me = _identity.UserId;
        var direct = _messenger.Get(caller);
        if (direct != null && direct.Messages.ToArray().Any(m => m.Outgoing)) return true;

        return _rooms is { } rooms && rooms.Rooms.ToArray().Any(r =>
        {
            var state = r.State;
            return state != null && (state.Messages.Any(m => m.Event.Kind == RoomEventKind.BotApproved &&
                m.Event.Author == me && m.Event.Target == caller) ||
                state.Interactions.Any(i => i.Event.Author == me && i.Message.Author == caller));
        });
    }


    /// <summary>
    /// Resolves a key id to its speaker: channel keys first, then the direct call's remote key. It
    /// returns null when the id is unknown.
    /// </summary>
    public UserId SpeakerOf(ulong keyId)
    {
        if (!_keysFrom.TryGetValue(keyId, out var user))
            return _remoteKey is { } remote && remote.KeyId == keyId ? Peer! : null!;

        return user;
    }

    /// <summary>
    /// Looks up the user and filters their published devices into encryption targets.
    /// </summary>
    async Task<IReadOnlyList<DeviceCertificate>> DevicesOfAsync(UserId user)
    {
        var reply = await _connection.LookupAsync(user);
        return EncryptionTargets.For(user, reply.Lookup?.Devices);
    }



    /// <summary>
    /// The allowed-host list is stored per user identity.
    /// </summary>
    string AllowedKey => $"voice-hosts:{_identity.UserId}";

    /// <summary>
    /// Hosts are stored as newline-separated UTF-8 text, protected with a key derived from this
    /// device. A blob that fails to unprotect is skipped and leaves the list empty.
    /// </summary>
    async Task LoadAllowedAsync()
    {
        if (_allowedLoaded) return;
        _allowedLoaded = true;
        if (_store is null || _identity.Device is null) return;

        var stored = await _store.LoadAsync(AllowedKey);
        if (stored is null) return;

        using var protector = Protector();
        if (protector.TryUnprotect(stored, out var plain))
            foreach (var host in Encoding.UTF8.GetString(plain).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                _allowedHosts.Add(host);
    }

    async Task SaveAllowedAsync()
    {
        if (_store is null || _identity.Device is null) return;
        using var protector = Protector();
        await _store.SaveAsync(AllowedKey, protector.Protect(Encoding.UTF8.GetBytes(string.Join('\n', _allowedHosts))));
    }

    /// <summary>
    /// The exported private key is zeroed once the protector is built, even if the constructor
    /// throws.
    /// </summary>
    LocalDataProtector Protector()
    {
        var key = _identity.Device!.DeviceKey.ExportPrivateKey();
        try { return new LocalDataProtector(key, AllowedHostsPurpose); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }



    /// <summary>
    /// Only one timer exists at a time; starting a new one cancels the previous one. The action
    /// runs on the thread pool after the delay unless it is cancelled.
    /// </summary>
    void StartTimer(TimeSpan after, Func<Task> action)
    {
        StopTimer();
        var cts = new CancellationTokenSource();
        _timer = cts;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(after, cts.Token); await action(); }
            catch (OperationCanceledException) { }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Cancels and disposes the current timer, so its pending action never runs.
    /// </summary>
    void StopTimer()
    {
        var previous = _timer;
        if (previous is null) return;

        _timer = null;
        previous.Cancel();
        previous.Dispose();
    }
}
