/*
 * Manages a user's two-person direct rooms, including incoming invites held as requests, plus
 * their personal settings room, temporary entries and worktree upkeep. Temporary entries arrive in
 * two ways: pages fetched by CheckTemporaryAsync and batches pushed through OnTemporaryPushed.
 * Both paths go through TakeTemporaryAsync, which opens and collects each entry, then hands its
 * content to history, then to TemporaryReceived handlers, or else queues it in _unclaimed for
 * OfferUnclaimedAsync. The per-room cursors in _temporaryAfter, the tried-id set and the unclaimed
 * queue are shared across these calls, and ForgetTemporary resets all three. Settings live in the
 * personal room, which SetSettingAsync creates on first use.
 */
using System.Numerics;
using System.Security.Cryptography;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Core.Identity;
using Jaw.Core.Messaging;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;
using Jaw.Core.Worktrees;

namespace Jaw.Client.UI.Messaging;

public sealed partial class RoomService : IDisposable
{
    /// <summary>
    /// Each handler returns true if it claimed the content. OfferAsync awaits every subscriber in
    /// turn and ORs the results.
    /// </summary>
    public event System.Func<RoomEntry, byte[], System.Threading.Tasks.Task<bool>>? TemporaryReceived;

    public IReadOnlyList<RoomEntry> DirectRooms()
    {
        // Pending requests are left out, because the current user must already be a member.
        return [.. _rooms.Values.Where(e => IsDirect(e) && e.State?.IsMember(Me) == true)];
    }

    public IReadOnlyList<RoomEntry> DirectRequests
    {
        get
        {
            // Newest requests come first, ordered by the Create event's SentAt. An entry without a
            // Create event sorts as 0, so it ends up last.
            return [.. _rooms.Values
                .Where(IsDirectRequest)
                .OrderByDescending(e => CreateOf(e)?.SentAt ?? 0)];
        }
    }

    public static bool IsDirect(RoomEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The kind comes only from the room's Create event, so an entry whose events hold no
        // Create is never direct.
        return CreateOf(entry)?.RoomKind == RoomKind.Direct;
    }

    public bool IsDirectRequest(RoomEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // A request is a direct room that someone else invited the current user to and that the
        // user has not joined. Entries with no inviter never count as requests.
        return IsDirect(entry) && entry.InvitedBy != null && entry.InvitedBy != Me && entry.State?.IsMember(Me) != true;
    }

    public static (UserId, UserId)? DirectMembers(RoomEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var state = entry.State;
        // Gives null unless the built state is direct and names a partner. The pair is always
        // (creator, partner), so which side holds Me depends on who created the room.
        if (state is not { Kind: RoomKind.Direct } || state.DirectPartner is not { } partner)
        {
            return null;
        }
        return (state.Creator, partner);
    }

    public RoomEntry? DirectRoomWith(UserId partner)
    {
        ArgumentNullException.ThrowIfNull(partner);
        // Asking for Me yields null. When several rooms match, for example if each side created
        // one, sorting by id bytes makes every call pick the same room.
        return _rooms.Values
            .Where(e => DirectMembers(e) is var (a, b) && (a == partner || b == partner)
                        && partner != Me && e.State!.IsMember(Me) && e.State.IsMember(partner))
            .OrderBy(e => e.Id.Bytes.ToArray(), ByteOrder.Instance)
            .FirstOrDefault();
    }

    public async Task<(SealedObjectId? Room, string? Problem)> CreateDirectAsync(UserId partner)
    {
        ArgumentNullException.ThrowIfNull(partner);
        if (partner == Me)
        {
            return (null, "A direct room needs someone else.");
        }
        if (CannotCreateRooms is { } err)
        {
            return (null, err);
        }
        // Steps run in order: create, invite, make the main channel's epoch, then grant every
        // epoch to the partner. When a step fails, the room id is still returned with the problem,
        // because the room already exists.
        var room = await CreateAsync("", "", RoomKind.Direct, RoomVisibility.Private, null, "");
        var entry = _rooms[room];
        if (await PostEventAsync(entry, RoomEventKind.Invite, e => e with { Target = partner }) is { } problem)
        {
            return (room, problem);
        }
        if (await ChannelEpochAsync(entry, "main") == null)
        {
            return (room, "Couldn't make the room's keys.");
        }
        // ToList passes a snapshot of the epochs rather than the live collection.
        await GrantAsync(entry, partner, entry.Epochs.ToList());
        return (room, null);
    }

