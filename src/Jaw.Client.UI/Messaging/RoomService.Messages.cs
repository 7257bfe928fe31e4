using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Text.Json;
using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.Crypto;
using Jaw.Core.Links;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using static Jaw.Core.Protocol.FileMessages;
using Jaw.Core.Records;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Messaging;

/// <summary>
/// Your rooms: their state, their contents and what you post into them.
/// </summary>
public sealed partial class RoomService : IDisposable
{
    /// <summary>
    /// Asks the host to drop the state items that the last two applied snapshots make obsolete.
    /// </summary>
    private async Task PurgeCoveredStateAsync(RoomEntry entry)
    {
        var applied = entry.State?.AppliedSnapshots;
        if (applied is not { Count: >= 2 })
        {
            return;
        }
        // Items are kept if either of the last two snapshots still lists them, so only state that
        // the older one covers and both have dropped is purged.
        var older = applied[^2];
        var keep = applied[^2].Parts.Concat(applied[^1].Parts).ToHashSet(StringComparer.Ordinal);
        // Create and Ownership events are never purged, because the room's identity and its chain
        // of owners must stay readable.
        var items = entry.Events.Values.Where(e => older.Covers(e) && RoomSeal.IsStateKind(e.Kind)
            && e.Kind is not (RoomEventKind.Create or RoomEventKind.Ownership) && !keep.Contains(Convert.ToHexString(e.Id)))
            .Select(e => entry.ItemOfEvent.TryGetValue(Convert.ToHexString(e.Id), out var item) ? item : null)
            .OfType<byte[]>().ToList();
        if (items.Count > 0)
        {
            await PurgeAsync(entry.Id, items);
        }
    }

    /// <summary>
    /// Asks the host to drop the items of deleted messages in a room I own.
    /// </summary>
    private async Task PurgeDeletedAsync(RoomEntry entry, RoomState state)
    {
        if (!state.IsOwner(Me) || !_connection.Supports("room-purge"))
        {
            return;
        }
        // A delete counts only once the target message is gone from state. Each pass handles at
        // most 256 items, and ids already purged or without a stored item are left out.
        var items = entry.Events.Values.Where(e => e.Kind == RoomEventKind.Delete
            && state.Message(e.TargetEvent) is null).Select(e => Convert.ToHexString(e.TargetEvent))
            .Where(id => !entry.PurgedDeleted.Contains(id) && entry.ItemOfEvent.ContainsKey(id)).Take(256).ToList();
        if (items.Count == 0)
        {
            return;
        }
        var id = entry.Id;
        var data = new List<byte[]>();
        data.AddRange(items.Select(id => entry.ItemOfEvent[id]));
        // Ids are marked purged only when the host accepts the request; on failure they are tried
        // again on a later pass.
        if (await PurgeAsync(id, [.. data]) is null)
        {
            entry.PurgedDeleted.UnionWith(items);
        }
    }

    public Task SnapshotNowAsync(SealedObjectId room)
        => _rooms.GetValueOrDefault(room) is { State: { } state } entry ? SnapshotIfDueAsync(entry, state, force: true) : Task.CompletedTask;

    /// <summary>
    /// Publishes to the host the ownership records it has not been given yet.
    /// </summary>
    private async Task ShareOwnershipAsync(RoomEntry entry, RoomState state)
    {
        var records = state.OwnershipRecords;
        // OwnershipShared counts records already published, so only the tail past that count is
        // sent; the list is copied before the awaits.
        if (!state.IsOwner(Me) || records.Count <= entry.OwnershipShared || !_connection.Supports("room-owners"))
        {
            return;
        }
        foreach (var record in records.Skip(entry.OwnershipShared).ToList())
        {
            await _connection.PublishRoomOwnershipAsync(record);
        }
        // Set only after every publish succeeds; if one throws, the whole tail is sent again next
        // time.
        entry.OwnershipShared = records.Count;
    }


    private (RoomEntry, RoomState, SigningKeyPair)? OwnershipSetup(SealedObjectId room)
    {
        if (_rooms.GetValueOrDefault(room) is not { State: { } state } entry || !state.IsOwner(Me)
            || _identity.Device?.IdentityKey is not { } master)
        {
            return null;
        }
        return (entry, state, master);
    }

    /// <summary>
    /// The ids of the latest grants by an owner that still count.
    /// </summary>
    private static IReadOnlyList<byte[]> AppointeesOf(RoomState state, UserId owner)
        => [.. state.GrantsThatCount(owner).TakeLast(64).Select(r => r.Id)];

