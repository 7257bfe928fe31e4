using System.Collections.Concurrent;
using Jaw.Client.UI.Network;
using Jaw.Core.Bots;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using static Jaw.Core.Protocol.RoomMessages;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Messaging;

/// <summary>
/// The client's view of the rooms it belongs to: deciding which ones it's meant
/// to be in, keeping the chat current, and sending messages.
/// </summary>
public sealed partial class RoomService : IDisposable
{
    /// <summary>
    /// Takes an answer to one of this client's history requests: the room's
    /// encrypted events, from someone the request expected to answer it.
    /// </summary>
    private async Task TakeHistoryAnswerAsync(RoomHistoryAnswer answer)
    {
        // An answer is only taken when it matches a request we made, for the same room, from a
        // responder that request expected.
        if (answer.Asker != Me ||
            !_historyRequests.TryGetValue(Convert.ToHexString(answer.RequestId), out PendingHistory pending) ||
            pending.Room != answer.Room ||
            !pending.IsExpected(answer.Responder, answer.ResponderDevice) ||
            !_rooms.TryGetValue(answer.Room, out RoomEntry? entry))
        {
            return;
        }

        // Only encrypted, non-state items for this same room are kept from a history answer;
        // undecodable ones are dropped rather than failing the whole answer.
        List<byte[]> items = answer.Items.Where(bytes =>
        {
            try
            {
                SealedItem item = SealedItem.Decode(bytes);
                return item.Room == answer.Room && item.IsEncrypted && !item.IsState;
            }
            catch (FormatException)
            {
                return false;
            }
        }).ToList();

        int before = entry.Events.Count;
        await ProcessAsync(answer.Room, items);
        // The count reported is how many events this answer actually added, never negative, so the
        // request can tell useful responders from empty ones.
        pending.Received(
            answer.Responder, answer.ResponderDevice, answer.Part, answer.Parts,
            Math.Max(0, entry.Events.Count - before));
    }

    /// <summary>
    /// Takes a grant of room keys addressed to this user, made from devices that
    /// belong to the granter and to the room's creator.
    /// </summary>
    private async Task TakeGrantAsync(RoomKeyGrant grant)
    {
        if (grant.Grantee != Me || grant.VerifiedCreateEvent() is not { } create)
        {
            return;
        }
        if (!await DeviceBelongsAsync(grant.Granter, grant.GranterDevice) ||
            !await DeviceBelongsAsync(create.Author, create.AuthorDevice))
        {
            return;
        }
        // A direct room granted by someone other than its creator or this user is only taken when
        // the room is already known, so a stranger can't open a direct room in another's name.
        if (create.RoomKind == RoomKind.Direct &&
            grant.Granter != create.Author && grant.Granter != Me &&
            !_rooms.ContainsKey(grant.Room))
        {
            return;
        }
        // A personal room is only ever this user's own: both creator and granter must be Me.
        if (create.RoomKind == RoomKind.Personal &&
            (create.Author != Me || grant.Granter != Me))
        {
            return;
        }

        bool newInvite = false;
        RoomEntry entry;
        await _gate.WaitAsync();
        try
        {
            bool isNew = !_rooms.TryGetValue(grant.Room, out RoomEntry? known);
            entry = known ?? new RoomEntry(grant.Room);
            entry.AddEpochs(grant.Epochs, grant.Granter);
            if (grant.ControlSeed is { } seed &&
                (entry.State?.Has(grant.Granter, RoomPermissions.ManageRoles, null) ?? true))
            {
                entry.AddControlSeed(seed);
            }
            // At most 16 hosts are taken from one grant, bounding what a single grant can add.
            entry.AddHosts(grant.Hosts.Take(16));
            AddVerified(entry, create);
            // A room still held after being removed from it is asked into again like a new one.
            if ((isNew || entry.State?.IsMember(Me) != true) && create.Visibility == RoomVisibility.Private)
            {
                entry.InvitedBy = grant.Granter;
                // A direct room or a grant from this user's own device doesn't raise an invite
                // prompt; direct rooms go through DirectRequestArrived instead.
                newInvite = grant.Granter != Me && create.RoomKind != RoomKind.Direct;
            }
            if (grant.Granter == Me && IsDirect(entry))
            {
                entry.InvitedBy = null;
            }
            _rooms[grant.Room] = entry;
            if (isNew && IsDirectRequest(entry))
            {
                TrimDirectRequests();
            }
            await SaveAsync();
        }
        finally
        {
            _gate.Release();
        }

        if (IsDirectRequest(entry))
        {
            DirectRequestArrived?.Invoke(entry);
        }
        if (newInvite)
        {
            Invited?.Invoke(entry);
        }
        // Following runs outside _gate and isn't awaited, since it talks to the node and would
        // otherwise hold the grant handler and the gate for a whole sync.
        _ = Task.Run(async () =>
        {
            await FollowAsync(entry);
            Changed?.Invoke();
        });
    }

