using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Messaging;

/// <summary>
/// Disappearing messages: sending them to each member's devices, taking in the ones addressed to this account,
/// holding them in an encrypted local store, and dropping them once their time on screen has run out.
/// </summary>
public sealed class DisappearingMessages : IDisposable
{
    /// <summary>How long a host keeps a posted entry before dropping it.</summary>
    public static readonly TimeSpan HostExpiry = TemporaryEntry.MaxLifetime;

    /// <summary>How often to look for anything new.</summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(2);

    /// <summary>Most held at once; a backstop against unbounded growth, not something anyone should reach.</summary>
    public const int MaxHeld = 2_000;

    private const string Purpose = "disappearing";
    private readonly NodeConnection _connection;
    private readonly IdentityService _identity;
    private readonly ILocalStore _store;
    private readonly RoomService _rooms;
    private readonly TimeProvider _time;
    private long _lastSlowTick;
    private CancellationTokenSource? _loop;
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Ordered; manipulate under the gate. _view is a copy of the same list, so readers outside the gate never
    // see it change part-way through.
    private readonly List<Held> _held = [];
    private Held[] _view = [];

    private readonly Dictionary<SealedObjectId, (string BriefState, bool Possible)> _available = [];
    public DisappearingMessages(NodeConnection connection, IdentityService identity, ILocalStore store, RoomService rooms,
        TimeProvider? time = null)
    {
        _connection = connection;
        _identity = identity;
        _store = store;
        _rooms = rooms;
        _time = time ?? TimeProvider.System;
        rooms.TemporaryReceived += OnTemporaryAsync;
    }