    private async Task<string?> PostOwnershipAsync(RoomEntry entry, RoomState state, SigningKeyPair master,
        OwnershipChange change, UserId target, byte[]? reference = null, IReadOnlyList<byte[]>? keep = null)
    {
        var record = RoomOwnershipRecord.Sign(new RoomOwnershipRecord
        {
            Room = entry.Id, Creator = state.Creator, Nonce = state.CreationNonce,
            Change = change, Author = Me, Target = target, Ref = reference ?? [], Keep = keep ?? [], At = Now()
        }, master);
        // The record goes to the host only after the room event is posted, so the host never holds
        // ownership that the room has not seen.
        var error = await PostEventAsync(entry, RoomEventKind.Ownership, e => e with { OwnershipRecord = record.Encode() });
        if (error is null && _connection.Supports("room-owners"))
        {
            await _connection.PublishRoomOwnershipAsync(record);
        }
        return error;
    }

    /// <summary>
    /// Sends a file into a channel: the file is stored encrypted first, then the event is posted.
    /// </summary>
    public async Task<string?> SendFileAsync(SealedObjectId room, string channel, string caption,
        string name, string mimeType, byte[] data, byte[] thumbnail, int width, int height, Action<int, int>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (_rooms.GetValueOrDefault(room) is not { } entry)
        {
            return "Unknown room.";
        }
        var (attachment, problem) = await UploadFileAsync(name, mimeType, data, thumbnail, width, height, progress);
        return attachment is null ? problem : await PostEventAsync(entry, RoomEventKind.FileMessage, e =>
            e with { Channel = channel, Text = (caption ?? "").Trim(), Files = [attachment] });
    }

    /// <summary>
    /// Encrypts a file, stores its pieces on the node and returns the attachment that describes it.
    /// </summary>
    internal async Task<(FileAttachment? File, string? Error)> UploadFileAsync(string name, string mimeType,
        byte[] data, byte[] thumbnail, int width, int height, Action<int, int>? progress)
    {
        ArgumentNullException.ThrowIfNull(data);
        var limits = await _connection.GetFileLimitsAsync();
        if (limits is null)
        {
            return (null, "Your node doesn't accept files yet.");
        }
        if (limits.MaxFileBytes > 0 && data.LongLength > limits.MaxFileBytes)
        {
            // The limit is shown in whole megabytes, rounded down: a 5,500,000-byte limit reads as
            // 5 MB.
            return (null, $"That file is too big for your node (at most {limits.MaxFileBytes / 1048576} MB).");
        }
        // Checked after the node's own limit, so this flat 200 MB cap applies even when the node
        // allows more or sets no limit (MaxFileBytes of zero).
        if (data.LongLength > FileAttachment.MaxFileSize)
        {
            return (null, "Files can be at most 200 MB for now.");
        }
        var (key, pieces) = FileAttachment.Encrypt(data);
        // Pieces go up in order and the first failed put stops the upload; pieces already stored
        // stay on the node and no attachment is returned.
        for (var i = 0; i < pieces.Count; i++)
        {
            var reply = await _connection.PutPieceAsync(data.Length, pieces[i]);
            if (!reply.Ok)
            {
                return (null, reply.Message);
            }
            // Progress reports pieces done out of the total, e.g. (1, 4), (2, 4) and so on, after
            // each piece is accepted.
            progress?.Invoke(i + 1, pieces.Count);
        }

        // Path.GetFileName drops any directory part of the given name; an empty result falls back
        // to "file", and longer names are cut to 200 characters.
        var safe = Path.GetFileName((name ?? "").Trim());
        // The thumbnail is kept only up to 24576 bytes, otherwise an empty one is sent. The node
        // list holds the home node's id when there is one, else it is empty.
        var file = new FileAttachment(safe.Length > 0 ? safe[..Math.Min(safe.Length, FileAttachment.MaxNameLength)] : "file",
            (mimeType ?? "")[..Math.Min((mimeType ?? "").Length, FileAttachment.MaxMimeLength)], data.LongLength,
            key, [.. pieces.Select(SHA256.HashData)], thumbnail.Length <= FileAttachment.MaxThumbnailBytes ? thumbnail : [], width, height,
            [.. (_connection.Node is { } node ? [node.Id] : Array.Empty<NodeId>())]);
        // The plain bytes are kept locally under the attachment's first piece hash plus piece
        // count, so the sender can show the file without fetching it back.
        _files[FileKey(file)] = data;
        return (file, null);
    }

    /// <summary>
    /// Assumes at least one piece hash; an attachment with none would throw here.
    /// </summary>
    private static string FileKey(FileAttachment file) => $"{Convert.ToHexString(file.PieceHashes[0])}:{file.PieceHashes.Count}";