    public async Task DeclineRequestAsync(SealedObjectId room)
    {
        ArgumentNullException.ThrowIfNull(room);
        // Removal and save run under _gate. Changed fires after the gate is released, even when
        // nothing was removed.
        await _gate.WaitAsync();
        try
        {
            if (_rooms.TryGetValue(room, out var entry) && IsDirectRequest(entry))
            {
                _rooms.Remove(room);
                await SaveAsync();
            }
        }
        finally
        {
            _gate.Release();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Sealed parts are posted one by one in order. The first failure returns its error, and parts
    /// already posted stay posted.
    /// </summary>
    public async Task<string?> PostSealedCopiesAsync(SealedObjectId room,
        Func<Func<byte[], bool>, IReadOnlyList<SealedCopies>> seal)
    {
        ArgumentNullException.ThrowIfNull(room);
        ArgumentNullException.ThrowIfNull(seal);
        var entry = _rooms.GetValueOrDefault(room);
        if (entry?.State is not { } state)
        {
            return "You're not in that room.";
        }
        IReadOnlyList<SealedCopies> parts;
        try
        {
            // The predicate handed to seal answers whether a payload fits. It builds a draft of
            // the next event, using the state's current Lamport and heads, signs it and compares
            // the encoded length with HistoryEntryBytes.
            parts = seal(payload =>
            {
                var e = new RoomEvent
                {
                    Room = entry.Id,
                    Author = Me,
                    AuthorDevice = Device.DeviceKey.PublicKey,
                    Lamport = state.Lamport + 1,
                    Prev = state.Heads,
                    SentAt = Now(),
                    Kind = RoomEventKind.SealedCopies,
                    Channel = "main",
                    Payload = payload
                };
                // An ArgumentException raised while signing or encoding counts as "does not fit".
                try { return Sign(e).Encode().Length <= HistoryEntryBytes; }
                catch (ArgumentException) { return false; }
            });
        }
        catch (SealedCopies.TooLargeException e)
        {
            // The sealer's message is returned as the problem for the caller to show.
            return e.Message;
        }
        foreach (var part in parts)
        {
            if (await PostEventAsync(entry, RoomEventKind.SealedCopies,
                    e => e with { Channel = "main", Payload = part.Encode() }) is { } err)
            {
                return err;
            }
        }
        return null;
    }

    private static RoomEvent? CreateOf(RoomEntry entry)
    {
        // The first Create event found in the event collection is used.
        return entry.Events.Values.FirstOrDefault(e => e.Kind == RoomEventKind.Create);
    }

    private void AnnounceSealedCopies(RoomEntry entry, RoomEvent e, bool isNew)
    {
        // Only new, accepted copies from another device are announced, and none while the room is
        // still a request: AcceptInviteAsync replays them once joined. The last flag marks copies
        // sent since this service started, as opposed to history catch-up.
        if (isNew && e.Kind == RoomEventKind.SealedCopies
            && e.AuthorDevice != Device.DeviceKey.PublicKey
            && entry.State?.IsAccepted(e.Id) == true && !IsDirectRequest(entry))
        {
            SealedCopiesReceived?.Invoke(entry, e, e.SentAt >= _startedAt.ToUnixTimeMilliseconds());
        }
    }

    private void TrimDirectRequests()
    {
        // ToList materialises the list before removal starts, so _rooms is not changed while it is
        // being enumerated. Only the newest MaxDirectRequests requests are kept. For example, with
        // a limit of 50 and 53 requests, the 3 oldest are removed. Nothing is saved here.
        foreach (var stale in _rooms.Values
                     .Where(IsDirectRequest)
                     .OrderByDescending(e => CreateOf(e)?.SentAt ?? 0)
                     .Skip(MaxDirectRequests)
                     .ToList())
        {
            _rooms.Remove(stale.Id);
        }
    }

    public static bool IsPersonal(RoomEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return CreateOf(entry)?.RoomKind == RoomKind.Personal;
    }

    public RoomEntry? PersonalRoom()
    {
        // The personal room must be created by Me and still include Me as a member. Sorting by id
        // picks the same room each time if there are several.
        return _rooms.Values
            .Where(e => IsPersonal(e) && e.State is { } state && state.Creator == Me && state.IsMember(Me))
            .OrderBy(e => e.Id.Bytes.ToArray(), ByteOrder.Instance)
            .FirstOrDefault();
    }

    public byte[]? Setting(string key)
    {
        // Gives null when there is no personal room or the key is absent.
        return PersonalRoom()?.State?.Settings.GetValueOrDefault(key);
    }

    public async Task<string?> SetSettingAsync(string key, byte[] value)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);
        // Empty keys are rejected along with keys or values over their limits. The personal room
        // is created lazily on the first write.
        if (key.Length is 0 or > RoomEvent.MaxSettingKeyLength || value.Length > RoomEvent.MaxSettingLength)
        {
            return "That setting is too big.";
        }
        var entry = PersonalRoom();
        if (entry == null)
        {
            if (CannotCreateRooms is { } err)
            {
                return err;
            }
            var room = await CreateAsync("", "", RoomKind.Personal, RoomVisibility.Private, null, "");
            entry = _rooms[room];
        }
        return await PostEventAsync(entry, RoomEventKind.Setting, e => e with { Name = key, Payload = value });
    }

