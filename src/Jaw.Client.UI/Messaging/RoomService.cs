/*
 * Keeps this device's rooms in memory, keyed by room id, and in the local store. It reacts to what
 * the node pushes and to grants handed over by the messenger. StartAsync wires up the connection
 * and messenger handlers, restores the saved rooms and follows each one. Stop undoes that wiring
 * and clears the in-memory caches, but leaves stored data alone. Joining, leaving and deleting
 * change the room table under _gate and save it in the same step. Sending, commands and
 * interactions all look the room up and hand a shaped event to PostEventAsync, whose null result
 * the callers here treat as success.
 */
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using static Jaw.Core.Protocol.RoomMessages;
using Jaw.Core.Records;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Messaging;

/// <summary>All of this device's rooms.</summary>
/// <remarks>
/// A room's keys reach a new member through a <see cref="RoomKeyRequest"/>,
/// which a current member answers.
/// </remarks>
public sealed partial class RoomService : IDisposable
{
    private readonly NodeConnection _connection;
    private readonly IdentityService _identity;
    private readonly ILocalStore _store;
    /// <summary>
    /// While the service is started, the messenger's OtherItemHandler points at HandleGrantAsync;
    /// Stop sets it back to null.
    /// </summary>
    private readonly Messenger _messenger;

    public const int Responders = 3;

    /// <summary>
    /// Plain dictionary: joining, leaving and forgetting a deleted room change it under _gate and
    /// save right after, while lookups such as Get read it without the gate.
    /// </summary>
    private readonly Dictionary<SealedObjectId, RoomEntry> _rooms = [];
    /// <summary>
    /// Per-user cache of record, device list and fetch time; NameOf reads display names from it,
    /// and Stop clears it.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<UserId, (UserRecord Record, DeviceList Devices, DateTime Fetched)> _directory = [];
    /// <summary>
    /// Single-slot gate that pairs each change to _rooms with its SaveAsync, so two changes can't
    /// save interleaved lists.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _processing = new(1, 1);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<SealedObjectId, bool> _restoreAsked = [];
    private const int RestoreOnMissingStart = 1024;
    /// <summary>
    /// StartAsync returns early while this is set, so a second call doesn't subscribe the push
    /// handlers twice; Stop clears it.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Volatile, so the write in Stop is seen across threads without taking a lock.
    /// </summary>
    private volatile bool _stopped;
    /// <summary>
    /// Holds MaxValue until StartAsync stamps the current UTC time.
    /// </summary>
    private DateTimeOffset _startedAt = DateTimeOffset.MaxValue;

    const string KeyGiversPurpose = "room-key-givers";
    const string KeyGiversDomain = "jaw/room-key-givers/v1";

    /// <summary>
    /// Used in RequestKeysAsync: with no header to repost, the waits are 250, 500, 1000, 2000, 4000
    /// and 8000 ms, about 15.75 s in all before the last reply is returned.
    /// </summary>
    private const int KeyRequestRetries = 6;

    public const int SnapshotAfterChanges = 50;

    public RoomService(NodeConnection connection, IdentityService identity, ILocalStore store, Messenger messenger)
    {
        _connection = connection;
        _identity = identity;
        _store = store;
        _messenger = messenger;
    }

    public event Action? Changed;

    /// <summary>A message has arrived in a room.</summary>
    public event Action<RoomEntry, RoomMessage>? MessageReceived;

    /// <summary>Someone in a shared room named this device.</summary>
    public event Action<RoomEntry, RoomMessage>? Mentioned;

    /// <summary>A room has invited this device.</summary>
    public event Action<RoomEntry>? Invited;

    /// <summary>Rooms other than direct and personal ones.</summary>
    public IReadOnlyCollection<RoomEntry> Rooms => [.. _rooms.Values.Where(e => !IsDirect(e) && !IsPersonal(e))];

    /// <summary>
    /// Unlike Rooms, this also finds direct and personal rooms; it returns null for an unknown id.
    /// </summary>
    public RoomEntry? Get(SealedObjectId room) => _rooms.GetValueOrDefault(room);

