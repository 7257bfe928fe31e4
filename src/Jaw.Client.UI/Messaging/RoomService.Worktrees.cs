using System.Security.Cryptography;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.NodeApps;
using Jaw.Core.Objects;
using static Jaw.Core.Protocol.LiveMessages;
using Jaw.Core.Rooms;
using Jaw.Core.Worktrees;

namespace Jaw.Client.UI.Messaging;

/// <summary>Create, join and sync rooms.</summary>
public sealed partial class RoomService : IDisposable
{
    public Task<string?> CreateChannelAsync(SealedObjectId room, string name, ChannelKind kind = ChannelKind.Text)
        => CreateChannelAsync(room, name, kind, null, SessionMode.Room);

    public Task<string?> CreateAppChannelAsync(SealedObjectId room, string name,
        Jaw.Core.Crypto.PublicKey app, SessionMode mode)
        => CreateChannelAsync(room, name, ChannelKind.App, app ?? throw new ArgumentNullException(nameof(app)), mode);

    /// <summary>Post a new channel, with an id made from its name and kept unique within the room.</summary>
    private Task<string?> CreateChannelAsync(SealedObjectId room, string name, ChannelKind kind,
        Jaw.Core.Crypto.PublicKey? app, SessionMode mode)
    {
        // Keeps only ASCII letters, digits and '-', after lower-casing, so a name such as "Design
        // Notes!" becomes "designnotes".
        var id = new string(name.Trim().ToLowerInvariant()
            .Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());
        // A name with nothing usable left gets 8 random hex characters instead; any other id is
        // cut to 16 characters.
        id = id.Length == 0
            ? Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()
            : id[..Math.Min(id.Length, 16)];
        var state = _rooms.GetValueOrDefault(room)?.State;
        // Ids of deleted channels count as taken too, so a new channel never reuses the id of one
        // that was deleted.
        if (state is not null && (state.Channels.Any(c => c.Id == id) || state.DeletedChannels.Contains(id)))
        {
            // Two random bytes give a 5-character suffix such as "-3fa0", so the stem is cut to 11
            // characters and the id stays within 16. Only one suffix is tried, and the result
            // isn't checked again.
            var suffix = "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(2)).ToLowerInvariant();
            id = id[..Math.Min(id.Length, 16 - suffix.Length)] + suffix;
        }
        if (_rooms.GetValueOrDefault(room) is not { } entry) return Task.FromResult<string?>("Unknown room.");
        return kind != ChannelKind.Text
            ? PostEventAsync(entry, RoomEventKind.AddChannel, e => e with
            {
                Channel = id, Name = name.Trim(), ChannelKind = kind, AppKey = app, AppMode = mode
            })
            : PostEventAsync(entry, RoomEventKind.CreateChannel, e => e with { Channel = id, Name = name.Trim() });
    }

    public async Task<string?> AddWorktreeFolderAsync(SealedObjectId room, string channel, byte[] parent, string name)
    {
        return await PostWorktreeChangeAsync(room, channel,
            WorktreeChange.NewItem(WorktreeItemType.Folder, parent, (name ?? "").Trim(), null));
    }

    public async Task<string?> AddWorktreeItemAsync(SealedObjectId room, string channel, WorktreeChange create)
    {
        if (create is null || create.Op != WorktreeOp.Create) return "Not a new item.";
        return await PostWorktreeChangeAsync(room, channel, create);
    }

    public async Task<string?> AddWorktreeFileAsync(SealedObjectId room, string channel,
        byte[] parent, string name, string mimeType, byte[] data, Action<int, int>? progress = null)
    {
        return (await CreateWorktreeFileAsync(room, channel, parent, name, mimeType, data, progress)).Error;
    }