    /// <summary>Hosts a room on the node and brings it up to date.</summary>
    private async Task FollowAsync(RoomEntry entry)
    {
        if (_connection.State != ConnectionState.Registered || IsDirectRequest(entry))
        {
            return;
        }

        await _connection.HostRoomAsync(entry.Id, entry.Hosts);
        // Cleared before syncing so that only headers arriving in this sync count; if none comes
        // back, the node lacks the header chain and it's posted again.
        entry.SawNodeHeader = false;
        await SyncAsync(entry);
        if (entry.Header is not null && !entry.SawNodeHeader)
        {
            await PostHeaderChainAsync(entry);
            if (IsPersonal(entry))
            {
                await RepostSettingsAsync(entry);
            }
        }

        if (entry.State is { } state &&
            state.Visibility == RoomVisibility.Public && state.IsOwner(Me))
        {
            await PublishListingAsync(entry);
        }
        if (entry.State?.IsMember(Me) ?? false)
        {
            await CheckTemporaryAsync(entry.Id);
        }
    }

    /// <summary>
    /// Fetches the room's items page by page, and asks the node once to restore
    /// history when known events are still missing.
    /// </summary>
    private async Task SyncAsync(RoomEntry entry)
    {
        entry.NodeOwners ??= await _connection.GetRoomOwnersAsync(entry.Id);

        ulong from = 0;
        int pages = 0;
        // Paging stops after 200 pages, or when a page is empty or Next doesn't move, so a node
        // repeating the same cursor can't loop forever.
        while (pages < 200)
        {
            Items? page = (await _connection.FetchRoomAsync(entry.Id, from)).RoomItems;
            if (page is null)
            {
                break;
            }
            await ProcessAsync(entry.Id, page.Entries);
            // page.Next == from means the cursor didn't advance; going on would fetch the same
            // page again.
            if (page.Entries.Count == 0 || page.Next == from)
            {
                break;
            }
            from = page.Next;
            pages++;
        }

        // Restore is asked at most once per room: TryAdd on _restoreAsked only succeeds the first
        // time, so a room whose gaps the node can't fill doesn't trigger a restore on every sync.
        if (entry.Epochs.Count > 0 && HasGaps(entry) && _restoreAsked.TryAdd(entry.Id, true))
        {
            await _connection.RestoreRoomHistoryAsync(entry.Id, RestoreOnMissingStart);
        }
    }

    /// <summary>Whether there are known events which aren't in the raw set yet.</summary>
    public bool HasHistoryGaps(SealedObjectId room)
    {
        _rooms.TryGetValue(room, out RoomEntry? entry);
        return entry is not null && HasGaps(entry);
    }

    private static bool HasGaps(RoomEntry entry)
    {
        var events = entry.Events;
        // A gap is any Prev reference, keyed by its hex id, that isn't among the events held, so
        // one missing ancestor anywhere marks the room.
        return events.Values.Any(e => e.Prev.Any(p => !events.ContainsKey(Convert.ToHexString(p))));
    }

    private void OnPushed(Items items)
    {
        _ = ProcessAsync(items.Room, items.Entries);
    }

    private void OnConnectionChanged()
    {
        if (_connection.State == ConnectionState.Registered && _started)
        {
            _ = Task.Run(async () =>
            {
                foreach (RoomEntry entry in _rooms.Values.ToList())
                {
                    await FollowAsync(entry);
                }

                Changed?.Invoke();
            });
        }
    }

