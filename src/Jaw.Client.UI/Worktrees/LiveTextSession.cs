using System.Text;
using System.Linq;
using System.Security.Cryptography;
using Jaw.Client.UI.Messaging;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;
using Jaw.Core.Worktrees;

namespace Jaw.Client.UI.Worktrees;

/// <summary>
/// One open text file: the shared document plus this device's unsent edits and the cursor positions
/// of everyone else working on it. Edits are sent live at short intervals and stored in the room's log
/// in batches. The editor works on a snapshot of the text it was shown; this session remembers recent
/// snapshots, so a local edit is placed relative to the text the typist actually saw, even when remote
/// edits have changed the document in the meantime.
/// </summary>
public sealed class LiveTextSession : IDisposable
{
    /// <summary>How often in-progress edits cross the room.</summary>
    public static readonly TimeSpan LiveInterval = TimeSpan.FromMilliseconds(150);
    /// <summary>How often committed edits are stored in the room's log.</summary>
    public static readonly TimeSpan StoreInterval = TimeSpan.FromSeconds(3);
    /// <summary>How long another window's cursor lingers before it's hidden.</summary>
    public static readonly TimeSpan CursorTimeout = TimeSpan.FromMinutes(1);
    /// <summary>Quiet time before a long part may be cut — someone may be typing near there.</summary>
    public static readonly TimeSpan QuietBeforeSplit = TimeSpan.FromMinutes(1);
    /// <summary>How long live edits are kept to be replayed after a rebuild.</summary>
    private static readonly TimeSpan KeepLive = TimeSpan.FromMinutes(1);

    private readonly Lock _lock = new();
    /// <summary>
    /// Each session gets its own id, so two windows on one device count as different replicas.
    /// </summary>
    private readonly byte[] _session = TextEdit.NewSession();
    private readonly RoomService _rooms;
    private readonly string _baseText; // what the document started from — rebuilds redo the split
    private readonly Dictionary<int, long[]> _snapshots = new(); // version → handles, for OT
    private readonly List<string> _applied = new(); // event ids already applied, in log order (hex)
    private readonly List<TextEdit> _unsent = new(); // not yet sent live
    private readonly List<TextEdit> _unstored = new(); // everything not yet joined into the log
    private readonly List<(TextEdit Edit, byte[] Replica, DateTimeOffset Seen)> _recentLive = new();
    private readonly byte[] _me;
    private readonly Dictionary<string, RemoteCursor> _cursors = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stop = new();

    private List<long> _shown = new(); // handles of the text the editor shows
    private int _version, _firstValidVersion; // snapshots before this one can't be rebased
    private (int Start, int End) _selection;
    private bool _cursorDirty, _disposed;
    private readonly long _maxLength; // the smaller of 16 MiB and this node's largest file
    private DateTimeOffset _lastActivity = DateTimeOffset.UtcNow;
    private DateTimeOffset _lastSplitTry = DateTimeOffset.MinValue;

    private LiveTextSession(RoomService rooms, SealedObjectId room, string channel,
        WorktreeItem file, string baseText, long maxLength)
    {
        _rooms = rooms; _baseText = baseText; _maxLength = maxLength;
        Room = room; Channel = channel; Item = file.Id; Generation = file.Generation;
        Document = PartedText.Build(baseText, file, int.MaxValue);
        // Every event already in the log at open time went into Build above, so it counts as
        // applied. Otherwise OnRoomChanged would see it as fresh and apply it a second time.
        _applied.AddRange(file.TextEdits.Select(e => Convert.ToHexString(e.Id)));
        _me = TextEdit.ReplicaOf(rooms.MyDevice.Bytes, _session);
        _rooms.LiveReceived += OnLive;
        _rooms.Changed += OnRoomChanged;
        _ = RunAsync(_stop.Token);
    }

    public SealedObjectId Room { get; }
    public string Channel { get; }
    public byte[] Item { get; }
    public byte[] Generation { get; }

    /// <summary>The shared document. Swapped for a new one if this device finds the log rearranged
    /// without one of these edits or split events — every device reaches the same document anyway.</summary>
    public PartedText Document { get; private set; }