    /// <summary>
    /// Changes my own message, as long as I may still send messages in its channel.
    /// </summary>
    public Task<string?> EditAsync(SealedObjectId room, byte[] messageId, string text)
    {
        if (_rooms.GetValueOrDefault(room) is { State: { } state } entry &&
            state.Message(messageId) is { Author: var author } message && author == Me)
        {
            // Edits require SendMessages in the message's current channel, the same check CanEdit
            // makes.
            return state.Has(Me, RoomPermissions.SendMessages, message.Channel)
                ? PostEventAsync(entry, RoomEventKind.Edit, e => e with { TargetEvent = messageId, Text = (text ?? "").Trim() })
                : Task.FromResult<string?>("You don't have permission to edit your messages here.");
        }
        return Task.FromResult<string?>("You can only edit your own messages.");
    }

    /// <summary>
    /// Same authority that <see cref="EditAsync"/> checks.
    /// </summary>
    public static bool CanEdit(RoomState state, UserId me, RoomMessage message)
        => message.Author == me && state.Has(me, RoomPermissions.SendMessages, message.Channel);

    /// <summary>
    /// The author may retract a message; others may delete it when they moderate and outrank the author.
    /// </summary>
    public static bool CanDelete(RoomState state, UserId me, RoomMessage message)
        => message.Author == me ? state.Has(me, RoomPermissions.DeleteOwnMessages, message.Channel)
            : state.Has(me, RoomPermissions.ManageMessages, message.Channel) && state.Outranks(me, message.Author);

    public event Action<SealedObjectId, RoomEvent>? MessageSent;

    /// <summary>
    /// Attaches link previews to my own message, as long as each link appears in its text.
    /// </summary>
    public Task<string?> SetLinkPreviewsAsync(SealedObjectId room, byte[] messageId, IReadOnlyList<LinkPreview> links)
    {
        ArgumentNullException.ThrowIfNull(links);
        // Every preview's link must occur in the message text, so previews can't add links the
        // author never wrote.
        if (_rooms.GetValueOrDefault(room) is { State: { } state } entry &&
            state.Message(messageId) is { Author: var author, Text: var text } && author == Me &&
            LinkPreview.AllAppearIn(links, text))
        {
            return PostEventAsync(entry, RoomEventKind.LinkPreview, e => e with { TargetEvent = messageId, Links = links });
        }
        return Task.FromResult<string?>("You can only add link previews to your own messages.");
    }

    /// <summary>
    /// The link previews known for a message.
    /// </summary>
    public IReadOnlyList<LinkPreview> LinkPreviewsOf(SealedObjectId room, byte[] messageId)
        => _rooms.GetValueOrDefault(room)?.State?.Message(messageId)?.Links ?? [];

    /// <summary>
    /// Deletes a message, if I may.
    /// </summary>
    public Task<string?> DeleteAsync(SealedObjectId room, byte[] messageId)
    {
        if (_rooms.GetValueOrDefault(room) is not { State: { } state } entry ||
            state.Message(messageId) is not { } message)
        {
            return Task.FromResult<string?>("That message isn't there any more.");
        }
        return CanDelete(state, Me, message) ? DeleteAndPurgeAsync(entry, state, messageId) :
            Task.FromResult<string?>("You can't delete that message.");
    }

    /// <summary>
    /// Whether I may pin messages in a text channel.
    /// </summary>
    public bool CanPinMessages(RoomState state, string channel)
        => state.Channel(channel) is { Kind: ChannelKind.Text } && state.Has(Me, RoomPermissions.ManageMessages | RoomPermissions.ManageMessages, channel);

    /// <summary>
    /// Pins a message to a channel or unpins it.
    /// </summary>
    public async Task<string?> PinMessageAsync(SealedObjectId room, string channel, byte[] messageId, bool pinned)
    {
        ArgumentNullException.ThrowIfNull(messageId);
        if (_rooms.GetValueOrDefault(room) is not { State: { } state } entry || !CanPinMessages(state, channel))
        {
            return "You can't pin messages here.";
        }
        // Asking for the state a message is already in succeeds without posting an event.
        if (state.IsPinned(channel, messageId) == pinned)
        {
            return null;
        }
        // A message that isn't known locally may still be pinned; only a known message in another
        // channel is refused.
        if (pinned && state.Message(messageId)?.Channel is { } home && home != channel)
        {
            return "That message is in another channel.";
        }
        // The 50-pin cap applies only to pinning, so unpinning always works at the cap.
        if (pinned && state.Pins(channel).Count >= 50)
        {
            return $"A channel can have {50} pinned messages. Unpin one first.";
        }
        return await PostEventAsync(entry, RoomEventKind.PinMessage, e => e with { Channel = channel, TargetEvent = messageId, Pinned = pinned });
    }