    /// <summary>Add a brand new file to the worktree: upload its content, then post the event that places it in the tree.</summary>
    public async Task<(byte[] Item, string? Error)> CreateWorktreeFileAsync(SealedObjectId room, string channel,
        byte[] parent, string name, string mimeType, byte[] data, Action<int, int>? progress = null)
    {
        // Path.GetFileName drops any directory part, so "a/b.txt" is stored as "b.txt".
        var item = Path.GetFileName((name ?? "").Trim());
        if (!WorktreeChange.IsValidName(item)) return (null, "That name can't be used.");
        var change = WorktreeChange.NewItem(WorktreeItemType.File, parent, item, null);
        // Checked before uploading, so a change that would be refused costs no upload.
        var problem = WorktreeProblem(room, channel, change);
        if (problem is not null) return (null, problem);

        var (file, uploadError) = await UploadFileAsync(item, mimeType, data, [], 0, 0, progress);
        if (file is null) return (null, uploadError);

        // The content is attached only after the upload, so the change that was checked is the one
        // posted, now with its file.
        var error = await PostWorktreeChangeAsync(room, channel, change with { Content = file });
        return error is null ? (change.Item, null) : (null, error);
    }

    /// <summary>Upload a new version of an existing file.</summary>
    public async Task<string?> UploadWorktreeVersionAsync(SealedObjectId room, string channel,
        byte[] item, string mimeType, byte[] data, Action<int, int>? progress = null)
    {
        var state = _rooms.GetValueOrDefault(room)?.State;
        // The name is used only to label the upload. An item the state can't find is labelled
        // "file".
        var name = state?.Worktree(channel)?.Item(item)?.Name ?? "file";
        // This probe is only for the permission check: it has no parent or name, and its content
        // is replaced by the uploaded file before it is posted.
        var probe = new WorktreeChange(WorktreeOp.SetContent, item, WorktreeItemType.None, [], "", Placeholder!);
        var problem = WorktreeProblem(room, channel, probe);
        if (problem is not null) return problem;

        var (file, error) = await UploadFileAsync(name, mimeType, data, [], 0, 0, progress);
        return file is null
            ? error
            : await PostWorktreeChangeAsync(room, channel, probe with { Content = file });
    }

    /// <summary>Make an old version current again.</summary>
    public async Task<string?> RestoreWorktreeVersionAsync(SealedObjectId room, string channel,
        byte[] item, FileAttachment content)
    {
        return await PostWorktreeChangeAsync(room, channel,
            new WorktreeChange(WorktreeOp.SetContent, item, WorktreeItemType.None, [], "", content));
    }

    public async Task<string?> MoveWorktreeItemAsync(SealedObjectId room, string channel,
        byte[] item, byte[] parent, string name)
    {
        return await PostWorktreeChangeAsync(room, channel,
            new WorktreeChange(WorktreeOp.Move, item, WorktreeItemType.None, parent, (name ?? "").Trim(), null));
    }

    public async Task<string?> ChangeWorktreeItemAsync(SealedObjectId room, string channel,
        byte[] item, WorktreeOp op)
    {
        // Only ops that need nothing but the item id go through here. Moves, new items and content
        // changes have their own methods.
        if (op is not (WorktreeOp.Delete or WorktreeOp.Restore))
            return "Not a simple change.";
        return await PostWorktreeChangeAsync(room, channel, WorktreeChange.Simple(op, item));
    }

    /// <summary>Whether you may make this change, without posting it.</summary>
    public bool MayChangeWorktree(SealedObjectId room, string channel, WorktreeChange change)
    {
        var state = _rooms.GetValueOrDefault(room)?.State;
        return state is not null && change.IsValid && state.MayChangeWorktree(Me, channel, change);
    }

    /// <summary>This device's key.</summary>
    public Jaw.Core.Crypto.PublicKey MyDevice => Device.DeviceKey.PublicKey;

    public bool MayEditText(SealedObjectId room, string channel, byte[] item, byte[] generation)
    {
        var state = _rooms.GetValueOrDefault(room)?.State;
        return state is not null && state.MayEditText(Me, channel, item, generation);
    }

