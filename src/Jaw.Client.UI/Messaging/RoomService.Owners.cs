using System.Runtime.CompilerServices;
using Jaw.Client.UI.Identity;
using Jaw.Core.Crypto;
using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;
using Jaw.Core.Worktrees;

namespace Jaw.Client.UI.Messaging;

public sealed partial class RoomService : IDisposable
{
    /// <summary>Makes a member one of the room's owners.</summary>
    public async Task<string?> AppointOwnerAsync(SealedObjectId room, UserId user)
    {
        (RoomEntry entry, RoomState state, SigningKeyPair pair)? setup = OwnershipSetup(room);
        if (setup is not { } s) return "Only the room's owners can do that, from their main device.";
        if (s.state.IsOwner(user)) return "They're already an owner.";
        if (!s.state.IsMember(user)) return "They aren't in this room.";
        string? error = await PostOwnershipAsync(s.entry, s.state, s.pair, OwnershipChange.Grant, user);
        // As with removals, the state after posting tells whether the room took it.
        return error ?? (s.entry.State is { } after && after.IsOwner(user) ? null : "You can't make them an owner.");
    }

    /// <summary>Asks the room to take someone else off the owners list. Stepping yourself down goes through <see cref="StepDownAsync"/> instead.</summary>
    public async Task<string?> RemoveOwnerAsync(SealedObjectId room, UserId owner)
    {
        (RoomEntry entry, RoomState state, SigningKeyPair pair)? setup = OwnershipSetup(room);
        if (setup is not { } s) return "Only the room's owners can do that, from their main device.";
        RoomEntry entry = s.entry;
        RoomState state = s.state;
        SigningKeyPair pair = s.pair;

        // Self-removal is refused here so stepping down keeps its own only-owner check.
        if (owner == Me || !state.Owners.Contains(owner)) return owner == Me ? "To give up ownership, step down instead." : "They aren't an owner.";
        // The owner's appointees go along with the removal request.
        string? error = await PostOwnershipAsync(entry, state, pair, OwnershipChange.Remove, owner, null, AppointeesOf(state, owner));
        // A successful post only counts if the updated state now shows a pending removal for that
        // owner; otherwise the room declined it.
        return error ?? (entry.State is { } after && after.PendingRemovals.Any(r => r.Record.Target == owner) ? null : "You can't remove them.");
    }

    /// <summary>Steps down from ownership — only ever to yourself, and never when that would leave nobody able to tend the room.</summary>
    public async Task<string?> StepDownAsync(SealedObjectId room)
    {
        (RoomEntry entry, RoomState state, SigningKeyPair pair)? setup = OwnershipSetup(room);
        if (setup is not { } s) return "Only the room's owners can do that, from their main device.";
        RoomEntry entry = s.entry;
        RoomState state = s.state;
        SigningKeyPair pair = s.pair;
        // One owner must remain, so the last owner cannot step down.
        if (state.Owners.Count <= 1) return "You're the only owner: appoint another before stepping down.";
        string? error = await PostOwnershipAsync(entry, state, pair, OwnershipChange.StepDown, Me, null, AppointeesOf(state, Me));
        // Success is judged from the state after posting: Me must have left the owners list.
        return error ?? (entry.State is { } after && !after.Owners.Contains(Me) ? null : "You can't step down right now.");
    }

    /// <summary>Snapshots a channel's worktree if the room has changed enough to be worth it.
    ///
    /// The coverage is the frontier, not the log, and the blobs ride along in the uploaded snapshot. Only a device allowed to manage
    /// the channel's worktree writes one, and only while the room's basis is still the last snapshot this device counted.</summary>
    private async Task TendWorktreeAsync(RoomEntry entry, string channel)
    {
        if (entry.State is not { } state || !state.Has(Me, RoomPermissions.ManageFiles, channel)) return;
        if (state.Worktree(channel) is not { Count: > 0 } worktree) return;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        IReadOnlyList<RoomEvent> snapshots = state.WorktreeSnapshots(channel);
        // The newest snapshot that counts is this device's reference point.
        RoomEvent? counted = snapshots.LastOrDefault(e => state.Standing(channel, e).Counts);
        RoomEvent? newest = snapshots.Count > 0 ? snapshots[^1] : null;
        IReadOnlyList<WorktreeLogEntry> log = state.WorktreeLog(channel);
        // Once a counted snapshot exists, a new one may only build on it: if the room's current
        // basis is missing or is some other event, this device stands aside rather than fork the
        // chain.
        if (counted is not null && (state.WorktreeBase(channel) is not { } basis || !basis.Id.AsSpan().SequenceEqual(counted.Id))) return;
        // SnapshotSpacing is a hard floor between any two snapshots, whoever wrote them, checked
        // before the timing rules below.
        if (newest is not null && now - SentTime(newest) < RoomState.SnapshotSpacing) return;
        bool earned;
        // A newer snapshot from someone else holds off ours until SnapshotEvery has passed since
        // it, so devices don't pile snapshots on top of each other.
        if (newest is not null && !ReferenceEquals(newest, counted) && now - SentTime(newest) < SnapshotEvery)
            earned = false;
        else if (counted is null)
            earned = log.Count > 0 && now - SentTime(log[0].Event) >= FirstSnapshotAfter;
        else
            earned = log.Any(e => e.Event != counted) && now - SentTime(counted) >= SnapshotEvery
                || now - SentTime(counted) >= KeepAliveAfter;
        if (!earned) return;
        if (await ExportAsync(worktree) is not { } data) return;
        List<WorktreeSnapshotItem> items = [];
        // Items whose current content was sent at least KeepAliveAfter ago are refreshed through
        // KeepAliveAsync; if that yields null the old content is kept.
        foreach (WorktreeSnapshotItem item in data.Items)
            items.Add(item.Current is { } current && now - DateTimeOffset.FromUnixTimeMilliseconds(current.SentAt) >= KeepAliveAfter
                ? item with { Current = current with { Content = await KeepAliveAsync(current.Content) ?? current.Content } }
                : item);
        data = new WorktreeSnapshotData(items);
        (FileAttachment? file, _) = await UploadFileAsync("worktree-snapshot", "application/octet-stream",
            data.Encode(false), [], 0, 0, null);
        if (file is null) return; // Nothing durable went up; the room still carries the events it always carried.
        var coverage = state.WorktreeFrontier(channel);
        await PostEventAsync(entry, RoomEventKind.WorktreeSnapshot, e => e with
        {
            Channel = channel, SnapshotFile = file, DataHash = data.Hash(), Coverage = [.. coverage]
        });
    }