    private async Task<string?> DeleteAndPurgeAsync(RoomEntry entry, RoomState state, byte[] messageId)
    {
        var problem = await PostEventAsync(entry, RoomEventKind.Delete, e => e with { TargetEvent = messageId });
        // Only owners can purge, so others just post the delete and leave the item on the host.
        if (problem is null && state.IsOwner(Me) && entry.ItemOfEvent.TryGetValue(Convert.ToHexString(messageId), out var itemId))
        {
            await PurgeAsync(entry.Id, [itemId]);
        }
        return problem;
    }

    /// <summary>
    /// Asks the host of this room to remove these items for good.
    /// </summary>
    public async Task<string?> PurgeAsync(SealedObjectId room, IReadOnlyCollection<byte[]> itemIds)
    {
        ArgumentNullException.ThrowIfNull(itemIds);
        if (_rooms.GetValueOrDefault(room) is not { State: { } state } entry)
        {
            return "That room isn't here.";
        }
        // A null proof stops the purge; an empty proof means a direct owner, and the claim is then
        // signed with no Owner field.
        if (!state.IsOwner(Me) || state.OwnershipProof(Me) is not { } proof)
        {
            return "Only the room's owners can remove items from its nodes.";
        }
        if (!_connection.Supports("room-purge") || (proof.Count > 0 && !_connection.Supports("room-owners")))
        {
            return "Your home node can't remove room items for you yet.";
        }
        // Batches of 256 are each signed and sent in turn; if one fails, the earlier ones stay
        // purged and the error is returned.
        foreach (var batch in itemIds.Chunk(256))
        {
            var claim = RoomPurge.Sign(new RoomPurge
            {
                Room = room, Creator = state.Creator, Nonce = state.CreationNonce, Device = Device.DeviceKey.PublicKey,
                Owner = proof.Count > 0 ? Me : null, Proof = proof, Items = batch, IssuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            }, Device.DeviceKey);
            var reply = await _connection.PurgeRoomItemsAsync(claim);
            if (!reply.Ok)
            {
                return reply.Message;
            }
            foreach (var gone in batch)
            {
                // Junk is cleared only for batches the host accepted.
                entry.Junk.TryRemove(Convert.ToHexString(gone), out _);
            }
        }
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// Takes out of the room's host anything of this room that nothing here reads.
    /// </summary>
    public Task<string?> PurgeJunkAsync(SealedObjectId room)
        => _rooms.GetValueOrDefault(room) is not { Junk.IsEmpty: false } entry
            ? Task.FromResult<string?>(null)
            : PurgeAsync(room, [.. entry.Junk.Values]);

    /// <summary>
    /// Reacts to a message with an emoji or a short word.
    /// </summary>
    public Task<string?> ReactAsync(SealedObjectId room, byte[] message, string reaction)
    {
        ArgumentNullException.ThrowIfNull(message);
        var entry = _rooms.GetValueOrDefault(room);
        if (entry == null) return Task.FromResult<string?>("Unknown room.");
        return PostEventAsync(entry, RoomEventKind.Reaction, e => e with { TargetEvent = message, Text = (reaction ?? "").Trim() });
    }

    /// <summary>
    /// Add or remove one of someone's roles.
    /// </summary>
    public Task<string?> ToggleRoleAsync(SealedObjectId room, UserId user, string role)
    {
        var roles = _rooms.GetValueOrDefault(room)?.State?.Members.GetValueOrDefault(user);
        if (roles is null)
        {
            return Task.FromResult<string?>("They're not in this room.");
        }
        // Removing a role drops every copy of it; adding builds a new list, so the stored roles
        // are left unchanged.
        var next = roles.Contains(role) ? roles.Where(r => r != role).ToList() : roles.Append(role).ToList();
        return AssignRolesAsync(room, user, next);
    }

    /// <summary>
    /// Sets someone's roles in the room.
    /// </summary>
    public async Task<string?> AssignRolesAsync(SealedObjectId room, UserId user, IReadOnlyList<string> roles)
    {
        if (_rooms.GetValueOrDefault(room) is not { } entry)
        {
            return "Unknown room.";
        }
        var error = await PostEventAsync(entry, RoomEventKind.AssignRoles, e => e with { Target = user, Roles = roles });
        // As with roles themselves, the post can be dropped when applied, so the roles read back
        // from the new state tell success from refusal.
        return error ?? (entry.State?.Members.GetValueOrDefault(user)?.SetEquals(roles) == true
            ? null
            : "You can't change their roles (theirs and the roles you give must be below your own).");
    }
}
