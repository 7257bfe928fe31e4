using System.Security.Cryptography;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Messaging;

/// <summary>
/// Room logic: seals events into room items and keeps each room's epochs and header state.
/// </summary>
public sealed partial class RoomService : IDisposable
{
    /// <summary>Seals and submits one event under the room's current header, re-hosting or resyncing
    /// and retrying a few times on the node's known rejections.</summary>
    private async Task<string?> PostAsync(RoomEntry entry, RoomEvent signed, int attempt = 0, EpochKey? sealWith = null)
    {
        EpochKey? epoch = sealWith ?? (RoomSeal.IsMessageKind(signed.Kind)
            ? (ChannelOf(entry, signed) is string channel ? await ChannelEpochAsync(entry, channel) : null)
            : Latest(entry, EpochKind.State));
        if (epoch is null) return "You don't have this room's keys yet.";

        // The current key is read fresh on every wait step, so a rotation arriving mid-wait is picked up.
        var writeKey = entry.Header is { } current ? WriteKeyOf(entry, current) : null;
        if (entry.Header is not null && writeKey is null)
            await AskForWriteKeyAsync(entry);
        // The loop only runs while a header exists and no matching key has been found, and it
        // gives up after WaitForRotatedKeys milliseconds. A header replaced mid-wait is read again
        // on each step.
        for (var waited = 0;
             entry.Header is { } head && writeKey is null && waited < WaitForRotatedKeys;
             waited += 100)
        {
            await Task.Delay(100);
            writeKey = WriteKeyOf(entry, entry.Header ?? head);
        }
        // The signing key is derived on every call, so it is disposed once this post returns,
        // including on each retry path.
        using var heldKey = writeKey;
        if (entry.Header is not null && writeKey is null) return "You don't have this room's current keys yet.";

        var item = RoomSeal.Seal(signed, epoch,
            epoch.Kind == EpochKind.State && RoomSeal.IsStateKind(signed.Kind) && _connection.Supports("state-items"),
            writeKey is not null || _connection.Supports("timed-items"), writeKey);
        // Own items are recorded as seen before posting, so the echo from the node is not handled
        // as a new item. These records stay in place even if the post fails.
        entry.SeenItems.TryAdd(Convert.ToHexString(item.Id), 0);
        entry.ItemOfEvent[Convert.ToHexString(signed.Id)] = item.Id;
        if (RoomSeal.IsMessageKind(signed.Kind))
        {
            // Pending and original copies are kept only for message kinds, keyed by the hex ids of
            // the item and the event.
            entry.PendingOwn[Convert.ToHexString(item.Id)] = Convert.ToHexString(signed.Id);
            entry.Originals[Convert.ToHexString(signed.Id)] = item.Encode();
        }

        NodeReply reply = await _connection.PostRoomItemAsync(item);

        // Each rejection branch is allowed while attempt is below 3, so one event is posted at
        // most four times. The header chain is restated because the node it was just hosted on may
        // lack it.
        if (!reply.Ok && reply.Message == "Ask this node to host the room first." && attempt < MaxHeaderRetries)
        {
            await _connection.HostRoomAsync(entry.Id, entry.Hosts);
            if (entry.Header is not null) await PostHeaderChainAsync(entry);
            return await PostAsync(entry, signed, attempt + 1, sealWith);
        }

        // After three tries the rejection is the answer.
        if (!reply.Ok && attempt < MaxHeaderRetries && reply.Message == "Not signed by this object's current write key.")
        {
            // The header is restated before syncing in case the node holds an older head than this
            // side.
            if (entry.Header is { } header)
                await PostHeaderAsync(entry, header);     // repair by restating
            await SyncAsync(entry);
            if (entry.Header is null)
            {
                // With no header after a sync, the wait before syncing again grows with each try:
                // 500 ms, then 1000 ms, then 1500 ms.
                await Task.Delay(500 * (attempt + 1));
                await SyncAsync(entry);
            }
            return await PostAsync(entry, signed, attempt + 1, sealWith);
        }

        if (!reply.Ok && attempt < MaxHeaderRetries && reply.Message == "This node doesn't have this object's header yet.")
        {
            if (entry.Header is not null)
            {
                await PostHeaderChainAsync(entry);
                // The same sealed item is posted once more without recursion, and whatever that
                // reply is gets returned.
                reply = await _connection.PostRoomItemAsync(item);
            }
            else
            {
                await Task.Delay(500 * (attempt + 1));
                await SyncAsync(entry);
                return await PostAsync(entry, signed, attempt + 1, sealWith);
            }
        }
        return reply.Ok ? null : reply.Message;
    }