    public string Text { get { lock (_lock) return Document.Text; } }

    /// <summary>The file changed under this session (replaced by a new generation, or deleted) —
    /// reopen it to edit the new version.</summary>
    public bool Outdated { get; private set; }

    /// <summary>This identity may edit the file right now.</summary>
    public bool CanEdit => !Outdated && _rooms.MayEditText(Room, Channel, Item, Generation);

    public event Action? Changed;

    public static bool IsEditable(WorktreeItem file) =>
        file is not null && file.Type is WorktreeItemType.File
        && (file.Current is null || file.TextBase is not null || LooksLikeText(file.Name, file.Current.Content.MimeType));

    /// <summary>Whether a file looks like text, by its MIME type or by its name's extension.</summary>
    private static bool LooksLikeText(string name, string mime) =>
        mime.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
        || mime is "application/json" or "application/xml" or "image/svg+xml"
        || TextExtensions.Any(x => name.EndsWith(x, StringComparison.OrdinalIgnoreCase));

    private static readonly string[] TextExtensions =
        [".txt", ".md", ".markdown", ".csv", ".tsv", ".json", ".xml", ".html", ".htm", ".css", ".js", ".ts",
         ".cs", ".py", ".java", ".c", ".h", ".cpp", ".rs", ".go", ".rb", ".php", ".sh", ".ps1", ".yml", ".yaml",
         ".toml", ".ini", ".cfg", ".sql", ".log", ".razor", ".svg", ".tex", ".rst"];

    /// <summary>Opens a file for editing — returns the session, or null with the reason it can't be
    /// edited here. The text may be at most the smaller of 16 MiB and this node's largest file; content
    /// more than three times that size isn't even loaded.</summary>
    public static async Task<(LiveTextSession? Session, string? Reason)> OpenAsync(RoomService rooms,
        SealedObjectId room, string channel, byte[] item)
    {
        ArgumentNullException.ThrowIfNull(rooms); ArgumentNullException.ThrowIfNull(item);
        var file = rooms.Get(room)?.State?.Worktree(channel)?.Item(item);
        if (file is null || !IsEditable(file)) return (null, "This file can't be edited here.");
        // 16 << 20 is 16,777,216 characters. It is an int shift widened to long, and it is used as
        // the upper bound even when the node allows larger files.
        const long cap = 16 << 20;
        var hard = await rooms.MaxFileBytesAsync();
        // A node limit of zero or less counts as no limit, so only the 16 MiB cap applies.
        var maxLength = Math.Min(cap, hard > 0 ? hard : long.MaxValue);
        // The content is checked by byte size before it is loaded. Three bytes per character
        // covers most UTF-8 text, so with a 16 MiB limit anything over 48 MiB is refused unread.
        if (file.Current is { } current && file.TextBase is null && current.Content.Size > maxLength * 3)
            return (null, "This file is too big to edit here.");
        var text = await LoadBaseAsync(rooms, file);
        if (text is null) return (null, "This file's text isn't available right now, or it isn't text.");
        // Loading awaited, so the log may have grown meanwhile. The session starts from the latest
        // item so its applied list matches the log it was built from.
        file = rooms.Get(room)?.State?.Worktree(channel)?.Item(item) ?? file; // freshest copy for the log
        return text.Length > maxLength
            ? (null, "This file is bigger than your node's largest file; upload new versions of it instead.")
            : (new LiveTextSession(rooms, room, channel, file, text, maxLength), null);
    }

    /// <summary>Opens a file just for reading, bounded by 16 MiB of base text — null when it's bigger,
    /// unavailable or not text.</summary>
    public static async Task<string?> ComposeAsync(RoomService rooms, WorktreeItem file)
    {
        ArgumentNullException.ThrowIfNull(rooms); ArgumentNullException.ThrowIfNull(file);
        var text = await LoadBaseAsync(rooms, file);
        return text is not null && text.Length <= 16 << 20 ? PartedText.Build(text, file, int.MaxValue).Text : null;
    }