    // --- Names of people ---

    private readonly HashSet<UserId> _lookingUp = [];

    /// <summary>
    /// Throws while the identity is locked, so every method that reads Me fails with
    /// InvalidOperationException until unlock.
    /// </summary>
    public UserId Me => _identity.UserId ?? throw new InvalidOperationException("Locked.");
    private LocalDevice Device => _identity.Device ?? throw new InvalidOperationException("Locked.");

    /// <summary>
    /// The user id is part of the key, so each user on the device keeps a separate room list.
    /// </summary>
    string StoreKey => "rooms2:" + _identity.UserId;

    /// <summary>An older key for the same data.</summary>
    string OldStoreKey => "rooms:" + _identity.UserId;

    /// <summary>Where this device keeps its record of key givers.</summary>
    string KeyGiversKey => "room-key-givers:" + _identity.UserId;

    public async Task StartAsync()
    {
        // Does nothing while already started or while no device is loaded.
        if (_started || _identity.Device == null) return;
        _started = true;
        _stopped = false;
        _startedAt = DateTimeOffset.UtcNow;
        // The handlers are attached before RestoreAsync, so pushes that arrive while saved rooms
        // load are already routed here.
        _messenger.OtherItemHandler = HandleGrantAsync;
        _messenger.Attach(this);
        _connection.RoomItemsPushed += OnPushed;
        _connection.LivePushed += OnLivePushed;
        _connection.TemporaryPushed += OnTemporaryPushed;
        _connection.RoomDeletedPushed += OnRoomDeletedPushed;
        _connection.Changed += OnConnectionChanged;
        await RestoreAsync();
        // Copies the values first because FollowAsync awaits, and a change to _rooms during the
        // loop would break a live enumeration.
        foreach (var entry in _rooms.Values.ToList()) await FollowAsync(entry);
        Changed?.Invoke();
    }

    /// <summary>Deletes everything this device keeps about its rooms.</summary>
    public async Task DeleteLocalAsync()
    {
        // The store keys embed the user id, so they're only deleted when one is known; Stop runs
        // either way.
        if (_identity.UserId != null)
        {
            await _store.DeleteAsync(StoreKey);
            await _store.DeleteAsync(OldStoreKey);
            await _store.DeleteAsync(KeyGiversKey);
        }
        Stop();
    }

    public void Stop()
    {
        // Detaches exactly the handlers StartAsync attached and clears the memory caches; stored
        // rooms stay, so a later StartAsync can restore them.
        _stopped = true;
        _connection.RoomItemsPushed -= OnPushed;
        _connection.LivePushed -= OnLivePushed;
        _connection.TemporaryPushed -= OnTemporaryPushed;
        _connection.RoomDeletedPushed -= OnRoomDeletedPushed;
        _connection.Changed -= OnConnectionChanged;
        _messenger.OtherItemHandler = null;
        _rooms.Clear();
        _directory.Clear();
        ForgetTemporary();
        _started = false;
        Changed?.Invoke();
    }

    /// <summary>What to call somebody, from their current record.</summary>
    /// <remarks>
    /// This is display only, and it's never what anything is matched on. A
    /// person's key is.
    /// </remarks>
    public string NameOf(UserId user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // This device's own display name comes first when it's set; otherwise naming falls through
        // to the directory like anyone else.
        if (user == _identity.UserId)
        {
            var own = _identity.Device?.DisplayName;
            if (!string.IsNullOrEmpty(own)) return own;
        }
        if (_directory.TryGetValue(user, out var entry))
        {
            var name = entry.Record?.DisplayName;
            // Once a directory entry exists, an empty record name yields the fingerprint, and room
            // labels are not consulted.
            return string.IsNullOrEmpty(name) ? user.Key.Fingerprint() : name;
        }
        // Failing that, the label a key member gave in one of the rooms.
        var fromRoom = _rooms.Values.Select(e => e.State?.KeyMembers.GetValueOrDefault(user))
            .FirstOrDefault(k => k != null);
        // A label "Desk" gives "Desk · key member"; an empty label gives "key member · " followed
        // by the fingerprint.
        if (fromRoom != null) return fromRoom.Label.Length > 0 ? fromRoom.Label + " · key member" : "key member · " + user.Key.Fingerprint();
        // Not awaited: the caller gets the fingerprint now, and Changed fires once the lookup
        // finishes so the name can be asked for again.
        LookUpNameAsync(user);
        return user.Key.Fingerprint();
    }