    /// <summary>Post an edit to the room log, returning what went wrong (null on
    /// success).</summary>
    public Task<string?> PostTextEditAsync(SealedObjectId room, string channel,
        byte[] item, byte[] generation, TextEdit edit)
    {
        ArgumentNullException.ThrowIfNull(edit);
        var entry = _rooms.GetValueOrDefault(room);
        if (entry?.State is not { } state) return Task.FromResult<string?>("Unknown room.");
        // An empty edit returns success without posting anything, and this check comes before the
        // permission check.
        if (edit.IsEmpty) return Task.FromResult<string?>(null);
        if (!state.MayEditText(Me, channel, item, generation))
            return Task.FromResult<string?>("You can't edit this file now.");
        return PostEventAsync(entry, RoomEventKind.TextEdit, e => e with
        {
            Channel = channel, FileItem = item, TargetEvent = generation, TextChanges = edit
        });
    }

    /// <summary>Record a cut in a file's stream of edits.</summary>
    public Task<string?> PostTextSplitAsync(SealedObjectId room, string channel,
        byte[] item, byte[] generation, TextRef cut)
    {
        ArgumentNullException.ThrowIfNull(cut);
        var entry = _rooms.GetValueOrDefault(room);
        if (entry?.State is not { } state) return Task.FromResult<string?>("Unknown room.");
        // A cut at the very start would leave an empty first part, so it is refused.
        if (cut.IsStart) return Task.FromResult<string?>("Can't split at the start.");
        if (!state.MayEditText(Me, channel, item, generation))
            return Task.FromResult<string?>("You can't edit this file now.");
        return PostEventAsync(entry, RoomEventKind.TextSplit, e => e with
        {
            Channel = channel, FileItem = item, TargetEvent = generation, Cursor = cut
        });
    }

    /// <summary>The largest file the node accepts, in bytes — the node's own limit.
    /// 0 means none was stated.</summary>
    public async Task<long> MaxFileBytesAsync()
    {
        var limits = await _connection.GetFileLimitsAsync();
        // A negative limit from the node is reported as 0, which means no limit was stated.
        return limits is null ? 0 : Math.Max(0L, limits.MaxFileBytes);
    }

    public async Task<string?> SendLiveAsync(SealedObjectId room, string channel,
        RoomEventKind kind, Func<RoomEvent, RoomEvent> with)
    {
        ArgumentNullException.ThrowIfNull(with);
        // Live sends are limited to the kinds that HandleLiveAsync accepts; any other kind has to
        // go through the room log.
        if (kind is not (RoomEventKind.AppState or RoomEventKind.TextEdit or RoomEventKind.TextCursor or RoomEventKind.NodeAppMoment))
            return "Only typing, cursors and app changes are sent live.";
        if (!_connection.Supports("live-rooms"))
            return "Your node doesn't pass on live editing yet.";
        var entry = _rooms.GetValueOrDefault(room);
        if (entry is null || entry.State is not { } state) return "You don't have this room's keys yet.";
        // Live items are sealed with the channel epoch, because the receiver opens them only with
        // an epoch for that same channel.
        var epoch = await ChannelEpochAsync(entry, channel);
        if (epoch is null) return "You don't have this room's keys yet.";
        RoomEvent e;
        try
        {
            var draft = new RoomEvent
            {
                Room = room, Author = Me, AuthorDevice = Device.DeviceKey.PublicKey,
                Lamport = state.Lamport + 1, Prev = state.Heads, SentAt = Now(), Kind = kind, Channel = channel
            };
            e = Sign(with(draft));
        }
        catch (ArgumentException) { return "That's too long to send live."; }
        using var writeKey = entry.Header is { } header ? WriteKeyOf(entry, header) : null;
        // When the room has a header, a write key is required, so sending stops if this device
        // doesn't hold the current one.
        if (entry.Header is not null && writeKey is null) return "You don't have this room's current keys yet.";
        var item = RoomSeal.Seal(e, epoch, false, writeKey is not null, writeKey).Encode();
        // 4096 is the size limit for a sealed live item, checked after encoding.
        if (item.Length > 4096) return "Too large to send live.";
        var reply = await _connection.PostLiveAsync(room, item);
        return reply.Ok ? null : reply.Message;
    }

    /// <summary>A live event from another member, already opened, for the app
    /// that's showing the room, with the room it belongs to.</summary>
    public event Action<SealedObjectId, RoomEvent>? LiveReceived;