    /// <summary>
    /// Opens a batch of items which belong to a room, one batch at a time.
    /// </summary>
    private async Task ProcessAsync(SealedObjectId room, IReadOnlyList<byte[]> entries)
    {
        if (!_rooms.TryGetValue(room, out RoomEntry? entry) || _identity.Device == null)
        {
            return;
        }

        // _processing keeps batches from opening concurrently; it's released before taking
        // deliveries so those can run their own processing.
        await _processing.WaitAsync();
        List<RoomKeyRequest> requests;
        try
        {
            requests = await OpenItemsAsync(entry, room, entries);
        }
        finally
        {
            _processing.Release();
        }

        // Keep going while taking deliveries brings in something new: it may
        // have made locked items openable.
        for (int round = 0; round < MaxDeliveryRounds && await TakeDeliveryAsync(); round++)
        {
            await _processing.WaitAsync();
            try
            {
                List<RoomKeyRequest> extra = await OpenItemsAsync(entry, room, []);
                requests.AddRange(extra);
            }
            finally
            {
                _processing.Release();
            }
        }

        // Runs outside _processing, since reacting to changes posts events that can bring in and
        // process further items.
        await AfterChangesAsync(entry, requests);
    }

    /// <returns>The key requests among the items whose signatures check out.</returns>
    internal async Task<List<RoomKeyRequest>> OpenItemsAsync(RoomEntry entry, SealedObjectId room, IReadOnlyList<byte[]> entries)
    {
        List<RoomKeyRequest> requests = new();
        bool changed = false;

        foreach (byte[] bytes in entries)
        {
            string id = Convert.ToHexString(SealedItem.IdOf(bytes));
            // The header type is read straight from the second byte, before decoding, so even a
            // header already seen still tells FollowAsync the node holds one and no repost is
            // needed.
            if (bytes.Length > 1 && bytes[1] == (byte)SealedItemType.Header)
            {
                entry.SawNodeHeader = true;
            }

            // An item already seen is never opened twice; the only thing done with it is matching
            // it against our own pending sends, so the copy echoed by the node replaces the one we
            // made locally.
            if (!entry.SeenItems.TryAdd(id, 0))
            {
                if (entry.PendingOwn.TryRemove(id, out string? key) && IsVouched(bytes))
                {
                    // Our own, come back from the node: kept as the original.
                    entry.Originals[key] = bytes;
                    changed = true;
                }
                continue;
            }

            SealedItem item;
            try
            {
                item = SealedItem.Decode(bytes);
            }
            catch (FormatException)
            {
                entry.AddJunk(SealedItem.IdOf(bytes));
                continue;
            }

            if (item.Room != room)
            {
                continue;
            }
            if (item.IsTimed && !item.HasValidReceipt)
            {
                // Forgotten, so that it can be taken again later.
                entry.SeenItems.TryRemove(id, out _);
                continue;
            }

            if (item.Type == SealedItemType.Header)
            {
                ObjectHeader? header = item.TryHeader();
                if (header != null)
                {
                    ObjectHeader? before = entry.Header;
                    entry.TakeHeader(header);
                    // Compared by reference: TakeHeader leaves the old header in place when the
                    // new one doesn't replace it, and only a replacement counts as a change.
                    changed |= !ReferenceEquals(before, entry.Header);
                }
                continue;
            }
            if (item.Type == SealedItemType.KeyRequest)
            {
                try
                {
                    RoomKeyRequest request = RoomKeyRequest.FromItem(item);
                    if (request.VerifySignature())
                    {
                        requests.Add(request);
                    }
                }
                catch (FormatException)
                {
                    // A malformed one, ignored
                }
                continue;
            }

            entry.Locked.Add(item);
            changed = true;
        }

        bool opened = changed;
        // Locked items are retried even when this batch added nothing, since keys may have arrived
        // since the last attempt.
        changed = opened | await OpenLockedAsync(entry);

        if (changed)
        {
            await _gate.WaitAsync();
            try
            {
                await SaveAsync();
            }
            finally
            {
                _gate.Release();
            }

            Changed?.Invoke();
        }

        return requests;
    }

    /// <summary>
    /// Whether a message event belongs in a channel: the kinds listed in every
    /// channel do, the rest only in their own.
    /// </summary>
    private static bool BelongsTo(RoomEvent e, string channel) =>
        RoomSeal.IsMessageKind(e.Kind) &&
        (e.Kind is RoomEventKind.Edit or RoomEventKind.Delete
            or RoomEventKind.Reaction or RoomEventKind.Annotation
         || e.Channel == channel);