    /// <summary>Looks a user up once, to name them.</summary>
    private async Task LookUpNameAsync(UserId user)
    {
        // Skipped when not registered, or when a lookup for this user is already running; the
        // finally below lets a later call try again.
        if (_connection.State != ConnectionState.Registered || !_lookingUp.Add(user)) return;
        try
        {
            await LookupAsync(user, refresh: true);
            Changed?.Invoke();
        }
        finally { _lookingUp.Remove(user); }
    }

    /// <summary>Why this device can't make rooms right now, if it can't.</summary>
    public string? CannotCreateRooms
    {
        get
        {
            if (_connection.State != ConnectionState.Registered) return "You're not connected to your node.";
            // Any one of these three node features missing blocks room creation with the update
            // message.
            if (!_connection.Supports("room-ids-v2") || !_connection.Supports("object-headers") || !_connection.Supports("timed-items"))
                return "Your node needs updating before it can host new rooms.";
            return null;
        }
    }

    /// <summary>A room's listing, for someone who hasn't joined it yet.</summary>
    public async Task<RoomListing?> ListingAsync(SealedObjectId room)
        => (await SearchAsync(room.ToString())).FirstOrDefault(l => l.Id == room);

    /// <summary>Joins a public room, and asks for its keys and history.</summary>
    /// <remarks>
    /// A member has to answer the key request, and history only comes from someone
    /// who's there when it's asked for.
    /// </remarks>
    public async Task<string?> JoinPublicAsync(RoomListing listing)
    {
        ArgumentNullException.ThrowIfNull(listing);
        // The listing's signature is checked before anything is stored.
        if (!listing.VerifySignature()) return "That room listing isn't valid.";
        // An existing entry is reused, so rejoining keeps its state; it only waits for keys if Me
        // isn't already a member.
        var entry = _rooms.GetValueOrDefault(listing.Id) ?? new RoomEntry(listing.Id);
        entry.WaitingForKeys = !entry.IsMember(Me);
        entry.AddHosts(listing.Hosts);
        await _gate.WaitAsync();
        try
        {
            // The room is saved before hosting, so it stays in the list even when HostRoomAsync
            // fails and its message is returned.
            _rooms[listing.Id] = entry;
            await SaveAsync();
        }
        finally { _gate.Release(); }
        var host = await _connection.HostRoomAsync(listing.Id, entry.Hosts);
        if (!host.Ok) return host.Message;
        // Sync runs whatever the key request returned; a failed request is reported only after
        // that.
        var asked = await RequestKeysAsync(entry);
        await SyncAsync(entry);
        Changed?.Invoke();
        return asked.Ok ? null : asked.Message;
    }

    /// <summary>Asks members to grant you this room's keys.</summary>
    public async Task<NodeReply> RequestKeysAsync(RoomEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var item = RoomKeyRequest.Create(entry.Id, Me, Device.DeviceKey, DateTimeOffset.UtcNow).ToItem();
        var reply = await _connection.PostRoomItemAsync(item);
        // Only this one "no header yet" reply is retried; any other failure or success is returned
        // at once.
        for (int attempt = 0; !reply.Ok && reply.Message == "This node doesn't have this object's header yet." && attempt < KeyRequestRetries; attempt++)
        {
            // With a known header the chain is posted again before each retry; without one the
            // wait doubles instead.
            if (entry.Header != null) await PostHeaderChainAsync(entry);
            else await Task.Delay(250 << attempt);
            reply = await _connection.PostRoomItemAsync(item);
        }
        return reply;
    }