    /// <summary>
    /// Fire-and-forget: the task isn't awaited, so only FormatException is caught, inside
    /// HandleLiveAsync.
    /// </summary>
    private void OnLivePushed(Live live) => HandleLiveAsync(live);

    private async Task HandleLiveAsync(Live live)
    {
        try
        {
            if (_rooms.GetValueOrDefault(live.Room)?.State is not { } state) return;
            var item = SealedItem.Decode(live.Item);
            // Refuses an item whose sealed room doesn't match the room it was pushed for.
            if (item.Room != live.Room) return;
            // Only a channel epoch opens a live item, and only for its own channel.
            var epoch = _rooms.GetValueOrDefault(live.Room)!.Epochs
                .FirstOrDefault(h => h.Id.AsSpan().SequenceEqual(item.EpochId));
            if (epoch is null || !epoch.IsChannel
                || !RoomSeal.TryOpen(item, epoch, out var e)
                || e.Channel != epoch.Channel) return;
            if (e.Kind is not (RoomEventKind.AppState or RoomEventKind.TextEdit or RoomEventKind.TextCursor or RoomEventKind.NodeAppMoment)) return;
            // Our own, mirrored back.
            if (e.Author == Me && e.AuthorDevice == Device.DeviceKey.PublicKey) return;
            // A cursor or an app's moment needs only view rights. An edit needs edit rights on that
            // generation. An app change needs view rights and a file item that exists in the worktree.
            var allowed = e.Kind is RoomEventKind.TextCursor or RoomEventKind.NodeAppMoment
                ? state.CanView(e.Author, e.Channel)
                : e.Kind == RoomEventKind.TextEdit
                    // Keystrokes only matter from someone allowed to change this file.
                    ? state.MayEditText(e.Author, e.Channel, e.FileItem, e.TargetEvent)
                    : state.CanView(e.Author, e.Channel) && state.Worktree(e.Channel)?.Item(e.FileItem) is not null;
            // The device has to belong to the claimed author, so a signed event from another
            // person's device isn't passed on as theirs.
            if (allowed && await DeviceBelongsAsync(e.Author, e.AuthorDevice))
                LiveReceived?.Invoke(live.Room, e);
        }
        catch (FormatException) { }
    }

    /// <summary>Why a worktree change can't be made, or null if it can.</summary>
    private string? WorktreeProblem(SealedObjectId room, string channel, WorktreeChange change)
    {
        if (_rooms.GetValueOrDefault(room)?.State is not { } state) return "Unknown room.";
        if (state.Worktree(channel) is null) return "That channel isn't a worktree.";
        if (!change.IsValid) return "That name can't be used.";
        return state.MayChangeWorktree(Me, channel, change) ? null : "You can't make that change here.";
    }

    private Task<string?> PostWorktreeChangeAsync(SealedObjectId room, string channel, WorktreeChange change)
    {
        var problem = WorktreeProblem(room, channel, change);
        // A null problem means the room was found, so indexing _rooms directly can't miss here.
        return problem is not null ? Task.FromResult<string?>(problem)
            : PostEventAsync(_rooms[room], RoomEventKind.WorktreeChange, e => e with { Channel = channel, Change = change });
    }

    /// <summary>Stop a removal that's on its way. Only an owner senior to the one
    /// removing may do it.</summary>
    public async Task<string?> CancelOwnerRemovalAsync(SealedObjectId room, byte[] removalId)
    {
        ArgumentNullException.ThrowIfNull(removalId);
        var entry = _rooms.GetValueOrDefault(room);
        // Only a device holding the identity key can sign an ownership change.
        if (entry?.State is not { } state
            || (_identity.Device?.IdentityKey) is not { } master)
            return "Cancel it from your main device.";
        var removal = state.Removal(removalId);
        if (removal is null || removal.Cancelled || !state.Senior(Me, removal.Record.Author))
            return "Only owners senior to the one removing can cancel this.";
        var error = await PostOwnershipAsync(entry, state, master, OwnershipChange.Cancel, removal.Record.Target, removalId);
        // A post without an error may still not have taken effect, so the refreshed state is
        // checked to see if it now shows the removal as cancelled.
        return error ?? (entry.State?.Removal(removalId)?.Cancelled == true ? null : "You can't cancel that.");
    }