    /// <summary>Renames a channel and sets its topic, which anyone reading the room can see.</summary>
    public async Task<string?> AddChannelAsync(SealedObjectId room, string channel, string name, string topic)
    {
        if (!_rooms.TryGetValue(room, out RoomEntry? entry)) return "Unknown room.";
        // Null name or topic is treated as empty before trimming, so an all-space name fails the
        // empty check.
        name = (name ?? "").Trim();
        topic = (topic ?? "").Trim();
        if (name.Length > 64 || name.Length is 0 || topic.Length > 256)
            return "A channel needs a name (up to 64 characters); topics are up to 256.";
        string? error = await PostEventAsync(entry, RoomEventKind.UpdateChannel, e => e with { Channel = channel, Name = name, Topic = topic });
        // The result is confirmed by reading the channel back; any mismatch in name or topic means
        // the room did not accept the change.
        return error ?? (entry.State?.Channels.FirstOrDefault(c => c.Id == channel) is { } c && c.Name == name && c.Topic == topic ? null : "You can't change that channel.");
    }

    /// <summary>Takes every grant and state bundle that has arrived for us. Badly formed or not for its room → skipped.
    /// True when at least one grant was taken.</summary>
    public async Task<bool> TakeDeliveryAsync()
    {
        bool tookGrant = false;
        while (_arrived.TryDequeue(out var arrived))
        {
            (RoomEntry entry, RoomEvent evt) = arrived;
            PublicKey key = Device!.DeviceKey.PublicKey;
            if (!SealedCopies.TryOpenDelivery(evt, Device.Encryption, key, out DeliveryKind kind, out byte[] content)) continue;
            switch (kind)
            {
                case DeliveryKind.KeyGrant:
                {
                    // A grant is only taken when it names this entry's room and its granter and
                    // device match the event's author, so one author cannot deliver another's
                    // grant.
                    if (!RoomKeyGrant.TryDecodeSigned(content, key, out RoomKeyGrant grant)
                        || grant.Room != entry.Id || grant.Granter != evt.Author || grant.GranterDevice != evt.AuthorDevice)
                        continue;
                    await TakeGrantAsync(grant);
                    tookGrant = true;
                    break;
                }
                case DeliveryKind.StateBundle:
                {
                    // State bundles pass the same room and author checks as grants.
                    if (!RoomStateBundle.TryDecodeSigned(content, key, out RoomStateBundle bundle)
                        || bundle.Room != entry.Id || bundle.Granter != evt.Author || bundle.GranterDevice != evt.AuthorDevice)
                        continue;
                    await TakeStateBundleAsync(bundle);
                    break;
                }
            }
        }
        return tookGrant;
    }

    /// <summary>Takes a history request or answer addressed to us, if it is one. Anything for another room is
    /// recognised but left alone.</summary>
    public async Task<bool> TakeHistoryAsync(RoomEntry entry, byte[] content)
    {
        LocalDevice? device = Device;
        if (device is null) return false;
        PublicKey key = device.DeviceKey.PublicKey;
        if (RoomHistoryRequest.TryDecodeSigned(content, key, out RoomHistoryRequest request))
        {
            if (request.Room == entry.Id) await TakeHistoryRequestAsync(device, request);
            // A request for another room still returns true, so the caller treats it as handled
            // rather than as other content.
            return true;
        }
        if (RoomHistoryAnswer.TryDecodeSigned(content, key, out RoomHistoryAnswer answer))
        {
            if (answer.Room == entry.Id) await TakeHistoryAnswerAsync(answer);
            return true;
        }
        return false;
    }
}