    /// <summary>Accepts an invitation, by joining the room for real.</summary>
    public async Task<string?> AcceptInviteAsync(SealedObjectId room)
    {
        var entry = _rooms.GetValueOrDefault(room);
        if (entry == null) return "There's no open invitation to that room.";
        var direct = IsDirect(entry);
        var host = await _connection.HostRoomAsync(entry.Id, entry.Hosts);
        if (!host.Ok) return host.Message;
        // Syncs only when the invitation isn't in the state yet, then polls up to 20 times at 250
        // ms, about 5 s.
        if (entry.State?.Invited.Contains(Me) != true) await SyncAsync(entry);
        // Give the invitation a moment to arrive.
        for (int wait = 0; wait < 20 && entry.State?.Invited.Contains(Me) != true; wait++)
            await Task.Delay(250);
        if (entry.State?.Invited.Contains(Me) != true) return "There's no open invitation to that room.";
        // The pending invitation mark is cleared before the join is posted, whatever the join
        // returns.
        entry.InvitedBy = null;
        var joined = await PostEventAsync(entry, RoomEventKind.Join);
        // A direct room grants this user every epoch's keys itself, then re-raises the stored
        // sealed copies other devices wrote so they get processed.
        if (joined == null && direct)
        {
            await GrantAsync(entry, Me, entry.Epochs.ToList(), null, asInviteGrant: true);
            // Matches the entry by reference, so only copies tied to this very RoomEntry instance
            // are replayed.
            foreach (var (_, e) in StoredSealedCopies().Where(p => ReferenceEquals(p.Item1, entry)))
                if (e.AuthorDevice != Device.DeviceKey.PublicKey) SealedCopiesReceived?.Invoke(entry, e, false);
        }
        else if (joined == null) await RequestKeysAsync(entry);
        return joined;
    }

    /// <summary>Stops following a room on this device.</summary>
    /// <remarks>The room keeps existing for everyone who's in it; this is only about this device.</remarks>
    public async Task LeaveAsync(SealedObjectId room)
    {
        var entry = _rooms.GetValueOrDefault(room);
        if (entry == null) return;
        // Only a member posts events before going; a room this device merely knew about is just
        // dropped.
        if (entry.IsMember(Me))
        {
            await ReheadAsync(entry, true);
            await PostEventAsync(entry, RoomEventKind.Leave);
        }
        await _gate.WaitAsync();
        try
        {
            // Removal doesn't depend on the Leave event succeeding, since its result is ignored.
            _rooms.Remove(room);
            await SaveAsync();
        }
        finally { _gate.Release(); }
        Changed?.Invoke();
        // Left is raised after Changed, once the saved list no longer has the room.
        Left?.Invoke(room);
    }

    public event Action<SealedObjectId>? Left;

    /// <summary>Gone from this device's rooms because someone deleted it.</summary>
    public event Action<SealedObjectId>? Deleted;

    /// <summary>Whether this device holds the room's most senior control seed, and so can delete it.</summary>
    public bool CanDelete(SealedObjectId room)
    {
        var entry = _rooms.GetValueOrDefault(room);
        var header = entry?.Header;
        // True only when the header is known and the entry holds that header's senior control
        // seed.
        return header != null && entry!.SeniorControlSeed(header) != null;
    }

    /// <summary>Deletes a room this device is the senior owner of. Everyone else's copies go with it.</summary>
    /// <remarks>The record is signed with the room's most senior control seed.</remarks>
    public async Task<string?> DeleteAsync(SealedObjectId room)
    {
        var entry = _rooms.GetValueOrDefault(room);
        if (entry == null) return "This device doesn't hold that room.";
        var seed = entry.Header is { } header ? entry.SeniorControlSeed(header) : null;
        if (seed == null) return "Only the room's most senior owner can delete it.";
        RoomDelete record;
        // The imported key sits in a using block, so it's disposed right after signing.
        using (var key = SigningKeyPair.Import(seed))
        {
            // Origin comes from the sequence-0 header and is null when the chain has none.
            var origin = entry.HeaderChain().FirstOrDefault(h => h.Sequence == 0)?.Origin;
            record = RoomDelete.Sign(room, key, origin, DateTimeOffset.UtcNow);
        }
        var reply = await _connection.DeleteRoomAsync(record);
        // Local copies are forgotten only after the node accepts the delete.
        if (reply.Status != ClientStatus.Ok) return reply.Message;
        await ForgetDeletedAsync(room);
        return null;
    }