    /// <summary>The first call may come from <see cref="StartAsync"/> or from an arriving entry; the gate keeps it to one load.</summary>
    private async Task EnsureLoadedAsync()
    {
        // Checked outside the gate first so repeated calls after loading don't wait on it; checked
        // again inside because another caller may have loaded meanwhile.
        if (_loaded || _identity.Device is null)
        {
            return;
        }
        // The gate is not reentrant; callers must not hold it when calling this.
        await _gate.WaitAsync();
        try
        {
            if (!_loaded)
            {
                await LoadAsync();
                _loaded = true;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Raised whenever what <see cref="In"/> returns changes.</summary>
    public event Action? Changed;

    /// <summary>Raised once per incoming message, after it has been held. Raised on no particular thread.</summary>
    public event Action<RoomEntry, DisappearingMessage>? Received;
    public bool NoteSeen
    {
        get;
        private set;
    }

    /// <summary>The account signed in here.</summary>
    private UserId? Me => _identity.UserId;

    /// <summary>Where this account's held messages are stored.</summary>
    private string StoreKey => "disappearing:" + _identity.UserId;

    /// <summary>Whether disappearing messages can be sent in this room: the node supports them and a write key is
    /// at hand. The answer is cached for as long as the room's header stays the same.</summary>
    public bool Available(SealedObjectId room)
    {
        if (!_connection.Supports("temporary-entries"))
        {
            return false;
        }
        // A room with no header gets an empty brief state; the cache entry is reused only while
        // the header hash is unchanged.
        var briefState = _rooms.Get(room)?.Header is { } header ? Convert.ToHexString(header.Hash) : "";
        lock (_available)
        {
            if (_available.TryGetValue(room, out var known) && known.BriefState == briefState)
            {
                return known.Possible;
            }
        }
        // The key lookup is outside the lock; two callers at once may both look it up, and the
        // last write wins.
        using var rackKey = _rooms.CurrentWriteKey(room);
        lock (_available)
        {
            _available[room] = (briefState, rackKey is not null);
        }
        return rackKey is not null;
    }

    /// <summary>Loads what's held, then keeps checking for new messages until <see cref="Stop"/>.</summary>
    public async Task StartAsync()
    {
        // A second Start while running, or a Start with no device, does nothing.
        if (_loop is not null || _identity.Device is null)
        {
            return;
        }
        // Loading happens before the loop and before the connection hook, so the first check
        // already sees what's stored.
        await EnsureLoadedAsync();
        await _rooms.OfferUnclaimedAsync();
        _connection.Changed += OnConnectionChanged;
        _loop = new();
        var token = _loop.Token;
        _ = RunAsync(token);
    }

    /// <summary>Don't keep checking, and forget what's held in memory. What's on disk stays; <see cref="DeleteLocalAsync"/> removes that too.</summary>
    public void Stop()
    {
        _connection.Changed -= OnConnectionChanged;
        _loop?.Cancel();
        _loop?.Dispose();
        _loop = null;
        // The in-memory list is cleared without the gate, so a check or sweep still running may
        // race with it.
        _held.Clear();
        _loaded = false;
        Publish();
        lock (_available)
        {
            _available.Clear();
        }
    }

    /// <summary>Stops, and deletes what's stored for this account on this device.</summary>
    public async Task DeleteLocalAsync()
    {
        // The key is taken before Stop because it depends on the signed-in user, which must still
        // be known here.
        var key = StoreKey;
        Stop();
        if (_identity.UserId is not null)
        {
            await _store.DeleteAsync(key);
        }
    }

    public void Dispose()
    {
        _rooms.TemporaryReceived -= OnTemporaryAsync;
        Stop();
        _gate.Dispose();
    }

    /// <summary>
    /// Check every room on an interval, and again as soon as the connection comes (back) up — anything posted while
    /// this device was away is on the host already. Sweeps between checks; cancellation ends it.
    /// </summary>
    private async Task RunAsync(CancellationToken token)
    {
        var lastCheck = DateTimeOffset.MinValue;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // _checkNow is set from the connection event on another thread, hence volatile;
                // the loop clears it before checking.
                try
                {
                    if (_checkNow || _time.GetUtcNow() - lastCheck >= CheckEvery)
                    {
                        _checkNow = false;
                        lastCheck = _time.GetUtcNow();
                        // Me is assumed signed in while running; only rooms this account belongs to
                        // are checked.
                        var rooms = _rooms.Rooms.Concat(_rooms.DirectRooms()).Where(r => r.IsMember(Me!))
                            .Select(r => r.Id).ToList();
                        foreach (var room in rooms)
                        {
                            await CheckAsync(room);
                        }
                    }
                    await SweepAsync();
                }
                // A check that fails, offline or on a timed-out request, is tried again next round.
                catch (Exception) when (!token.IsCancellationRequested)
                {
                }
                // Waiting through the time provider lets tests advance time; cancellation ends the
                // wait with OperationCanceledException, which ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(1), _time, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Null on success, otherwise why not. Sent separately to each other member who can view the channel,
    /// sealed to up to eight of their devices.</summary>
    public async Task<string?> SendAsync(SealedObjectId room, string? channel, string text, int viewSeconds)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (_rooms.Get(room) is not { State: { } state } || _identity.Device is not { } device)
        {
            return "Unknown room.";
        }
        if (!state.Has(Me!, RoomPermissions.SendMessages, channel))
        {
            return "You don't have permission to send messages here.";
        }
        if (!_connection.Supports("temporary-entries"))
        {
            return "Your node can't hold disappearing messages yet.";
        }
        using var write = _rooms.CurrentWriteKey(room);
        if (write is null)
        {
            return "This room can't hold disappearing messages yet.";
        }

        text = text.Trim();
        var now = _time.GetUtcNow();
        DisappearingMessage? mine = null;
        var failed = 0;
        string? problem = null;
        // The member list is copied first so that state changes during the awaits below don't
        // disturb the loop.
        foreach (var member in state.Members.Keys.Where(u => u != Me && state.CanView(u, channel)).ToList())
        {
            var lookup = (await _connection.LookupAsync(member)).Lookup;
            IReadOnlyList<DeviceCertificate> devices = lookup is null ? [] : EncryptionTargets.For(member, lookup.Devices);
            if (devices.Count == 0)
            {
                failed++;
                continue;
            }
            DisappearingMessage message;
            try
            {
                message = DisappearingMessage.Create(room, channel, Me!, device.DeviceKey, member, now, viewSeconds, text);
            }
            catch (ArgumentException e)
            {
                // A rejection from Create (for example an out-of-range viewSeconds) stops the
                // whole send, before this device keeps a copy.
                return e.Message;
            }
            // The first message built is kept as this device's copy with itself as receiver; it is
            // held only if at least one member was found.
            mine ??= message with { Receiver = Me! };  // this device's own copy
            // Sealed to at most the first eight devices returned for each member; any further
            // devices of that member get nothing.
            var (entry, entryKey) = TemporaryEntry.Create(room, write, [.. devices.Take(8).Select(d => d.EncryptionKey)],
                message.Encode(), now, now + HostExpiry);
            // The entry key isn't needed after the entry is built, so it is disposed here rather
            // than kept.
            entryKey.Dispose();
            var posted = await _connection.PostTemporaryEntryAsync(entry);
            if (!posted.Ok)
            {
                failed++;
                problem = posted.Message;
            }
        }
        if (mine is null)
        {
            // No copy made means every member either had no devices or there were no other members
            // able to view the channel.
            return failed > 0 ? problem ?? "Couldn't reach anyone in this room." : "There's nobody else here to send it to.";
        }
        // The sender's copy counts as not yet shown, so its countdown only starts once it's on
        // screen here.
        await AddAsync(new(mine, true, now.ToUnixTimeMilliseconds()));
        return failed > 0
            ? $"Sent, but not to {failed} {(failed == 1 ? "person" : "people")}: {problem ?? "their devices couldn't be found"}."
            : null;
    }

    private int _arrived;
    private volatile bool _checkNow;
    private bool _loaded;

    /// <summary>Checks the host for a room's entries; returns how many new messages arrived.</summary>
    public async Task<int> CheckAsync(SealedObjectId room)
    {
        // The count is the difference in _arrived around the call; arrivals from another
        // concurrent check of a different room can be counted in it too.
        var before = Volatile.Read(ref _arrived);
        await _rooms.CheckTemporaryAsync(room);
        return Volatile.Read(ref _arrived) - before;
    }

    /// <summary>Takes in entries already fetched for a room; returns how many new messages arrived.</summary>
    public async Task<int> TakeAsync(SealedObjectId room, IReadOnlyList<TemporaryEntry> entries)
    {
        var before = Volatile.Read(ref _arrived);
        await _rooms.TakeTemporaryAsync(room, entries);
        return Volatile.Read(ref _arrived) - before;
    }

    /// <summary>Holds an arriving message if it is addressed to this account and its author may write here;
    /// false only when the content isn't a disappearing message at all.</summary>
    private async Task<bool> OnTemporaryAsync(RoomEntry entry, byte[] content)
    {
        DisappearingMessage message;
        try
        {
            message = DisappearingMessage.Decode(content);
        }
        catch (FormatException)
        {
            return false;
        }
        await EnsureLoadedAsync();
        // Loading first means the duplicate check in AddAsync sees what was already stored, so a
        // stored message isn't re-raised as new.
        if (_identity.UserId is null || message.Room != entry.Id || message.Receiver != Me
            || !message.VerifySignature() || entry.State is not { } state
            || !state.Has(message.Author, RoomPermissions.SendMessages, message.Channel)
            || !await _rooms.DeviceBelongsAsync(message.Author, message.AuthorDevice))
        {
            // Returning true marks the content as a disappearing message even when rejected here,
            // so it isn't treated as some other entry type.
            return true;  // handled — just not one to hold
        }
        if (await AddAsync(new(message, false, 0)))
        {
            // Only counted after AddAsync accepted it, so CheckAsync and TakeAsync report new
            // messages, not repeats.
            Interlocked.Increment(ref _arrived);
            Received?.Invoke(entry, message);
        }
        return true;
    }

    /// <summary>Something may have been posted while this device was away — check now rather than at the next interval.</summary>
    private void OnConnectionChanged()
    {
        if (_connection.State == ConnectionState.Connected)
        {
            _checkNow = true;
        }
    }

    /// <summary>What's held for a channel, oldest first, with the time left once shown.</summary>
    public IReadOnlyList<ShownDisappearing> In(SealedObjectId room, string? channel)
    {
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        // Reads the published copy, so no gate is needed; a message shown at time S with V seconds
        // has S + V*1000 - now ms left, never below zero, and null before it's shown.
        return Volatile.Read(ref _view).Where(h => h.Message.Room == room && h.Message.Channel == channel)
            .OrderBy(h => h.Message.SentAt)
            .Select(h => new ShownDisappearing(h.Message, h.Message.Id, h.Mine,
                h.ShownAt == 0 ? null : TimeSpan.FromMilliseconds(
                    Math.Max(0, h.ShownAt + h.Message.ViewSeconds * 1000L - now)))).ToList();
    }

    /// <summary>Start the countdown on these now that they've been on screen — from <em>here</em>, on the
    /// machine that holds them.</summary>
    public async Task MarkShownAsync(IEnumerable<byte[]> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Ids are compared by their hex text because byte arrays compare by reference in a set.
        var wanted = ids.Select(Convert.ToHexString).ToHashSet(StringComparer.Ordinal);
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        var changed = false;
        await _gate.WaitAsync();
        try
        {
            for (var i = 0; i < _held.Count; i++)
            {
                // A message already shown keeps its first ShownAt, so marking it again never
                // restarts the countdown.
                if (_held[i].ShownAt == 0 && wanted.Contains(Convert.ToHexString(_held[i].Message.Id)))
                {
                    _held[i] = _held[i] with { ShownAt = now };
                    changed = true;
                }
            }
            Publish();
            if (changed)
            {
                await SaveAsync();
            }
        }
        finally
        {
            _gate.Release();
        }
        if (changed)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>Records that the note has been seen, and saves it.</summary>
    public async Task AcknowledgeNoteAsync()
    {
        await EnsureLoadedAsync();
        // Set before the gate, so a save already in progress may store it too.
        NoteSeen = true;
        await _gate.WaitAsync();
        try
        {
            await SaveAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Drop anything whose time on screen has run out, and raise <see cref="Changed"/> while countdowns are
    /// running — every pass when one is under an hour, otherwise once a minute. This is what <see cref="RunAsync"/>
    /// calls between checks. Messages never shown aren't affected here.</summary>
    public async Task SweepAsync()
    {
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        await _gate.WaitAsync();
        int gone;
        bool counting;
        try
        {
            // A message is dropped once ShownAt + ViewSeconds*1000 is at or before now; shown at
            // 1,000,000 with 30 seconds, it goes at any sweep from 1,030,000 on. Never-shown
            // entries (ShownAt 0) are kept whatever their age.
            gone = _held.RemoveAll(h => h.ShownAt != 0 && h.ShownAt + h.Message.ViewSeconds * 1000L <= now);
            Publish();
            // Under an hour left on any running countdown means Changed fires every pass, so
            // second-level countdowns stay current on screen.
            var fast = _held.Any(h => h.ShownAt != 0 && h.ShownAt + h.Message.ViewSeconds * 1000L - now < 3_600_000);
            // With only long countdowns running, Changed fires at most once per 60,000 ms, tracked
            // by _lastSlowTick; with nothing shown it doesn't fire at all unless something was
            // removed.
            counting = fast || (_held.Any(h => h.ShownAt != 0) && now - _lastSlowTick >= 60_000);
            if (counting && !fast)
            {
                _lastSlowTick = now;
            }
            if (gone > 0)
            {
                await SaveAsync();
            }
        }
        finally
        {
            _gate.Release();
        }
        // Changed is raised after the gate is released, so handlers that call back into this class
        // can't block on it.
        if (gone > 0 || counting)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>Holds a message and saves; false if one with the same id is already held. The oldest go past <see cref="MaxHeld"/>.</summary>
    private async Task<bool> AddAsync(Held held)
    {
        await EnsureLoadedAsync();
        var id = held.Message.Id;
        await _gate.WaitAsync();
        try
        {
            // Ids are compared by content; the same message arriving twice, from a check and from
            // a take, is held once and counted once.
            if (_held.Any(h => h.Message.Id.AsSpan().SequenceEqual(id)))
            {
                return false;
            }
            _held.Add(held);
            if (_held.Count > MaxHeld)
            {
                // _held is kept in arrival order, so cutting from the front drops the oldest; at
                // 2,001 held, the first one goes.
                _held.RemoveRange(0, _held.Count - MaxHeld);
            }
            Publish();
            await SaveAsync();
        }
        finally
        {
            _gate.Release();
        }
        Changed?.Invoke();
        return true;
    }

    private async Task SaveAsync()
    {
        if (_identity.Device is null)
        {
            return;
        }
        // Canonical CBOR: [noteSeen, [[message bytes, mine, shownAt], ...]]; LoadAsync reads the
        // same shape.
        var writer = new CborWriter(CborConformanceMode.Canonical);
        writer.WriteStartArray(2);
        writer.WriteBoolean(NoteSeen);
        writer.WriteStartArray(_held.Count);
        foreach (var entry in _held)
        {
            writer.WriteStartArray(3);
            writer.WriteByteString(entry.Message.Encode());
            writer.WriteBoolean(entry.Mine);
            writer.WriteInt64(entry.ShownAt);
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
        writer.WriteEndArray();
        var plain = writer.Encode();
        try
        {
            using var protector = Protector();
            await _store.SaveAsync(StoreKey, protector.Protect(plain));
        }
        finally
        {
            // The plain encoding is wiped whether or not the store write succeeds.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private async Task LoadAsync()
    {
        var sealed_ = await _store.LoadAsync(StoreKey);
        if (sealed_ is not null)
        {
            using var protector = Protector();
            // If the data can't be unprotected, for example under a different device key, nothing
            // is loaded and the next save overwrites it.
            if (protector.TryUnprotect(sealed_, out var plain))
            {
                try
                {
                    // Never takes more than MaxHeld, whatever the stored count says.
                    var reader = new CborReader(plain, CborConformanceMode.Canonical);
                    reader.ReadStartArray();
                    NoteSeen = reader.ReadBoolean();
                    var count = reader.ReadStartArray() ?? 0;
                    // An indefinite-length array gives a null count, read as zero entries.
                    for (var i = 0; i < count && i < MaxHeld; i++)
                    {
                        reader.ReadStartArray();
                        var message = DisappearingMessage.Decode(reader.ReadByteString());
                        _held.Add(new(message, reader.ReadBoolean(), reader.ReadInt64()));
                        reader.ReadEndArray();
                    }
                    Publish();
                }
                catch (Exception e) when (e is CborContentException or OverflowException or InvalidOperationException or FormatException)
                {
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(plain);
                }
            }
        }
    }

    /// <summary>Publishes a copy of what's held for readers outside the gate.</summary>
    private void Publish() => Volatile.Write(ref _view, _held.ToArray());

    /// <summary>Protects the stored data with a key taken from this device's private key.</summary>
    private LocalDataProtector Protector()
    {
        // The exported private key is wiped once the protector has been built from it.
        var privateKey = _identity.Device!.DeviceKey.ExportPrivateKey();
        try
        {
            return new(privateKey, Purpose);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateKey);
        }
    }

    /// <summary>A held message: whether this device sent it, and when it was first shown (0 while not yet shown).</summary>
    private sealed record Held(DisappearingMessage Message, bool Mine, long ShownAt);
}