    /// <summary>
    /// Adds a verified event to the room and rebuilds its state; once that makes
    /// this user a member, it's no longer waiting for keys or invited.
    /// </summary>
    private void AddVerified(RoomEntry entry, RoomEvent e)
    {
        string id = Convert.ToHexString(e.Id);
        if (entry.Events.TryAdd(id, e))
        {
            Rebuild(entry);
            if (entry.State?.IsMember(Me) ?? false)
            {
                entry.WaitingForKeys = false;
                entry.InvitedBy = null;
            }
        }
    }

    /// <summary>Reacts to what the opened events changed in the room's state.</summary>
    private async Task AfterChangesAsync(RoomEntry entry, IReadOnlyList<RoomKeyRequest> requests)
    {
        RoomState? state = entry.State;
        if (state is null)
        {
            return;
        }

        if (entry.WaitingForKeys && entry.Epochs.Count > 0 &&
            state.Visibility == RoomVisibility.Public && !state.IsMember(Me))
        {
            entry.WaitingForKeys = false;
            await PostEventAsync(entry, RoomEventKind.Join, null, null);
            // PostEventAsync may have caught up with other events in the room
            state = entry.State;
            await GrantAsync(entry, Me, [.. entry.Epochs], null, true, null);
            await RequestKeysAsync(entry);
        }

        if (state?.IsMember(Me) ?? false)
        {
            foreach (RoomKeyRequest request in requests)
            {
                await AnswerAsync(entry, state, request);
            }

            await AskForChannelKeysAsync(entry, state);
            await EnactDueRemovalsAsync(entry, state);
            await ShareOwnershipAsync(entry, state);
            await SnapshotIfDueAsync(entry, state, false);
            await PurgeDeletedAsync(entry, state);

            // Keys are rotated when a removal is newer than the latest group-state epoch (each
            // rotation mints one), so removed members can't read what follows; only someone who
            // may manage roles does this.
            if (state.LastRemovalLamport > (Latest(entry, EpochKind.State)?.Index ?? 0ul) &&
                state.Has(Me, RoomPermissions.ManageRoles, null))
            {
                await RotateAsync(entry, state.Lamport);
            }

            await KeepHeaderInLineAsync(entry, state);
            await GrantJoinedKeyMembersAsync(entry, state);

            if (state.Visibility == RoomVisibility.Public && state.IsOwner(Me))
            {
                await PublishListingAsync(entry);
            }

            await AssignPendingBotRolesAsync(entry, state);
        }
    }

    /* ------------------------ bots admitted to join ----------------------- */

    /// <summary>
    /// Admits a bot to the room with a role of its own carrying what it may do.
    /// A bot already in the room gets the role at once; any other is invited
    /// and gets it once it has joined.
    /// </summary>
    public async Task<string?> ApproveBotAsync(SealedObjectId room, BotProfile bot, RoomPermissions granted)
    {
        ArgumentNullException.ThrowIfNull(bot);
        if (_rooms.GetValueOrDefault(room)?.State is not { } state || !state.IsMember(Me))
        {
            return "You're not a member of that room.";
        }
        if (!bot.VerifySignature())
        {
            return "That bot's profile doesn't check out.";
        }
        if (!BotApproval.CanApprove(state, Me, bot.Id))
        {
            return "Adding bots needs the Manage roles permission (and Invite, if the bot isn't here yet).";
        }

        // The permissions given are cut down to what this approver may grant to this bot, whatever
        // the caller asked for.
        granted &= BotApproval.Grantable(state, Me, bot);
        string roleId = BotApproval.RoleIdFor(bot.Id);
        string? error = await UpsertRoleAsync(room, roleId, BotApproval.RoleNameFor(bot), 0u, granted, null);
        if (error != null)
        {
            return error;
        }

        _dismissedBots.Remove((room, bot.Id));
        // The approval itself goes on record: who let this bot in is read from it (a call from
        // the bot rings only someone who did).
        await PostEventAsync(_rooms[room], RoomEventKind.BotApproved, e => e with { Target = bot.Id });
        // State is read again after the role upsert, which replaces it.
        RoomState current = _rooms[room].State!;
        if (current.IsMember(bot.Id))
        {
            List<string> roles = current.RolesOf(bot.Id)
                .Where(r => r.Id != "everyone")
                .Select(r => r.Id)
                .Append(roleId)
                .Distinct()
                .ToList();
            error = current.RolesOf(bot.Id).Any(r => r.Id == roleId)
                ? null
                : await AssignRolesAsync(room, bot.Id, roles);
            return error ?? await RestrictBotAsync(room, bot.Id, granted);
        }

        // A bot not yet in the room gets its role later, in AssignPendingBotRolesAsync, once it
        // has joined.
        _pendingBotRoles[(room, bot.Id)] = roleId;
        return await InviteAsync(room, bot.Id);
    }