    private async Task RepostSettingsAsync(RoomEntry entry)
    {
        // Only the room's creator reposts. Each current setting becomes a fresh Setting event, and
        // any posting errors are ignored.
        if (entry.State is not { } state || state.Creator != Me)
        {
            return;
        }
        foreach (var (key, value) in state.Settings)
        {
            await PostEventAsync(entry, RoomEventKind.Setting, e => e with { Name = key, Payload = value });
        }
    }

    public async Task OfferUnclaimedAsync()
    {
        List<(RoomEntry, byte[])> claim;
        lock (_unclaimed)
        {
            // The queue is copied and cleared under the lock, and offers are awaited outside it.
            // Content that no handler claims is dropped rather than queued again.
            claim = new(_unclaimed);
            _unclaimed.Clear();
        }
        foreach (var (entry, content) in claim)
        {
            await OfferAsync(entry, content);
        }
    }

    private async Task<bool> OfferAsync(RoomEntry entry, byte[] content)
    {
        var claimed = false;
        // Using |= means every handler runs, even after one has claimed the content. With no
        // subscribers the result is false.
        foreach (var handler in TemporaryReceived?.GetInvocationList()
                                     .Cast<Func<RoomEntry, byte[], System.Threading.Tasks.Task<bool>>>()
                                 ?? [])
        {
            claimed |= await handler(entry, content);
        }
        return claimed;
    }

    public async Task<int> CheckTemporaryAsync(SealedObjectId room)
    {
        ArgumentNullException.ThrowIfNull(room);
        // Returns 0 if there is no device, the connection lacks the "temporary-entries" feature,
        // or the room is unknown.
        if (_identity.Device == null || !_connection.Supports("temporary-entries") || Get(room) == null)
        {
            return 0;
        }
        var taken = 0;
        ulong after;
        lock (_temporaryAfter)
        {
            after = _temporaryAfter.GetValueOrDefault(room);
        }
        // At most MaxTemporaryPages fetches are made. If next falls below the cursor, that page is
        // ignored and the cursor resets. For example, with after=40 and next=10, after becomes 0
        // and the next fetch starts over from the beginning. Paging stops on an empty page or when
        // next makes no progress.
        for (var page = 0; page < MaxTemporaryPages; page++)
        {
            var (entries, next) = await _connection.FetchTemporaryEntriesAsync(room, after);
            if (next < after)
            {
                after = 0;
            }
            else
            {
                taken += await TakeTemporaryAsync(room, entries);
                if (entries.Count == 0 || next == after)
                {
                    break;
                }
                after = next;
            }
        }
        lock (_temporaryAfter)
        {
            // The cursor is stored even after a reset, so the next check resumes from it.
            _temporaryAfter[room] = after;
        }
        return taken;
    }

    public async Task<int> TakeTemporaryAsync(SealedObjectId room, IReadOnlyList<TemporaryEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(room);
        ArgumentNullException.ThrowIfNull(entries);
        if (_identity.Device is not { } device || Get(room) is not { } entry)
        {
            return 0;
        }
        var opened = new List<byte[]>();
        await _takingEntries.WaitAsync();
        try
        {
            // The tried set is bounded by clearing it completely, after which older entries can be
            // tried again.
            if (_triedEntries.Count > MaxTriedEntries)
            {
                _triedEntries.Clear();
            }
            foreach (var e in entries.Where(e => e.Room == room))
            {
                // Hex ids deduplicate entries across pushes and fetches. An entry is marked as
                // tried before it is opened, so one that will not open is not retried.
                if (!_triedEntries.Add(Convert.ToHexString(e.Id)))
                {
                    continue;
                }
                // A null result means this device's encryption key cannot open the entry.
                using var open = e.TryOpen(device.Encryption);
                if (open == null)
                {
                    continue;
                }
                // The entry is collected with its pickup before its content is kept.
                // _takingEntries serialises pushes and fetches that overlap.
                await _connection.CollectTemporaryEntryAsync(e.CollectWith(open.Pickup));
                opened.Add(open.Content);
            }
        }
        finally
        {
            _takingEntries.Release();
        }
        foreach (var content in opened)
        {
            // Content that neither history nor any handler takes is queued. Once the queue holds
            // more than MaxUnclaimed items, the oldest are dropped.
            if (!await TakeHistoryAsync(entry, content) && !await OfferAsync(entry, content))
            {
                lock (_unclaimed)
                {
                    _unclaimed.Enqueue((entry, content));
                    while (_unclaimed.Count > MaxUnclaimed)
                    {
                        _unclaimed.Dequeue();
                    }
                }
            }
        }
        // Counts entries that were opened, whether or not anything claimed them.
        return opened.Count;
    }