    /// <summary>Reads the base of a file's text: empty when the file has no content yet or carries its
    /// own text base, otherwise its current content as UTF-8. Null when it isn't text or the content
    /// can't be loaded right now.</summary>
    internal static async Task<string?> LoadBaseAsync(RoomService rooms, WorktreeItem file)
    {
        // A file with a text base gets its content from the log replayed in PartedText.Build, so
        // the base string starts empty.
        if (file.Current is null || file.TextBase is not null) return "";
        var bytes = await rooms.GetFileAsync(file.Current.Content);
        if (bytes is null) return null;
        // The decoder is strict and throws on invalid bytes, which is how non-text content becomes
        // null. A leading BOM is dropped so it never shows up as a character.
        try { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { return null; }
    }

    /// <summary>The text to show, and a snapshot to diff this version's edits against.</summary>
    public (int Version, string Text) Show()
    {
        lock (_lock)
        {
            _version++;
            _snapshots[_version] = Document.VisibleHandles();
            // At most 32 snapshots are kept, and the oldest version goes first.
            if (_snapshots.Count > 32) _snapshots.Remove(_snapshots.Keys.Min());
            return (_version, Document.Text);
        }
    }

    /// <summary>The editor has drawn this version of the text: local edits and selections from now on
    /// are relative to its snapshot, and older snapshots are dropped.</summary>
    public void Shown(int version)
    {
        lock (_lock)
        {
            // Versions issued before the last failed rebuild refer to handles that no longer
            // exist, so they are ignored.
            if (version < _firstValidVersion || !_snapshots.TryGetValue(version, out var displayed)) return;
            _shown = displayed.ToList();
            // Later local edits are placed against this version, so the editor will never confirm
            // an older one.
            foreach (var old in _snapshots.Keys.Where(v => v < version).ToList()) _snapshots.Remove(old);
        }
    }

    /// <summary>A change the user made in the editor, in positions of the text it shows: `deleted`
    /// characters removed at `start`, then `inserted` typed there. Returns whether the editor must
    /// reload the text — the edit was refused, or the document differs from what it shows.</summary>
    public bool LocalEdit(int start, int deleted, string inserted, int selectionStart, int selectionEnd)
    {
        ArgumentNullException.ThrowIfNull(inserted);
        // CanEdit is read before taking the lock because it calls into the room service.
        bool canEdit = CanEdit;
        lock (_lock)
        {
            // The edit is refused when the editor has never been shown a snapshot (an empty _shown
            // against a non-empty document). It is also refused when its version predates a
            // rebuild, its range falls outside the shown text, or the result would exceed
            // _maxLength.
            if (!canEdit || _version < _firstValidVersion || _shown.Count == 0 && Document.Length > 0
                || start < 0 || deleted < 0 || start + deleted > _shown.Count
                || Document.Length - deleted + inserted.Length > _maxLength) return true;
            // The deletion comes first so that `start` still indexes the same spot for the
            // insertion. Removing characters from `start` onward leaves everything before it in
            // place.
            if (deleted > 0)
            {
                Queue(Document.DeleteHandles(_shown.GetRange(start, deleted), _session));
                _shown.RemoveRange(start, deleted);
            }
            if (inserted.Length > 0)
            {
                // A new character is anchored after the handle just before `start`. Handle 0 means
                // the very start of the document.
                var after = start == 0 ? 0L : _shown[start - 1];
                var edit = Document.InsertAfter(after, inserted, _me, _session, out var handles);
                // An insertion that produced no handles was not applied, so the editor reloads.
                if (handles.Length == 0) return true;
                Queue(edit);
                _shown.InsertRange(start, handles);
            }
            _lastActivity = DateTimeOffset.UtcNow;
            SelectLocked(selectionStart, selectionEnd);
            // If remote edits arrived since the last Show, the document no longer matches what the
            // editor shows. Returning true makes the editor reload.
            return !Document.VisibleHandles().AsSpan().SequenceEqual(_shown.ToArray());
        }
    }

    /// <summary>The user's selection moved, in positions of the text the editor shows.</summary>
    public void Select(int start, int end)
    {
        lock (_lock) SelectLocked(start, end);
    }

    private void SelectLocked(int start, int end)
    {
        _selection = (Math.Clamp(start, 0, _shown.Count), Math.Clamp(end, 0, _shown.Count));
        _cursorDirty = true;
    }

    /// <summary>Where other people's cursors are, at their last known position.</summary>
    public IReadOnlyList<(RemoteCursor Who, int Start, int End)> CursorPositions()
    {
        // Cursors older than CursorTimeout are hidden, and the newest come first. A cursor whose
        // character can't be found in the document is dropped.
        lock (_lock) return _cursors.Values
            .Where(c => DateTimeOffset.UtcNow - c.Seen < CursorTimeout)
            .OrderByDescending(c => c.Seen)
            .Select(c => (c, Document.PositionOf(c.Cursor) ?? -1, Document.PositionOf(c.SelectionEnd) ?? -1))
            .Where(x => x.Item2 >= 0).ToList();
    }

    private void Queue(TextEdit edit)
    {
        // Empty edits are not queued. Every edit goes into both queues, one for live sending and
        // one for storing.
        if (edit.IsEmpty) return;
        _unsent.Add(edit); _unstored.Add(edit);
    }

    // ------------------------------ sending

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // Time is counted in ticks, not by clock, so storing happens every 20 live rounds (3 s /
        // 150 ms) however slow the sends are.
        var sinceStore = TimeSpan.Zero;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(LiveInterval, cancellationToken);
                sinceStore += LiveInterval;
                try
                {
                    await SendLiveAsync();
                    if (sinceStore >= StoreInterval) { sinceStore = TimeSpan.Zero; await StoreAsync(); await SplitIfDueAsync(); }
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested) { }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task SendLiveAsync()
    {
        // Edits go out in the order they happened; the cursor after them (last one wins).
        foreach (var batch in Take(_unsent))
            await _rooms.SendLiveAsync(Room, Channel, RoomEventKind.TextEdit,
                e => e with { FileItem = Item, TargetEvent = Generation, TextChanges = batch });
        if (TakeCursor() is var (cursor, other))
            await _rooms.SendLiveAsync(Room, Channel, RoomEventKind.TextCursor,
                e => e with { FileItem = Item, TargetEvent = Generation, Cursor = cursor, SelectionEnd = other });
    }

    public async Task StoreAsync()
    {
        if (Outdated) return;
        var batches = Take(_unstored);
        for (var i = 0; i < batches.Count; i++)
        {
            try { await _rooms.PostTextEditAsync(Room, Channel, Item, Generation, batches[i]); }
            catch
            {
                // Batches not yet stored go back to the front of the queue for the next round.
                lock (_lock) _unstored.InsertRange(0, batches.Skip(i));
                throw;
            }
        }
    }

    /// <summary>Cuts a part longer than 256 Ki characters once the file has been quiet for a while,
    /// trying at most once per quiet period.</summary>
    private async Task SplitIfDueAsync()
    {
        TextRef? cut;
        lock (_lock)
        {
            var now = DateTimeOffset.UtcNow;
            // Both the last edit and the last split attempt must be at least a minute old, so
            // there is one try per quiet period.
            if (Outdated || now - _lastActivity < QuietBeforeSplit || now - _lastSplitTry < QuietBeforeSplit)
                return;
            var part = Document.Parts.FirstOrDefault(p => p.Length > 256 * 1024);
            if (part is null) return;
            // The attempt time is recorded before cutting, so a part that can't be cut waits a
            // whole quiet period before it is tried again.
            _lastSplitTry = now;
            cut = PartedText.CutFor(part);
        }
        // Posting happens outside the lock, and only if the identity may still edit.
        if (cut is not null && CanEdit) await _rooms.PostTextSplitAsync(Room, Channel, Item, Generation, cut);
    }

    private List<TextEdit> Take(List<TextEdit> queue)
    {
        // Merging and clearing happen under one lock, so an edit queued at the same moment is
        // either sent now or left for the next round, never lost.
        lock (_lock) { var all = Merge(queue, _me); queue.Clear(); return all; }
    }

    private (TextRef Cursor, TextRef Other)? TakeCursor()
    {
        lock (_lock)
        {
            if (!_cursorDirty) return null;
            _cursorDirty = false;
            // The selection is clamped again here because _shown may have shrunk since it was set.
            var start = Math.Min(_selection.Start, _shown.Count); var end = Math.Min(_selection.End, _shown.Count);
            var anchor = start; var head = end;
            // A position is sent as a reference to the character before it, or Start for position
            // 0. That way it keeps pointing at the same spot when other people insert elsewhere.
            return (head == 0 ? TextRef.Start : Document.RefOfHandle(_shown[head - 1]),
                    anchor == 0 ? TextRef.Start : Document.RefOfHandle(_shown[anchor - 1]));
        }
    }

    /// <summary>Packs edits into as few batches as possible. Consecutive insertions that continue this
    /// device's own text become one; a batch holds up to 8,000 inserted characters, 256 insertions and
    /// 256 deletions, and a new batch begins beyond that.</summary>
    internal static List<TextEdit> Merge(IReadOnlyList<TextEdit> edits, byte[] me)
    {
        var batches = new List<TextEdit>();
        var inserts = new List<TextInsert>();
        var deletes = new List<TextDelete>();
        var chars = 0;
        // All queued edits come from this session, so the first edit's session id stands for the
        // whole batch. An empty list yields no batches at all.
        var session = edits.Count > 0 ? edits[0].Session : [];
        void Close()
        {
            if (inserts.Count > 0 || deletes.Count > 0) batches.Add(new TextEdit(session, inserts.ToArray(), deletes.ToArray()));
            inserts = new(); deletes = new(); chars = 0;
        }
        foreach (var edit in edits)
        {
            foreach (var ins in edit.Inserts)
            {
                // The batch is closed before counting this insert, so a batch never goes over
                // 8,000 inserted characters or 256 inserts. A single insert longer than 8,000
                // still lands in a batch of its own.
                if (chars + ins.Text.Length > 8_000 || inserts.Count >= 256) Close();
                chars += ins.Text.Length;
                if (inserts.Count > 0) {
                    var last = inserts[^1];
                    // An insert continues the previous run only when it sits right after that
                    // run's last character, and its counters follow on from it. Both runs must
                    // also be this device's, and the joined text must stay within 8,000
                    // characters. For example, if the last run starts at counter 10 with "abc"
                    // (counters 10–12), an insert at counter 13 after parent 12 is appended,
                    // giving "abcd".
                    if (ins.Side == TextSide.Right && ins.FirstCounter == last.FirstCounter + last.Text.Length
                        && ins.Parent.Counter == last.FirstCounter + last.Text.Length - 1 && ins.Parent.Replica.AsSpan().SequenceEqual(me)
                        && last.Text.Length + ins.Text.Length <= 8_000) {
                        inserts[^1] = last with { Text = last.Text + ins.Text };
                        continue;
                    }
                }
                inserts.Add(ins);
            }
            foreach (var del in edit.Deletes)
            {
                if (deletes.Count >= 256) Close();
                deletes.Add(del);
            }
        }
        Close();
        return batches;
    }

    // ------------------------------ receiving

    private void OnLive(SealedObjectId room, RoomEvent e)
    {
        // Events for other rooms, channels, files or generations are filtered out before the lock
        // is taken.
        if (_disposed || room != Room || e.Channel != Channel || !e.FileItem.AsSpan().SequenceEqual(Item)
            || !e.TargetEvent.AsSpan().SequenceEqual(Generation)) return;
        lock (_lock)
        {
            if (e.Kind == RoomEventKind.TextEdit)
            {
                var replica = TextDocument.AuthorReplica(e);
                Document.Apply(e.TextChanges!, replica);
                // Live edits are kept for KeepLive so that a rebuild can replay them before they
                // reach the log. Older ones are pruned each time a new one arrives.
                _recentLive.Add((e.TextChanges!, replica, DateTimeOffset.UtcNow));
                _recentLive.RemoveAll(l => DateTimeOffset.UtcNow - l.Seen > KeepLive);
                _lastActivity = DateTimeOffset.UtcNow;
            }
            else _cursors[$"{e.Author}:{e.AuthorDevice}"] = new RemoteCursor(e.Author, e.Cursor, e.SelectionEnd, DateTimeOffset.UtcNow);
        }
        // Listeners are notified outside the lock so they can call back into the session.
        Changed?.Invoke();
    }

    /// <summary>The room changed: marks the session outdated if the file was replaced or deleted,
    /// otherwise applies the file's new log events, rebuilding when they don't simply follow what
    /// was already applied.</summary>
    private void OnRoomChanged()
    {
        if (_disposed || _rooms.Get(Room)?.State?.Worktree(Channel) is not { } worktree || worktree.Item(Item) is not { } file)
            return;
        // A new generation or a deletion ends this session, and no further events are applied.
        if (!file.Generation.AsSpan().SequenceEqual(Generation) || worktree.IsDeleted(file))
        { Outdated = true; Changed?.Invoke(); return; }
        var structural = false;
        lock (_lock)
        {
            // New events that are splits, or that come before a split already applied, or a log that
            // shrank under a text base, mean the document is rebuilt; anything else applies on top.
            var log = file.TextEdits.Select(e => Convert.ToHexString(e.Id)).ToList();
            var applied = _applied.ToHashSet(StringComparer.Ordinal);
            var fresh = file.TextEdits.Where(e => !applied.Contains(Convert.ToHexString(e.Id))).ToList();
            if (fresh.Count > 0)
            {
                var lastSplit = file.TextEdits.Select((e, i) => (Event: e, Index: i))
                    .LastOrDefault(x => x.Event.Kind == RoomEventKind.TextSplit && applied.Contains(Convert.ToHexString(x.Event.Id)));
                // A rebuild is needed for a new split, for a fresh event placed before the last
                // applied split, or for a log under a text base that got shorter than what was
                // applied.
                if (fresh.Any(e => e.Kind == RoomEventKind.TextSplit)
                    || lastSplit.Event is not null && fresh.Any(e => log.IndexOf(Convert.ToHexString(e.Id)) < lastSplit.Index)
                    || file.TextBase is not null && _applied.Count > log.Count)
                    Rebuild(file);
                else foreach (var e in fresh) Document.Apply(e.TextChanges!, TextDocument.AuthorReplica(e));
                // The applied list takes on the file's own log order, which later checks compare
                // against.
                _applied.Clear(); _applied.AddRange(log);
                structural = true;
            }
        }
        if (structural) Changed?.Invoke();
    }

    /// <summary>Stored edits appeared in an order that differs from what this device applied (or an
    /// earlier event turned up offline): rebuild from the base in the file's own order and remap
    /// everything that depends on positions. Deterministic, so every device lands on the same document.</summary>
    private void Rebuild(WorktreeItem file)
    {
        var old = Document;
        // The rebuild starts from the base in log order. Local edits that haven't been stored yet
        // are replayed next, then recent live edits.
        Document = PartedText.Build(_baseText, file, int.MaxValue);
        foreach (var edit in _unstored) Document.Apply(edit, _me);
        foreach (var (edit, replica, _) in _recentLive) Document.Apply(edit, replica);
        foreach (var version in _snapshots.Keys.ToList())
        {
            var remapped = Carry(old, _snapshots[version]);
            if (remapped is null) _snapshots.Remove(version); else _snapshots[version] = remapped.ToArray();
        }
        var shown = Carry(old, _shown);
        if (shown is not null) _shown = shown;
        else { _snapshots.Clear(); _shown = []; _firstValidVersion = _version + 1; }
    }

    private List<long>? Carry(PartedText old, IReadOnlyList<long> handles)
    {
        var result = new List<long>(handles.Count);
        foreach (var handle in handles)
        {
            // One handle that no longer exists makes the whole list unusable, so null is returned.
            if (Document.HandleOf(old.RefOfHandle(handle)) is not { } h) return null;
            result.Add(h);
        }
        return result;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Stores what's left, fire-and-forget.
        _ = StoreAsync();
        _disposed = true;
        _rooms.LiveReceived -= OnLive;
        _rooms.Changed -= OnRoomChanged;
        _stop.Cancel(); _stop.Dispose();
    }
}