    /// <summary>Carry out the removals whose delay has run out.</summary>
    private async Task EnactDueRemovalsAsync(RoomEntry entry, RoomState state)
    {
        // Only an owner holding the main key may enact a removal.
        if (!state.IsOwner(Me) || _identity.Device?.IdentityKey is not { } master) return;
        // ToList takes a copy, because posting in the loop can replace entry.State.
        foreach (var (pending, _) in state.PendingRemovals.Where(p => p.Item2 <= DateTimeOffset.UtcNow).ToList())
        {
            // entry.State is read again on every pass, so each check sees the effect of enactments
            // already posted.
            if (entry.State is not { } current) continue;
            // Only when both are still owners: if the target isn't, that enacting
            // has already happened; if the author isn't, the request shouldn't count.
            if (!current.Owners.Contains(pending.Author) || !current.Owners.Contains(pending.Target)) continue;
            await PostOwnershipAsync(entry, current, master, OwnershipChange.Enact, pending.Target, pending.Id);
        }
    }

    /// <summary>Fold the log so far into a snapshot once a day has passed and
    /// enough changes have built up, or at once when forced. Owners only.</summary>
    private async Task SnapshotIfDueAsync(RoomEntry entry, RoomState state, bool force = false)
    {
        if (!state.IsOwner(Me) || _identity.Device?.IdentityKey is not { } master || !_connection.Supports("room-owners")) return;
        // Counts only state-changing events newer than the last snapshot's Lamport value, not
        // counting snapshots themselves. With no snapshot yet, every such event counts.
        var since = state.LastSnapshot?.Item2 ?? 0;
        var recent = entry.Events.Values.Count(e => e.Lamport > since
            && RoomSeal.IsStateKind(e.Kind) && e.Kind != RoomEventKind.Snapshot);
        // Due when there is no snapshot yet, or when at least a day has passed since the last
        // one's time in milliseconds.
        bool due = state.LastSnapshot is not { Item4: var at } || DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(at) >= TimeSpan.FromDays(1);
        if (!force && (!due || recent < SnapshotAfterChanges)) return;

        // Built under the lock, so the state doesn't change underneath the parts being made.
        await _gate.WaitAsync();
        IReadOnlyList<RoomEvent> parts;
        try
        {
            // Uses the newest state held, because it may have moved on since the caller read it.
            var latest = entry.State ?? state;
            var draft = new RoomEvent
            {
                Room = entry.Id, Author = Me, AuthorDevice = Device.DeviceKey.PublicKey,
                Lamport = latest.Lamport + 1, Prev = latest.Heads, SentAt = Now(),
                Kind = RoomEventKind.Snapshot
            };
            try
            {
                parts = RoomState.Snapshot(draft, latest.CaptureSnapshot(), Device.DeviceKey);
            }
            catch (ArgumentException)
            {
                return; // too much to fold; it stays as it is
            }
            // The parts are applied and saved locally before being posted, which is why the lock
            // is held only up to here.
            foreach (var part in parts) AddVerified(entry, part);
            await SaveAsync();
        }
        finally
        {
            _gate.Release();
        }

        foreach (var part in parts)
        {
            // If a part fails to post, the ownership record isn't published and nothing is purged,
            // so history is never lost on a partial post.
            if (await PostAsync(entry, part) is not null) return; // stop at the first part that fails
        }
        // Record the snapshot with the owners, then purge what it covers.
        var signature = RoomOwnershipRecord.Sign(new RoomOwnershipRecord
        {
            Room = entry.Id, Creator = state.Creator, Nonce = state.CreationNonce,
            Change = OwnershipChange.Snapshot, Author = Me, Target = Me,
            Ref = parts[0].SnapshotId, At = Now()
        }, master);
        // The record points at the first part's SnapshotId. Purging comes after publishing, so
        // covered events are removed only once the snapshot is recorded.
        await _connection.PublishRoomOwnershipAsync(signature);
        await PurgeCoveredStateAsync(entry);
    }
}