    /// <summary>Posts every header of the room's chain, in the chain's order.</summary>
    private async Task PostHeaderChainAsync(RoomEntry entry)
    {
        foreach (var header in entry.HeaderChain())
            await _connection.PostRoomItemAsync(SealedItem.ForHeader(header));
    }

    /// <summary>Asked only by a member, and at most once a minute.</summary>
    private async Task AskForWriteKeyAsync(RoomEntry entry)
    {
        var now = DateTimeOffset.UtcNow;
        // A member asks at most once a minute. Non-members and rooms with no state never ask.
        if (entry.State?.IsMember(Me) != true || now - entry.LastAskedForWriteKey < TimeSpan.FromMinutes(1)) return;
        entry.LastAskedForWriteKey = now;
        await RequestKeysAsync(entry);
    }

    /// <summary>The group-state epoch whose derived write key is the given one, if this side holds it.</summary>
    private static EpochKey? StateEpochOf(RoomEntry entry, PublicKey writeKey) =>
        entry.Epochs.FirstOrDefault(e => e.Kind == EpochKind.State && RoomService.WritePublicKey(entry.Id, e) == writeKey);

    /// <summary>The public write key a group-state epoch derives to.</summary>
    private static PublicKey WritePublicKey(SealedObjectId id, EpochKey stateEpoch)
    {
        using var key = ObjectKeys.WriteKeyFor(id, stateEpoch);
        return key.PublicKey;
    }

    /// <summary>Lamport first, then the epoch id — every device ranks two same-number headers the same way.</summary>
    private static bool IsNewer(EpochKey a, EpochKey b) => a.Index == b.Index
        ? RoomService.ByteOrder.Instance.Compare(a.Id, b.Id) < 0
        : a.Index > b.Index;

    /// <summary>The write key current for a room, if this side holds one.</summary>
    internal SigningKeyPair? CurrentWriteKey(SealedObjectId room)
    {
        var entry = _rooms.GetValueOrDefault(room);
        return entry?.Header is { } header ? WriteKeyOf(entry, header) : null;
    }

    /// <summary>The write key matching a header, derived from the newest group-state epoch that yields it.</summary>
    private static SigningKeyPair? WriteKeyOf(RoomEntry entry, ObjectHeader header)
    {
        // Keys are tried from the highest Index down. Each key that does not match is disposed,
        // and the caller owns the one returned.
        foreach (var epoch in entry.Epochs.Where(e => e.Kind == EpochKind.State).OrderByDescending(e => e.Index))
        {
            var key = ObjectKeys.WriteKeyFor(entry.Id, epoch);
            if (key.PublicKey == header.WriteKey) return key;
            key.Dispose();
        }
        return null;
    }

    private async Task PostHeaderAsync(RoomEntry entry, ObjectHeader header)
    {
        entry.TakeHeader(header);
        await _connection.PostRoomItemAsync(SealedItem.ForHeader(header));
    }

    /// <summary>Whether a user may hold an epoch: any group-state epoch, a direct room's partner, or whoever
    /// can view the epoch's channel (every channel for a room-wide one).</summary>
    private static bool MayHold(RoomState? state, UserId user, EpochKey epoch) =>
        epoch.Kind == EpochKind.State || (state is { Kind: RoomKind.Direct } && state.DirectPartner == user) ||
        (state is not null ? epoch.IsChannel ? state.CanView(user, epoch.Channel) : state.Channels.All(c => state.CanView(user, c.Id)) : false);

    private static string? ChannelOf(RoomEntry entry, RoomEvent e) => e.Kind switch
    {
        RoomEventKind.Edit or RoomEventKind.Delete
            or RoomEventKind.Reaction
            => entry.Events.TryGetValue(Convert.ToHexString(e.TargetEvent), out var target) ? target.Channel : null,
        _ => e.Channel
    };

    public Task<EpochKey?> ChannelKeyAsync(SealedObjectId room, string channel) =>
        _rooms.GetValueOrDefault(room) is { } entry ? ChannelEpochAsync(entry, channel) : Task.FromResult<EpochKey?>(null);

    /// <summary>The newest usable epoch of a channel; one below the channel's key boundary is replaced by a
    /// fresh one at the room's Lamport.</summary>
    private async Task<EpochKey?> ChannelEpochAsync(RoomEntry entry, string channel)
    {
        var state = entry.State;
        if (state?.CanView(Me, channel) != true) return null;
        var persisted = LatestOf(entry, channel);
        // A persisted epoch is kept only if its Index reaches the channel's key boundary.
        // Otherwise a new one is minted at the room's current Lamport and handed to every viewer.
        if (persisted is not null && persisted.Index >= state.KeyBoundary(channel))
            return persisted;
        return (await RotateChannelsAsync(entry, state, state.Lamport, [channel])).FirstOrDefault();
    }