    private void OnRoomDeletedPushed(RoomDelete delete)
    {
        var entry = _rooms.GetValueOrDefault(delete.Room);
        // A pushed delete is acted on only for a held room, and only when it checks out against
        // that room's header.
        if (entry != null && delete.IsFrom(entry.Header)) _ = ForgetDeletedAsync(delete.Room);
    }

    private async Task ForgetDeletedAsync(SealedObjectId room)
    {
        await _gate.WaitAsync();
        try
        {
            // Returns before any event when the room is already gone, so a local delete and its
            // push raise Left and Deleted once.
            if (!_rooms.Remove(room)) return;
            await SaveAsync();
        }
        finally { _gate.Release(); }
        Changed?.Invoke();
        Left?.Invoke(room);
        Deleted?.Invoke(room);
    }

    /// <summary>A bot command addressed to this device.</summary>
    public event Action<RoomEntry, RoomMessage>? CommandReceived;

    /// <summary>Someone answered a component of one of this device's messages.</summary>
    public event Action<RoomEntry, RoomInteraction>? InteractionReceived;

    /// <summary>Other people's accepted events, for bots.</summary>
    public event Action<RoomEntry, RoomEvent>? EventReceived;

    private void RaiseBotEvents(RoomEntry entry, RoomEvent e)
    {
        // Ignores this user's own events, rooms without state, and bot-test or bot-message rooms.
        if (e.Author == Me || entry.State is not { } state || state.Kind is RoomKind.BotTest or RoomKind.BotMessage) return;
        // Accepted events go to bots, except role changes.
        if (state.IsAccepted(e.Id) && e.Kind is not (RoomEventKind.SetRole or RoomEventKind.AssignRoles))
            EventReceived?.Invoke(entry, e);
        // A command aimed at Me returns early, so it's never also checked as an interaction.
        if (e.Kind == RoomEventKind.Command && e.Target == Me && state.Message(e.Id) is { } command)
        {
            CommandReceived?.Invoke(entry, command);
            return;
        }
        // Matches the interaction by event id bytes, and raises it only when the answered message
        // was written by Me.
        if (e.Kind == RoomEventKind.Interaction
            && state.Interactions.FirstOrDefault(i => i.Event.Id.AsSpan().SequenceEqual(e.Id)) is { } interaction
            && interaction.Message.Author == Me)
            InteractionReceived?.Invoke(entry, interaction);
    }

    // --- Rooms' commands to their bots ---

    public Task<string?> SendCommandAsync(SealedObjectId room, string channel, UserId bot, string name, string arguments)
    {
        ArgumentNullException.ThrowIfNull(bot);
        var entry = _rooms.GetValueOrDefault(room);
        if (entry == null) return Task.FromResult<string?>("Unknown room.");
        // Null arguments become an empty string; the text is trimmed.
        return PostEventAsync(entry, RoomEventKind.Command, e => e with { Channel = channel, Target = bot, Name = name, Text = (arguments ?? "").Trim() });
    }

    /// <summary>
    /// A bot's own message with components, optionally in reply to a specific
    /// earlier message.
    /// </summary>
    public Task<string?> SendComponentsAsync(SealedObjectId room, string channel, string text, IReadOnlyList<MessageComponent> components, byte[]? replyTo = null)
    {
        ArgumentNullException.ThrowIfNull(components);
        var entry = _rooms.GetValueOrDefault(room);
        if (entry == null) return Task.FromResult<string?>("Unknown room.");
        // With no replyTo, TargetEvent is an empty array, not null.
        return PostEventAsync(entry, RoomEventKind.ComponentMessage, e => e with { Channel = channel, Text = (text ?? "").Trim(), Components = components, TargetEvent = replyTo ?? [] });
    }