    private void OnTemporaryPushed(SealedObjectId room, IReadOnlyList<TemporaryEntry> entries)
    {
        // The task is not awaited, so the push callback returns straight away.
        _ = TakeTemporaryAsync(room, entries);
    }

    private void ForgetTemporary()
    {
        lock (_temporaryAfter)
        {
            _temporaryAfter.Clear();
        }
        _triedEntries.Clear();
        lock (_unclaimed)
        {
            _unclaimed.Clear();
        }
    }

    public TimeSpan SnapshotEvery { get; set; } = TimeSpan.FromDays(1);

    public TimeSpan FirstSnapshotAfter { get; set; } = TimeSpan.FromDays(1);

    public TimeSpan KeepAliveAfter { get; set; } = TimeSpan.FromDays(30);

    /// <summary>
    /// The default of zero means MaintainWorktreeAsync does no throttling until this is set.
    /// </summary>
    public TimeSpan MaintainEvery { get; set; }

    private void Rebuild(RoomEntry entry)
    {
        // State is rebuilt from all events. Worktree data is looked up by each event's hex id. If
        // any channel has been maintained, snapshots are reloaded in the background without
        // waiting.
        entry.State = RoomState.Build(entry.Id, entry.Events.Values, entry.NodeOwners,
            e => entry.WorktreeData.GetValueOrDefault(Convert.ToHexString(e.Id)));
        if (entry.State is { } state && !entry.Maintained.IsEmpty)
        {
            _ = LoadSnapshotsAsync(entry, state);
        }
    }

    public async Task MaintainWorktreeAsync(SealedObjectId room, string channel)
    {
        var entry = _rooms.GetValueOrDefault(room);
        if (entry?.State is not { } state || !state.CanView(Me, channel) || state.Worktree(channel) == null)
        {
            return;
        }
        var now = DateTimeOffset.UtcNow;
        if (entry.Maintained.TryGetValue(channel, out var last) && now - last < MaintainEvery)
        {
            return;
        }
        // The timestamp is stored before the awaited steps, so another call within MaintainEvery
        // returns early. The steps run in order: load snapshots, check them, then tend the
        // worktree.
        entry.Maintained[channel] = now;
        await LoadSnapshotsAsync(entry, state);
        await CheckSnapshotsAsync(entry, channel);
        await TendWorktreeAsync(entry, channel);
    }

    public WorktreeHealth? WorktreeHealthOf(SealedObjectId room, string channel)
    {
        var state = _rooms.GetValueOrDefault(room)?.State;
        if (state == null || state.Worktree(channel) == null)
        {
            return null;
        }
        // Standings follow snapshot order. The last one that counts is reported, along with every
        // disputed one.
        var standings = state.WorktreeSnapshots(channel).Select(s => state.Standing(channel, s)).ToList();
        return new WorktreeHealth(state.WorktreeBase(channel), standings.LastOrDefault(s => s.Counts),
            standings.Where(s => s.Disputed).ToList());
    }

    public bool IsAtRisk(SealedObjectId room, string channel, WorktreeItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var state = _rooms.GetValueOrDefault(room)?.State;
        if (state == null)
        {
            return false;
        }
        var times = new List<long> { item.ChangedAt, item.CreatedAt };
        if (item.Current is { } current)
        {
            times.Add(current.SentAt);
        }
        times.AddRange(item.TextEdits.Select(e => e.SentAt));
        if (state.WorktreeSnapshots(channel).LastOrDefault(s => state.Standing(channel, s).Counts) is { } snapshot)
        {
            times.Add(snapshot.SentAt);
        }
        // An item is at risk when its newest time is older than KeepAliveAfter. Candidate times
        // are its change, creation, current version, text edits and the latest counting snapshot.
        // For example, with the default 30 days, a newest time 31 days ago means the item is at
        // risk. An unknown room gives false.
        return DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(times.Max()) > KeepAliveAfter;
    }
}