    private static EpochKey NewEpoch(ulong index, EpochKind kind, string channel = "") =>
        new(RandomNumberGenerator.GetBytes(16), index, RandomNumberGenerator.GetBytes(32), kind, channel);

    private async Task RotateAsync(RoomEntry entry, ulong index)
    {
        var state = NewEpoch(index, EpochKind.State);
        await AddEpochsAsync(entry, [state]);
        await BatchDeliveriesAsync(entry, async () =>
        {
            // The member list is copied so that grants cannot change the collection while it is
            // being enumerated.
            foreach (var user in entry.State?.Members.Keys.ToList() ?? [])
                await GrantAsync(entry, user, [state], null, false);
        });
        // The header moves to the new write key only after the epoch is stored and granted, so
        // members can already derive it.
        await ReheadAsync(entry);
        if (entry.State is { } room)
            await RotateChannelsAsync(entry, room, index, new List<string>(room.Channels.Where(c => room.CanView(Me, c.Id)).Select(c => c.Id)));
    }

    private async Task<List<EpochKey>> RotateChannelsAsync(RoomEntry entry, RoomState state, ulong index, IReadOnlyList<string> channels)
    {
        var epochs = channels.Select(channel => NewEpoch(index, EpochKind.Messages, channel)).ToList();
        await AddEpochsAsync(entry, epochs);
        await BatchDeliveriesAsync(entry, async () =>
        {
            foreach (var epoch in epochs)
                foreach (var reader in state.Members.Keys.Where(u => state.CanView(u, epoch.Channel)).ToList())
                    await GrantAsync(entry, reader, [epoch], null, false);
        });
        return epochs;
    }

    /// <summary>Add epochs and persist, atomically with the rest of the room store.</summary>
    private async Task AddEpochsAsync(RoomEntry entry, IEnumerable<EpochKey> epochs)
    {
        await _gate.WaitAsync();
        try
        {
            entry.AddEpochs(epochs, Me);
            await SaveAsync();
        }
        finally { _gate.Release(); }
    }

    private async Task<bool> ReheadAsync(RoomEntry entry, bool leaving = false)
    {
        var state = entry.State;
        if (state is null || Latest(entry, EpochKind.State) is not { } stateEpoch) return false;
        await entry.HeaderTurn.WaitAsync();
        try
        {
            if (entry.Header is not { } current) return false;
            SigningKeyPair? key = null;
            uint tier = 0;
            foreach (var control in current.Controls)
            {
                var owned = entry.ControlKeyFor(control.Key);
                if (owned is null) continue;
                // The key is the first control in header order that this side owns, and the new
                // head is signed at that control's tier.
                key = owned;                 // disposed after this turn's head is out
                tier = control.Tier;
                break;
            }
            if (key is null) return false;
            using (key)
            {
                // Reuse the write key this side can derive, and move to the newest group-state
                // epoch only if it ranks above the epoch behind the current key. If the current
                // key matches no epoch held here, the key is carried over unchanged.
                var sealed_ = StateEpochOf(entry, current.WriteKey);
                var writeKey = sealed_ is not null && IsNewer(stateEpoch, sealed_) ? WritePublicKey(entry.Id, stateEpoch) : current.WriteKey;
                var controls = ControlsFor(current, state, tier, leaving ? Me : null);
                // Nothing is posted when neither the write key nor the controls would change, or
                // when no control would remain.
                if (writeKey == current.WriteKey && controls.SequenceEqual(current.Controls) || controls.Count == 0) return false;
                ObjectHeader header;
                // If the header refuses the key, write key or controls, the rehead is dropped and
                // nothing is posted or saved.
                try { header = current.Next(key, writeKey, controls); }
                catch (ArgumentException) { return false; }
                await PostHeaderAsync(entry, header);
            }
        }
        finally { entry.HeaderTurn.Release(); }
        // Saving happens only after the header turn is released, so the header turn and the store
        // gate are never held together.
        await _gate.WaitAsync();
        try { await SaveAsync(); }
        finally { _gate.Release(); }
        return true;
    }

