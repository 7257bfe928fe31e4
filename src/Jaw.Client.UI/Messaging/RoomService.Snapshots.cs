namespace Jaw.Client.UI.Messaging;

using Jaw.Client.UI.Network;
using Jaw.Client.UI.Worktrees;
using Jaw.Core.Crypto;
using Jaw.Core.Encoding;
using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Records;
using Jaw.Core.Rooms;
using Jaw.Core.Worktrees;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public sealed partial class RoomService : IDisposable
{
    // Loads the payloads of the latest snapshots of each maintained channel and checks each against
    // its hash. A failed load is retried after RetryLoad. Payloads no longer wanted are dropped, and
    // the room state is rebuilt once any new payload arrived.
    private async Task LoadSnapshotsAsync(RoomEntry entry, RoomState state)
    {
        var loaded = false;
        HashSet<string> wanted = new(StringComparer.Ordinal);
        foreach (var c in entry.Maintained.Keys)
            foreach (var snapshot in state.WorktreeSnapshots(c).TakeLast(SnapshotsLoaded))
            {
                var hex = Convert.ToHexString(snapshot.Id);
                wanted.Add(hex);
                if (entry.WorktreeData.ContainsKey(hex))
                    continue;
                if (entry.SnapshotLoading.TryGetValue(hex, out var attempted)
                    && DateTimeOffset.UtcNow - attempted < RetryLoad)
                    continue;
                // TryAdd covers a first attempt; TryUpdate only succeeds if the stored time is
                // still the one read above, so of two passes racing on the same stale entry only
                // one proceeds.
                if (!entry.SnapshotLoading.TryAdd(hex, DateTimeOffset.UtcNow)
                    && !entry.SnapshotLoading.TryUpdate(hex, DateTimeOffset.UtcNow, attempted))
                    continue; // claimed by a concurrent pass
                try
                {
                    var bytes = await GetFileAsync(snapshot.SnapshotFile);
                    if (bytes is null) continue;
                    var data = WorktreeSnapshotData.Decode(bytes); // forged objects don't kill the rest
                    // Data whose hash doesn't match the snapshot's is never stored; its loading
                    // time stays recorded, so it is retried only after RetryLoad.
                    if (!data.Hash().SequenceEqual(snapshot.DataHash)) continue;
                    entry.WorktreeData[hex] = data;
                    // Clearing the claim only on success keeps failed loads throttled by their
                    // attempt time.
                    entry.SnapshotLoading.TryRemove(hex, out _);
                    loaded = true;
                }
                catch (FormatException) { }
            }
        // Only the last three snapshots of each maintained channel are kept; anything else loaded
        // earlier is dropped here, even when nothing new arrived.
        foreach (var stale in entry.WorktreeData.Keys.Where(k => !wanted.Contains(k)).ToList())
            entry.WorktreeData.TryRemove(stale, out _);
        if (loaded)
        {
            // The rebuild runs under the processing gate so it doesn't interleave with other event
            // handling that replaces entry.State.
            await _processing.WaitAsync();
            try
            {
                entry.State = RoomState.Build(entry.Id, entry.Events.Values, entry.NodeOwners,
                    e => entry.WorktreeData.GetValueOrDefault(Convert.ToHexString(e.Id)));
            }
            finally { _processing.Release(); }
            Changed?.Invoke();
        }
    }

    // Replays each snapshot of the channel that another member published, starting from the latest
    // earlier snapshot that counts, exports the result and posts whether its hash matches the snapshot's.
    private async Task CheckSnapshotsAsync(RoomEntry entry, string channel)
    {
        var state = entry.State; if (state is null) return;
        var snapshots = state.WorktreeSnapshots(channel);
        for (var i = 0; i < snapshots.Count; i++)
        {
            var target = snapshots[i];
            if (target.Author == Me
                || state.SnapshotChecks(channel).Any(c => c.Author == Me
                    && c.TargetEvent.AsSpan().SequenceEqual(target.Id)))
                continue; // own snapshots and ones already checked
            if (!entry.WorktreeData.ContainsKey(Convert.ToHexString(target.Id))) continue; // wait for the data
            // The latest earlier snapshot that counts is the base of the replay.
            var previous = snapshots.Take(i).LastOrDefault(s => state.Standing(channel, s).Counts);
            WorktreeSnapshotData? seed = null;
            if (previous is not null && !entry.WorktreeData.TryGetValue(Convert.ToHexString(previous.Id), out seed))
                continue; // wait for that one's data
            if (MightBeMissing(entry, state, channel, target, previous)) continue; // gossip still ahead
            // Only log entries the target covers and the base doesn't are replayed on top of the
            // base's data.
            var tree = Worktree.Replay(seed,
                state.WorktreeLog(channel),
                e => RoomState.Covers(target.Coverage, e) && (previous is null || !RoomState.Covers(previous.Coverage, e)));
            if (tree is null) continue;
            var exported = await ExportAsync(tree);
            if (exported is null) continue; // a text isn't available
            // The check is posted whether it matches or not, so a mismatch is reported too.
            var ok = exported.Hash().SequenceEqual(target.DataHash);
            await PostEventAsync(entry, RoomEventKind.SnapshotCheck,
                e => e with { Channel = channel, TargetEvent = target.Id, CheckOk = ok });
        }
    }

    // Whether events the replay needs may not have arrived yet: the state started from a snapshot
    // and there's no earlier one, an event since the base's coverage has a predecessor that's
    // missing, or an entry the target covers beyond the base isn't in the log.
    private static bool MightBeMissing(RoomEntry entry, RoomState state, string channel,
        RoomEvent target, RoomEvent? previous)
    {
        if (previous is null && state.StartedFromSnapshot) return true; // a later root's catch-up may be unseen
        // Events from the lowest counter in the base's coverage onward are examined; with no base
        // or an empty coverage that is every event.
        var from = previous?.Coverage.Select(c => c.Answer).DefaultIfEmpty(0UL).Min() ?? 0UL;
        if (entry.Events.Values.Any(e => e.Lamport >= from
            && e.Prev.Any(p => !entry.Events.ContainsKey(Convert.ToHexString(p))))) return true;
        var log = state.WorktreeLog(channel);
        // Each coverage entry new to the target must match a log entry by author device and
        // Lamport counter, or the replay would run on an incomplete log.
        return target.Coverage.Any(c => (previous is null || !previous.Coverage.Contains(c))
            && !log.Any(l => l.Event.AuthorDevice == c.Device && l.Event.Lamport == c.Answer));
    }

    // Exports the replayed tree, loading the current text of each edited item that has no text base.
    // Null when a text can't be loaded or decoded, or doesn't fit its item.
    private async Task<WorktreeSnapshotData?> ExportAsync(Worktree tree)
    {
        Dictionary<string, string> texts = new(StringComparer.Ordinal);
        // Items with a text base are built from it; only edited items without one need their
        // current stored text.
        foreach (var item in tree.Items.Where(i => i.TextEdits.Count > 0 && i.TextBase is null && i.Current is not null))
        {
            var t = await GetFileAsync(item.Current!.Content);
            if (t is null) return null;
            // Strict decoding makes invalid UTF-8 fail the whole export instead of being replaced;
            // a leading byte order mark is removed.
            try { texts[item.Hex] = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(t).TrimStart('\uFEFF'); }
            catch (DecoderFallbackException) { return null; }
        }
        // Items without a loaded text are built from an empty string.
        try { return tree.Export(i => PartedText.Build(texts.GetValueOrDefault(i.Hex) ?? "", i)); }
        catch (ArgumentException) { return null; } // a text doesn't fit its item
    }

    public Task<string?> NameVersionAsync(SealedObjectId room, string channel, byte[] item,
        byte[] target, string name)
    {
        var trimmed = (name ?? "").Trim();
        var entry = _rooms.GetValueOrDefault(room);
        var state = entry?.State;
        if (state is null) return Task.FromResult<string?>("Unknown room.");
        // The length is checked after trimming, so a name of only spaces is rejected.
        if (trimmed.Length is 0 or > 64)
            return Task.FromResult<string?>("Names are 1 to 64 characters.");
        // The worktree decides whether a label is accepted, given the author's channel
        // administration and delivery-state permissions.
        var tree = state.Worktree(channel);
        if (tree is null || !tree.AcceptsLabel(item,
                state.Has(Me, RoomPermissions.EditFiles, channel),
                state.Has(Me, RoomPermissions.ManageFiles, channel)))
            return Task.FromResult<string?>("You can't name versions of this file.");
        // Null from the returned task means the label was posted; otherwise it holds the message
        // to show.
        return PostEventAsync(entry!, RoomEventKind.VersionLabel,
            e => e with { Channel = channel, FileItem = item, TargetEvent = target, Name = trimmed });
    }

    // Restoring an earlier text is an ordinary text change.
    public Task<string?> RestoreTextAsync(SealedObjectId room, string channel, byte[] item, string text) =>
        SetTextAsync(room, channel, item, text);

    public async Task<string?> SetTextAsync(SealedObjectId room, string channel, byte[] item, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var entry = _rooms.GetValueOrDefault(room);
        var file = entry?.State?.Worktree(channel)?.Item(item);
        if (file is null) return "Unknown file.";
        // The generation is checked here and passed with each edit, tying the edits to the
        // generation they were made against.
        if (!MayEditText(room, channel, item, file.Generation)) return "You can't edit this file.";
        // The edits are made against the item's current base text.
        var now = await LiveTextSession.LoadBaseAsync(this, file);
        if (now is null) return "This file's text isn't available right now.";
        var document = PartedText.Build(now, file);
        // A fresh session and replica per change, so handles made here don't collide with another
        // session's.
        var session = TextEdit.NewSession();
        var replica = TextEdit.ReplicaOf(MyDevice.Bytes, session);
        var changes = TextChanges(document, text, replica, session);
        // Null from TextChanges means an insertion couldn't be placed in the document.
        if (changes is null) return "That's too long to edit live.";
        foreach (var w in LiveTextSession.Merge(changes, replica))
        {
            // Edits are posted in order and stop at the first error; those already posted stay.
            var error = await PostTextEditAsync(room, channel, item, file.Generation, w);
            if (error is not null) return error;
        }
        return null;
    }

    // Turns a plain-text change into text edits on the visible characters: for each changed run of
    // lines, the characters between the common prefix and suffix are deleted and the new ones are
    // inserted after the character before them, both in chunks. Null when an insertion can't be placed.
    internal static List<TextEdit>? TextChanges(PartedText doc, string text, byte[] me, byte[] session)
    {
        var now = doc.Text;
        var visible = doc.VisibleHandles();
        // Offset of each line's start.
        List<int> lineStarts = [0];
        for (var i = 0; i < now.Length; i++) if (now[i] == '\n') lineStarts.Add(i + 1);
        // A line index past the last line maps to the end of the text, so a hunk reaching the end
        // is handled.
        int Offset(int line) => line < lineStarts.Count ? lineStarts[line] : now.Length;
        List<TextEdit> edits = [];
        foreach (var hunk in LineDiff.Diff(now, text))
        {
            var start = Offset(hunk.Start);
            var end = Offset(hunk.Start + hunk.Length);
            var to = string.Concat(hunk.Lines);
            var prefix = 0;
            while (start + prefix < end && prefix < to.Length && now[start + prefix] == to[prefix]) prefix++;
            var suffix = 0;
            while (end - suffix > start + prefix && to.Length - suffix > prefix
                && now[end - 1 - suffix] == to[^(suffix + 1)]) suffix++;
            // Visible handles are indexed by character offset in the current text.
            var removing = visible[(start + prefix)..(end - suffix)];
            // Deletions go out in chunks of at most 256 handles, e.g. 600 removed characters make
            // edits of 256, 256 and 88.
            for (var offset = 0; offset < removing.Length; offset += 256)
                edits.Add(doc.DeleteHandles(removing[offset..Math.Min(removing.Length, offset + 256)], session));
            // Zero anchors an insertion at the start of the document.
            var anchor = start + prefix == 0 ? 0 : visible[start + prefix - 1];
            var inserted = to[prefix..^suffix];
            // Insertions are chunked by 8000 characters; each chunk is anchored after the last
            // handle of the previous one so their order is kept.
            for (var offset = 0; offset < inserted.Length; offset += 8000)
            {
                var chunk = doc.InsertAfter(anchor, inserted[offset..Math.Min(inserted.Length, offset + 8000)],
                    me, session, out var placed);
                if (placed.Length == 0) return null; // nothing could be placed
                edits.Add(chunk);
                // Only chunks that placed something reach here, so placed[^1] exists.
                anchor = placed[^1];
            }
        }
        return edits;
    }

    // Re-encrypts a file's content, stores the new pieces through the home node and records the
    // home node as the file's latest host.
    private async Task<FileAttachment?> KeepAliveAsync(FileAttachment file)
    {
        var content = await GetFileAsync(file);
        if (content is null) return null;
        IReadOnlyList<byte[]> extended;
        // A content the file can't be encrypted again for yields null, leaving the file unchanged.
        try { extended = file.EncryptAgain(content); }
        catch (ArgumentException) { return null; }
        foreach (var segment in extended)
            if (!(await _connection!.PutPieceAsync(content.Length, segment)).Ok) return null;
        // The home node goes last; only the latest four hosts are kept.
        var home = _connection!.Node;
        // Without a home node the hosts are kept as they are; otherwise a duplicate home entry is
        // removed before it is appended.
        var hosts = home is null ? file.Hosts.ToList()
            : file.Hosts.Where(h => h != home.Id).Append(home.Id).TakeLast(4).ToList();
        return file with { Hosts = hosts };
    }

    private static readonly TimeSpan RequestMaxAge = TimeSpan.FromDays(2);
    private static readonly FileAttachment Placeholder =
        new("file", "", 0, new byte[32], [new byte[32]], Array.Empty<byte>(), 0, 0, Array.Empty<NodeId>());
    public static readonly TimeSpan OlderHistoryWait = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan HistoryEntryLife = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan RetryLoad = TimeSpan.FromMinutes(10);

    internal static DateTimeOffset SentTime(RoomEvent e) => DateTimeOffset.FromUnixTimeMilliseconds(e.SentAt);

    private sealed class DeliveryBatch(RoomEntry entry)
    {
        public RoomEntry Entry { get; } = entry;
        public List<(DeviceCertificate Device, DeliveryKind Kind, byte[] SignedObject)> Items { get; } = [];
        public HashSet<string> Granted { get; } = [];

        public void Add(DeviceCertificate device, DeliveryKind kind, byte[] signedObject, IEnumerable<EpochKey> epochs)
        {
            Items.Add((device, kind, signedObject));
            Granted.UnionWith(epochs.Select(e => Convert.ToHexString(e.Id)));
        }
    }

    /// <summary>
    /// Tracks responses to one history request; complete once every expected device has reported
    /// all its parts.
    /// </summary>
    private sealed class PendingHistory(SealedObjectId room, byte[] requestId)
    {
        private readonly Lock _lock = new();
        private readonly Dictionary<string, (int Parts, HashSet<int> Received)> _responders = [];
        private int _added;

        public SealedObjectId Room { get; } = room;
        public byte[] RequestId { get; } = requestId;
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public int Added { get { lock (_lock) return _added; } }
        public int Expected { get { lock (_lock) return _responders.Count; } }

        private static string Key(UserId user, PublicKey device) =>
            user?.ToString() + "/" + Convert.ToHexString(device.Bytes);

        public void Expect(UserId user, PublicKey device)
        {
            // Expecting a device again resets its progress.
            lock (_lock) _responders[Key(user, device)] = (0, new HashSet<int>());
        }

        public bool IsExpected(UserId user, PublicKey device)
        {
            lock (_lock) return _responders.ContainsKey(Key(user, device));
        }

        public void Received(UserId user, PublicKey device, int part, int parts, int added)
        {
            lock (_lock)
            {
                var key = Key(user, device);
                // Parts from devices not expected are ignored, both for counting and for Added.
                if (!_responders.TryGetValue(key, out var responder)) return;
                responder.Received.Add(part);
                // The latest reported part count wins; Received counts distinct part numbers, so
                // repeats don't complete a device early.
                _responders[key] = (parts, responder.Received);
                _added += added;
                // A device with no part yet has Parts 0 and keeps the request open. TrySetResult
                // lets later parts arrive after completion without throwing.
                if (_responders.Values.All(r => r.Parts > 0 && r.Received.Count >= r.Parts))
                    Done.TrySetResult();
            }
        }
    }

    private sealed class ByteOrder : IComparer<byte[]>
    {
        public static readonly ByteOrder Instance = new();

        /// <summary>
        /// Lexicographic byte comparison; a shorter array that is a prefix of the other sorts
        /// first.
        /// </summary>
        public int Compare(byte[]? x, byte[]? y) => x.AsSpan().SequenceCompareTo(y);
    }
}