    /// <summary>Answers one of a message's components.</summary>
    public Task<string?> InteractAsync(SealedObjectId room, byte[] message, string component, string value = "")
    {
        ArgumentNullException.ThrowIfNull(message);
        var entry = _rooms.GetValueOrDefault(room);
        if (entry == null) return Task.FromResult<string?>("Unknown room.");
        // A null value is sent as an empty string.
        return PostEventAsync(entry, RoomEventKind.Interaction, e => e with { TargetEvent = message, Name = component, Text = value ?? "" });
    }

    public Task<string?> SendAsync(SealedObjectId room, string channel, string text)
    {
        var entry = _rooms.GetValueOrDefault(room);
        if (entry == null) return Task.FromResult<string?>("Unknown room.");
        // The text is trimmed before posting.
        return PostEventAsync(entry, RoomEventKind.Message, e => e with { Channel = channel, Text = text.Trim() });
    }

    // --- Pictures ---

    const long MaxCachedFileBytes = 64L << 20;
    /// <summary>
    /// Keyed by string and safe for concurrent access; 64L &lt;&lt; 20 above is 67,108,864 bytes.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte[]> _files = [];
    readonly Dictionary<string, (byte[] Bytes, string Url)> _pictureUrls = new(StringComparer.Ordinal);
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _uploadedPictures = new(StringComparer.Ordinal);

    const int WaitForRotatedKeys = 10000;
    const int MaxHeaderRetries = 3;
    const int DeliveryEpochs = 128;
    const int DeliveryStateBytes = 32768;

    /// <summary>
    /// AsyncLocal gives each async flow its own batch, so concurrent deliveries don't see each
    /// other's.
    /// </summary>
    private readonly System.Threading.AsyncLocal<DeliveryBatch?> _deliveries = new();
    readonly System.Collections.Concurrent.ConcurrentDictionary<UserId, NodeId> _forwarderLinks = [];
    const int MaxForwarderLinks = 1024;

    public const int OlderHistoryResponders = 3;
    const int AnswersPerAskerPerMinute = 6;
    const int AnswersPerHour = 60;
    /// <summary>
    /// Keyed by room and a string, one status per pair.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<(SealedObjectId, string), OlderHistoryStatus> _older = [];
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, PendingHistory> _historyRequests = [];
    /// <summary>
    /// Holds user-and-time pairs; the caps above are 6 answers per asker per minute and 60 per
    /// hour.
    /// </summary>
    readonly Queue<(UserId, DateTimeOffset)> _answered = new();
    const int HistoryEntryBytes = 40960;

    readonly Dictionary<(SealedObjectId Room, UserId Bot), string> _pendingBotRoles = [];
    readonly HashSet<(SealedObjectId, UserId)> _dismissedBots = [];

    /// <summary>
    /// Concurrent queue of room and event pairs, so producers on other threads can enqueue without
    /// _gate.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentQueue<(RoomEntry, RoomEvent)> _arrived = new();
    const int MaxDeliveryRounds = 4;
    public const int MaxDirectRequests = 100;

    const int MaxTriedEntries = 100000;
    const int MaxTemporaryPages = 20;
    readonly Dictionary<SealedObjectId, ulong> _temporaryAfter = [];
    /// <summary>
    /// Ordinal comparison, so entries match by exact characters.
    /// </summary>
    readonly HashSet<string> _triedEntries = new(StringComparer.Ordinal);
    /// <summary>
    /// Single-slot gate, one taker at a time.
    /// </summary>
    readonly SemaphoreSlim _takingEntries = new(1, 1);
    const int MaxUnclaimed = 500;
    /// <summary>
    /// Room entries paired with byte payloads; MaxUnclaimed above is 500.
    /// </summary>
    readonly Queue<(RoomEntry, byte[])> _unclaimed = new();
    const int SnapshotsLoaded = 3;
}