    /// <summary>The next head's controls: carried ones below the signing tier, plus each remaining holder's key, in header order.</summary>
    private static List<ControlEntry> ControlsFor(ObjectHeader current, RoomState state, uint tier, UserId? leaving = null)
    {
        // Controls below the signing tier cannot be changed by this signer and are carried over
        // unchanged.
        var controls = current.Controls.Where(c => c.Tier < tier).ToList();
        var used = controls.Select(c => c.Key).ToHashSet();

        foreach (var holder in state.ControlHolders.Where(u => u != leaving))
        {
            // The header is capped at 32 control entries, and holders past that are dropped.
            if (controls.Count >= 32) break;
            if (!state.ControlKeys.TryGetValue(holder, out var key) || !used.Add(key)) continue;
            // A holder is skipped when its key already sits below the signing tier. Otherwise it
            // is added no lower than the signer's tier.
            if (current.Controls.Any(c => c.Tier < tier && c.Key == key)) continue;
            controls.Add(new ControlEntry(Math.Max(state.ControlTier(holder), tier), key));
        }
        return ObjectHeader.Order(controls);
    }

    /// <summary>Gives up to four control holders a control key, then reheads.</summary>
    private async Task KeepHeaderInLineAsync(RoomEntry entry, RoomState state)
    {
        if (entry.Header is null || entry.CurrentControlSeed() is null || !state.Has(Me, RoomPermissions.Kick)) return;
        foreach (var user in state.ControlHolders
            .Where(user => CanHold(state, user, state.ControlTier(user)))
            .Take(4).ToList())
        {
            // This side keeps its own current seed, while other holders get a freshly generated
            // key.
            byte[]? seed = user == Me ? entry.CurrentControlSeed() : null;
            using var key = seed is null ? SigningKeyPair.Generate() : SigningKeyPair.Import(seed);
            var newSeed = key.ExportPrivateKey();
            // The seed is stored and granted only after the ControlKeyAdded event has posted. If
            // the post fails, this holder is skipped.
            if (await PostEventAsync(entry, RoomEventKind.ControlKey, e => e with { Target = user, ControlKey = key.PublicKey }, null) is not null) continue;
            if (user == Me) entry.AddControlSeed(newSeed);
            await GrantControlAsync(entry, user, newSeed);
        }
        // Without the group-state epoch for the header's write key, the rehead cannot sign items,
        // so keys are requested first.
        if (entry.Header is { } current && StateEpochOf(entry, current.WriteKey) is null)
            await AskForWriteKeyAsync(entry);
        await ReheadAsync(entry);
    }

    /// <summary>Whether a holder is still to be given a control key by this side: one with no key
    /// announced yet, at a tier no more senior than this side's own.</summary>
    private bool CanHold(RoomState state, UserId user, uint tier) =>
        !state.ControlKeys.ContainsKey(user) && tier >= state.ControlTier(Me);

    private async Task GrantControlAsync(RoomEntry entry, UserId user, byte[]? seed)
    {
        if (Latest(entry, EpochKind.State) is { } epoch)
            await GrantAsync(entry, user, [epoch], null, false, seed);
    }

    /// <summary>The newest room-wide epoch of one kind that may still be sent with.</summary>
    private EpochKey? Latest(RoomEntry entry, EpochKind kind) =>
        entry.Epochs.Where(e => e.Kind == kind && !e.IsChannel && MaySendWith(entry, e)).OrderByDescending(e => e.Index).ThenBy(e => e.Id, ByteOrder.Instance).FirstOrDefault();

    private EpochKey? LatestOf(RoomEntry entry, string channel) =>
        entry.Epochs.Where(e => e.IsChannel && e.Channel == channel && MaySendWith(entry, e)).OrderByDescending(e => e.Index).ThenBy(e => e.Id, ByteOrder.Instance).FirstOrDefault();

    /// <summary>Only minted in the room's past, and (for a relayed key) only by a giver who could then send with it.</summary>
    private bool MaySendWith(RoomEntry entry, EpochKey epoch)
    {
        var state = entry.State;
        // minted within the room's own past
        if (epoch.Index > Math.Max(state?.Lamport ?? 0, 1)) return false;
        var giver = entry.KeyGiver(epoch);
        // A key with no recorded giver, or one this side gave itself, is accepted. A relayed key
        // counts only if its giver is still a member allowed to hold it.
        return giver is null || giver == Me || (state is not null && state.IsMember(giver) && MayHold(state, giver, epoch));
    }

    /// <summary>Runs grants with their deliveries collected into one batch, then posts the batch.</summary>
    private async Task BatchDeliveriesAsync(RoomEntry entry, Func<Task> grants)
    {
        var batch = new DeliveryBatch(entry);
        // Any outer batch is restored afterwards, so nested batching keeps working. The batch is
        // posted only if the grants complete without throwing.
        var outer = _deliveries.Value;
        _deliveries.Value = batch;
        try { await grants(); }
        finally { _deliveries.Value = outer; }
        await PostDeliveriesAsync(batch);
    }
}