    /// <summary>Leaves a bot out of the ones waiting for approval.</summary>
    public void DismissBot(SealedObjectId room, UserId bot)
    {
        _dismissedBots.Add((room, bot));
    }

    /// <summary>
    /// The bots in the room which still lack permissions they ask for and have
    /// no role of their own yet, with what they lack.
    /// </summary>
    public IReadOnlyList<(BotProfile Bot, RoomPermissions Missing)> BotsAwaitingApproval(
        SealedObjectId room, Func<UserId, BotProfile?> profileOf)
    {
        ArgumentNullException.ThrowIfNull(profileOf);
        RoomState? state = _rooms.GetValueOrDefault(room)?.State;
        if (state is null || !state.Has(Me, RoomPermissions.Invite, null))
        {
            return [];
        }

        return [.. state.Members.Keys
            .Where(u => u != Me && !_dismissedBots.Contains((room, u)) && !_pendingBotRoles.ContainsKey((room, u)))
            .Select(u => profileOf(u))
            .OfType<BotProfile>()
            .Select(b => (b, BotApproval.Missing(state, b)))
            .Where(x => x.Item2 != RoomPermissions.None && state.Role(BotApproval.RoleIdFor(x.Item1.Id)) is null)];
    }

    /// <summary>
    /// Gives the bots which have joined since they were approved the roles they
    /// were meant to get.
    /// </summary>
    private async Task AssignPendingBotRolesAsync(RoomEntry entry, RoomState state)
    {
        foreach (KeyValuePair<(SealedObjectId Room, UserId Bot), string> pending in
            _pendingBotRoles.Where(p => p.Key.Room == entry.Id).ToList())
        {
            (SealedObjectId room, UserId bot) = pending.Key;
            string roleId = pending.Value;

            if (!state.IsMember(bot))
            {
                continue; // not admitted yet
            }
            // Removed once the bot has joined, even when no role is then assigned, so each
            // approval is acted on at most once.
            _pendingBotRoles.Remove(pending.Key);
            RoomRoleDefinition? role = state.Role(roleId);
            if (role is null ||
                state.RolesOf(bot).Any(r => r.Id == roleId) || !state.Has(Me, RoomPermissions.Invite, null))
            {
                continue;
            }

            List<string> roles = [..state.RolesOf(bot)
                .Where(r => r.Id != "everyone")
                .Select(r => r.Id)
                .Append(roleId)];
            await AssignRolesAsync(room, bot, roles);
            await RestrictBotAsync(room, bot, role.Permissions);
        }
    }

    /// <summary>
    /// Asks for keys when channels have become viewable, or when items stay
    /// locked for a viewable channel without a key (at most once a minute).
    /// </summary>
    private async Task AskForChannelKeysAsync(RoomEntry entry, RoomState state)
    {
        HashSet<string> viewable = state.Channels
            .Where(c => state.CanView(Me, c.Id))
            .Select(c => c.Id)
            .ToHashSet(StringComparer.Ordinal);
        IReadOnlySet<string>? before = entry.ViewableChannels;
        entry.ViewableChannels = viewable;
        // Null before means the first look at this room; that doesn't count as newly viewable, so
        // opening a room doesn't ask for keys by itself.
        bool newlyViewable = before != null && viewable.Any(c => !before.Contains(c));

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Only asks again when more items are locked than at the last ask, some viewable channel
        // has no key, and a minute has passed.
        bool stillLocked = entry.Locked.Count > entry.LockedWhenAsked &&
            viewable.Any(c => LatestOf(entry, c) is null) &&
            now - entry.LastAskedForKeys >= TimeSpan.FromMinutes(1);

        if (newlyViewable || stillLocked)
        {
            entry.LastAskedForKeys = now;
            entry.LockedWhenAsked = entry.Locked.Count;
            await RequestKeysAsync(entry);
        }
    }
}
