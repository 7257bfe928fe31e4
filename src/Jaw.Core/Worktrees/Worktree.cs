using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.Rooms;

namespace Jaw.Core.Worktrees;

/// <summary>
/// The non-secret part of a room (§7.7): a tree of folders and files with a
/// server-verified history, derived solely from the room log - given an empty
/// worktree every client computes the same one, hence the same grandmaster
/// (§7.7.4). It never holds keys, so it is freely shared.
///
/// A plain model - no abstract base, tag dispatch, table. Apply is the single
/// mutation, and it is fed only changes <see cref="Accepts"/> approved.
/// </summary>
public sealed class Worktree
{
    /// <summary>Per-room cap on items.</summary>
    public const int MaxItems = 10_000;

    /// <summary>Maximum nesting depth, keeping paths bounded.</summary>
    public const int MaxDepth = 32;

    /// <summary>Versions of one file kept; the current version is always included.
    /// Bounds the grandmaster.</summary>
    public const int MaxVersionsShown = 100;
    private int _created;

    /// <summary>Per-file cap on retained text edits of one generation.</summary>
    public const int MaxTextEdits = 50_000;

    /// <summary>Per-file cap on version labels.</summary>
    public const int MaxLabels = 200;
    private readonly Dictionary<string, WorktreeItem> _items = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<WorktreeItem>> _children =
        new(StringComparer.Ordinal);

    /// <summary>All items, in creation order and then by id.</summary>
    public IEnumerable<WorktreeItem> Items => _items.Values
        .OrderBy(static i => i.CreatedAt).ThenBy(static i => i.Hex, StringComparer.Ordinal);

    /// <summary>The number of items.</summary>
    public int Count => _items.Count;

    /// <summary>Looks an item up by id, null when unknown.</summary>
    public WorktreeItem? Item(byte[] id) => _items.GetValueOrDefault(Convert.ToHexString(id));

    /// <summary>
    /// Whether a retained change is applied to this grandmaster (§7.6.6): its
    /// author holds the kind authority, and the operation keeps the tree sound -
    /// a missing or deleted parent, a cycle, a too deep tree or an edit
    /// of what does not exist is dropped, whoever signed it and whenever it arrived.
    /// Dropping is deterministic on the accepted log alone (§7.7.8).
    /// </summary>
    public bool Accepts(WorktreeChange change, bool mayEdit, bool mayDelete, bool mayManage)
    {
        ArgumentNullException.ThrowIfNull(change);
        if (!change.IsValid) return false;

        var item = Item(change.Item);
        return change.Op switch
        {
            // A fresh id, the user may edit, and the destination is the root or
            // a live folder that is not too deep.
            WorktreeOp.Create =>
                mayEdit
                && item is null && _items.Count < MaxItems
                && TryFolder(change.Parent, out var intoFolder)
                && Depth(intoFolder!) + 1 <= MaxDepth
                && (mayManage || !IsLocked(intoFolder!)),
            // The item is alive, may be edited, the destination is a folder
            // (or absent = root) in no branch below the item, and not too deep.
            WorktreeOp.Move =>
                mayEdit && item is not null && !IsDeleted(item)
                && (mayManage || !IsLocked(item))
                && TryFolder(change.Parent, out var folder)
                && (mayManage || !IsLocked(folder!))
                && !Contains(item, folder)
                && Depth(folder!) + Height(item) <= MaxDepth,
            WorktreeOp.Delete => mayDelete && item is not null && !item.Deleted
                && (mayManage || !IsLocked(item)),
            // Deleted itself or under a deleted folder; restoring needs the edit right.
            WorktreeOp.Restore => mayEdit && item is not null && IsDeleted(item)
                && (mayManage || !IsLocked(item)),
            WorktreeOp.SetContent =>
                mayEdit && item is { Type: WorktreeItemType.File } && !IsDeleted(item)
                && (mayManage || !IsLocked(item)),
            WorktreeOp.Lock => mayManage && item is not null && !item.Locked,
            WorktreeOp.Unlock => mayManage && item is not null && item.Locked,
            _ => false
        };
    }

    /// <summary>
    /// Whether a text edit (§7.7.14) is applied: again kind-authoritative, of a
    /// file that is alive and not deleted behind an ancestor, naming exactly
    /// its current generation - an edit arriving after the content was replaced is
    /// an orphan and is never applied - and under the per-file cap.
    /// </summary>
    public bool AcceptsTextEdit(byte[] item, byte[] generation,
        bool mayEdit, bool mayManage)
    {
        if (!mayEdit) return false;
        var found = Item(item);
        // An edit naming an older generation never matches after a replacement, so it is dropped
        // in every replay alike.
        return found is { Type: WorktreeItemType.File }
            && !IsDeleted(found) && (mayManage || !IsLocked(found))
            && found.Generation.AsSpan().SequenceEqual(generation)
            && found.TextEdits.Count < MaxTextEdits;
    }

    /// <summary>Whether a retained label (§7.7.15) is applied: kind-authority, of a
    /// present file, and under the per-file cap.</summary>
    public bool AcceptsLabel(byte[] item, bool mayEdit, bool mayManage)
    {
        if (!mayEdit) return false;
        var found = Item(item);
        // A label does not test deletion; a file hidden by a delete can still be labelled.
        return found is { Type: WorktreeItemType.File }
            && (mayManage || !IsLocked(found))
            && found.Labels.Count < MaxLabels;
    }

    /// <summary>Applies a retained label (§7.7.15) - a name, the version
    /// it names and who and when.</summary>
    public void ApplyLabel(RoomEvent e)
    {
        ArgumentNullException.ThrowIfNull(e);
        Item(e.FileItem)!.AddLabel(new WorktreeLabel(e.Name, e.TargetEvent, e.Author, e.SentAt));
    }

    /// <summary>Applies a retained text edit: the record is kept with the
    /// current version until the next content replacement (§7.7.14).</summary>
    public void ApplyTextEdit(RoomEvent e)
    {
        ArgumentNullException.ThrowIfNull(e);
        Item(e.FileItem)!.AddTextEdit(e);
    }

    /// <summary>Applies one accepted change. Call only for changes
    /// <see cref="Accepts"/> has approved.</summary>
    public void Apply(WorktreeChange change, UserId author, long sentAt, byte[] eventId)
    {
        ArgumentNullException.ThrowIfNull(change);
        ArgumentNullException.ThrowIfNull(author);

        switch (change.Op)
        {
            case WorktreeOp.Create:
                // CreatedAt is the signed sentAt, not the log's arrival order:
                // the creation order is part of every grandmaster's tie-breaking,
                // so two outlooks over the same room list children identically
                // and name a colliding item the same title.
                var item = new WorktreeItem(change.Item, change.Type, _created++, author, sentAt)
                {
                    CreatedIn = eventId,
                    Name = change.Name,
                    Parent = change.Parent.Length == 0 ? null : Convert.ToHexString(change.Parent),
                    ChangedAt = sentAt
                };
                // A file created without content has no version, so its Generation is CreatedIn.
                if (change.Content is { } content)
                    item.AddVersion(new WorktreeVersion(content, author, sentAt, eventId));
                _items[item.Hex] = item;
                // Deleted items stay in _items and in their parent's list; only the Deleted flag
                // hides them.
                ChildrenOf(item.Parent).Add(item);
                break;
            case WorktreeOp.Move:
                var moved = Item(change.Item)!;
                // The item is removed from its old parent's list before Parent changes, because
                // ChildrenOf looks the list up by the current Parent.
                ChildrenOf(moved.Parent).Remove(moved);
                moved.Parent = change.Parent.Length == 0 ? null : Convert.ToHexString(change.Parent);
                moved.Name = change.Name;
                moved.ChangedAt = sentAt;
                // Re-added under the new parent. A rename in place removes and re-adds to the same
                // list.
                ChildrenOf(moved.Parent).Add(moved);
                break;
            case WorktreeOp.Delete:
                var deleted = Item(change.Item)!;
                deleted.Deleted = true;
                deleted.DeletedBy = author;
                deleted.ChangedAt = sentAt;
                break;
            case WorktreeOp.Restore:
                // The item and every ancestor above it; a deleted
                // descendant stays deleted (§7.7.6).
                for (var node = Item(change.Item); node is not null;
                        node = node.Parent is null ? null : _items[node.Parent])
                {
                    node.Deleted = false;
                    node.DeletedBy = null;
                }
                // Only the named item records the change time; the ancestors it revived keep
                // theirs.
                Item(change.Item)!.ChangedAt = sentAt;
                break;
            case WorktreeOp.SetContent:
                var changed = Item(change.Item)!;
                changed.AddVersion(new WorktreeVersion(change.Content!, author, sentAt, eventId));
                changed.ChangedAt = sentAt;
                break;
            case WorktreeOp.Lock:
            case WorktreeOp.Unlock:
                // Locking changes neither ChangedAt nor any version.
                Item(change.Item)!.Locked = change.Op == WorktreeOp.Lock;
                break;
        }
    }

    /// <summary>Captures the grandmaster for a snapshot (§7.7.12): the tree,
    /// each file's current version, its labels and - for a file with text edits
    /// or a demoted base - its text as <paramref name="textOf"/> gives it.
    /// Null when that text is not available.</summary>
    public WorktreeSnapshotData? Export(Func<WorktreeItem, PartedText?> textOf)
    {
        ArgumentNullException.ThrowIfNull(textOf);
        var snapshot = new List<WorktreeSnapshotItem>();
        foreach (var item in _items.Values)
        {
            IReadOnlyList<TextStructure>? text = null;
            // Text is exported only where it is not the plain current version: there are edits, or
            // a base from a snapshot.
            if (item.TextBase is not null || item.TextEdits.Count > 0)
            {
                var parted = textOf(item);
                // One unavailable text aborts the whole export rather than writing a partial
                // snapshot.
                if (parted is null) return null;
                text = parted.Export();
            }
            snapshot.Add(new WorktreeSnapshotItem(item.Id, item.Type,
                item.Parent is null ? [] : Convert.FromHexString(item.Parent), item.Name,
                item.Deleted, item.DeletedBy, item.Locked, item.CreatedBy,
                item.CreatedAt, item.ChangedAt, item.CreatedIn, item.Current, text)
            { Labels = item.Labels });
        }
        return new WorktreeSnapshotData(snapshot);
    }

    /// <summary>Rebuilds a grandmaster from a snapshot, provided every field is
    /// well-formed (§7.7.13) - its type and id and parent sizes, a current
    /// version only on a file and complete, text only on a file, and labels
    /// within their limits: a snapshot is one writer's unsigned statement,
    /// whoever serves it. Null for anything malformed, naming an unknown or
    /// non-folder parent, repeating an item, or forming a cycle.</summary>
    public static Worktree? FromData(WorktreeSnapshotData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Items.Count > MaxItems) return null;
        var worktree = new Worktree();
        foreach (var item in data.Items)
        {
            // Duplicates are caught against the items already taken in, so the second occurrence
            // of an id fails the snapshot.
            if (item.Id.Length != 16
                || item.Type is not (WorktreeItemType.Folder or WorktreeItemType.File)
                || item.Parent.Length is not (0 or 16)
                || !WorktreeChange.IsValidName(item.Name)
                || item.CreatedIn.Length != SHA256.HashSizeInBytes
                || item.Current is { } current
                    && (item.Type != WorktreeItemType.File
                        || !current.Content.IsValid || current.EventId.Length != SHA256.HashSizeInBytes)
                || (item.Text is not null && item.Type != WorktreeItemType.File)
                || worktree._items.ContainsKey(Convert.ToHexString(item.Id)))
            {
                return null;
            }
            // Order is numbered by the snapshot's item order, not by the writer's counter.
            var restored = new WorktreeItem(item.Id, item.Type, worktree._created++,
                item.CreatedBy, item.CreatedAt)
            {
                CreatedIn = item.CreatedIn,
                Name = item.Name,
                Parent = item.Parent.Length == 0 ? null : Convert.ToHexString(item.Parent),
                Deleted = item.Deleted,
                DeletedBy = item.DeletedBy,
                Locked = item.Locked,
                ChangedAt = item.ChangedAt
            };
            // AddVersion clears TextBase, so the snapshot's text is assigned after the version. In
            // the other order the stored text would be lost.
            if (item.Current is { } latest) restored.AddVersion(latest);
            restored.TextBase = item.Text;
            // Labels are checked as a whole before any is added. A name must be 1 to 64
            // characters.
            if (item.Labels.Count > MaxLabels
                || item.Labels.Any(static l => l.Name.Length is 0 or > 64
                    || l.Target.Length != SHA256.HashSizeInBytes))
            {
                return null;
            }
            foreach (var label in item.Labels) restored.AddLabel(label);
            worktree._items[restored.Hex] = restored;
        }
        // Parents are checked only after every item is in, because a snapshot may list a child
        // before its parent.
        foreach (var item in worktree._items.Values)
        {
            if (item.Parent is { } parentHex
                && (!worktree._items.TryGetValue(parentHex, out var parent)
                    || parent.Type != WorktreeItemType.Folder))
            {
                return null;
            }
            // Children lists are filled here, not in the first loop. If a later item fails, the
            // whole worktree is discarded, so partly filled lists never escape.
            worktree.ChildrenOf(item.Parent).Add(item);
        }
        // The tree is a tree: following Parent from any item must reach the
        // root. The hex shape of a parent id does not by itself rule out a
        // cycle, and a walk up one would never return.
        foreach (var item in worktree._items.Values)
        {
            // A parent cycle has no root, so the walk climbs until the bound trips. For example, A
            // under B and B under A reaches depth 33 and returns null. It also rejects any chain
            // deeper than MaxDepth.
            var depth = 0;
            for (WorktreeItem? node = item; node is not null;
                node = node.Parent is null ? null : worktree._items[node.Parent])
            {
                if (++depth > MaxDepth) return null;
            }
        }
        return worktree;
    }

    /// <summary>
    /// Derives a grandmaster from a start (§7.7.3): the log replayed from a
    /// snapshot's position (or from nothing) over an empty tree, `include`
    /// selecting the entries that count. The pure function every client
    /// computes identically from the same accepted entries (§7.7.4); null for a
    /// start that is not well-formed (§7.7.13, §7.7.14).
    /// </summary>
    public static Worktree? Replay(WorktreeSnapshotData? start,
        IEnumerable<WorktreeLogEntry> log, Func<RoomEvent, bool> include)
    {
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(include);

        // A malformed start yields null, and no log entry is replayed over it.
        var worktree = start is null ? new Worktree() : FromData(start);
        if (worktree is null) return null;

        foreach (var entry in log)
        {
            var e = entry.Event;
            if (include(e))
            {
                if (e.Kind == RoomEventKind.WorktreeChange)
                {
                    // Apply trusts Accepts, so each change is checked against the tree as it
                    // stands after every earlier entry. Order in the log therefore decides which
                    // changes are kept.
                    if (worktree.Accepts(e.Change!, entry.MayEdit,
                        entry.MayDelete, entry.MayManage))
                        worktree.Apply(e.Change!, e.Author, e.SentAt, e.Id);
                }
                else if (e.Kind is RoomEventKind.TextEdit or RoomEventKind.TextSplit
                    && worktree.AcceptsTextEdit(e.FileItem!, e.TargetEvent!,
                        entry.MayEdit, entry.MayManage))
                {
                    worktree.ApplyTextEdit(e);
                }
                else if (e.Kind == RoomEventKind.VersionLabel
                    && worktree.AcceptsLabel(e.FileItem!, entry.MayEdit, entry.MayManage))
                {
                    worktree.ApplyLabel(e);
                }
            }
        }
        return worktree;
    }

    /// <summary>A folder's children that are not themselves deleted, folders first
    /// and stable by name and creation.</summary>
    public IReadOnlyList<WorktreeItem> Children(WorktreeItem? folder) =>
        [.. ChildrenOf(folder?.Hex)
            .Where(static i => !i.Deleted)
            .OrderBy(static i => i.Type == WorktreeItemType.Folder ? 0 : 1)
            .ThenBy(static i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static i => i.CreatedAt).ThenBy(static i => i.Hex, StringComparer.Ordinal)];

    /// <summary>Deleted items with no deleted ancestor, most recently changed first.</summary>
    public IReadOnlyList<WorktreeItem> Deleted => [..
        _items.Values.Where(i => i.Deleted && (i.Parent is null || !IsDeleted(_items[i.Parent])))
            .OrderByDescending(static i => i.ChangedAt).ThenBy(static i => i.Hex, StringComparer.Ordinal)];

    /// <summary>An item's name as shown (§7.7.4): where a folder has two live
    /// items of one name - two outlooks creating the same folder, merged - each
    /// but the first in creation order carries " (n)" before the extension,
    /// applied here only so the tree never claims what the log did not say.</summary>
    public string DisplayName(WorktreeItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var sameNamed = ChildrenOf(item.Parent)
            .Where(i => !i.Deleted && string.Equals(i.Name, item.Name, StringComparison.OrdinalIgnoreCase))
            .OrderBy(static i => i.CreatedAt).ThenBy(static i => i.Hex, StringComparer.Ordinal)
            .ToList();
        var index = sameNamed.IndexOf(item);
        // An index of 0 is the first of its name. -1 occurs when the item itself is deleted and
        // absent from the list. Both keep the plain name.
        if (index <= 0) return item.Name;
        // Only files split off an extension, and a leading dot is not one. For example, the second
        // "a.txt" becomes "a (2).txt", while ".env" becomes ".env (2)".
        var dot = item.Type == WorktreeItemType.File ? item.Name.LastIndexOf('.') : -1;
        return dot > 0
            ? $"{item.Name[..dot]} ({index + 1}){item.Name[dot..]}"
            : $"{item.Name} ({index + 1})";
    }

    /// <summary>The folders above an item, root first; empty for a root item.</summary>
    public IReadOnlyList<WorktreeItem> PathTo(WorktreeItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var path = new List<WorktreeItem>();
        // The walk goes up from the item, so inserting at the front yields root first.
        for (var folder = item.Parent is null ? null : _items[item.Parent];
             folder is not null;
             folder = folder.Parent is null ? null : _items[folder.Parent])
        {
            path.Insert(0, folder);
        }
        return path;
    }

    /// <summary>Whether an item is shown as deleted: itself, or under a deleted
    /// folder (deleting a folder deletes what is under it - the walk-up, §7.7.6).</summary>
    public bool IsDeleted(WorktreeItem item) => Up(item).Any(static i => i.Deleted);

    /// <summary>Whether an item is locked for editing: itself or under a locked ancestor.</summary>
    public bool IsLocked(WorktreeItem? item) => item is not null && Up(item).Any(static i => i.Locked);

    private IEnumerable<WorktreeItem> Up(WorktreeItem item)
    {
        for (WorktreeItem? node = item; node is not null;
             node = node.Parent is null ? null : _items[node.Parent])
        {
            yield return node;
        }
    }

    /// <summary>The destination is the root, or a folder that exists and is not deleted.</summary>
    private bool TryFolder(byte[] parent, out WorktreeItem? folder)
    {
        folder = parent.Length == 0 ? null : Item(parent);
        // A null folder with an empty parent means the root, which is always a valid destination.
        return parent.Length == 0 || folder is { Type: WorktreeItemType.Folder } && !IsDeleted(folder);
    }

    /// <summary>A folder's depth below the root, the root being 0.</summary>
    private int Depth(WorktreeItem? folder) => folder is null ? 0 : Up(folder).Count();

    /// <summary>An item's subtree height, a file being one.</summary>
    private int Height(WorktreeItem item) =>
        1 + (item.Type == WorktreeItemType.Folder
            ? ChildrenOf(item.Hex).Select(Height).DefaultIfEmpty().Max()
            : 0);

    /// <summary>Whether <paramref name="folder"/> is <paramref name="item"/> or below it.</summary>
    private bool Contains(WorktreeItem item, WorktreeItem? folder) =>
        folder is not null && Up(folder).Contains(item);

    private List<WorktreeItem> ChildrenOf(string? parent)
    {
        // Root-level items are kept under a key that no item's hex id can equal, since every id
        // yields non-empty hex. Lists are created on first use.
        var key = parent ?? "";
        if (!_children.TryGetValue(key, out var list)) _children[key] = list = [];
        return list;
    }

}

/// <summary>A named marker on one version of one file (§7.7.15).</summary>
/// <param name="Name">The label text.</param>
/// <param name="Target">The id of the version it marks.</param>
/// <param name="Author">Who wrote it.</param>
/// <param name="SentAt">When the signer says they wrote it.</param>
public sealed record WorktreeLabel(string Name, byte[] Target, UserId Author, long SentAt);


/// <summary>One file or folder in the worktree: the grandmaster's materialized
/// node. Folders carry no versions; a file's newest version is its content.</summary>
public sealed class WorktreeItem
{
    public WorktreeItem(byte[] id, WorktreeItemType type, int order, UserId createdBy, long createdAt)
    {
        Id = id;
        Hex = Convert.ToHexString(id);
        Type = type;
        Order = order;
        CreatedBy = createdBy;
        CreatedAt = createdAt;
    }

    /// <summary>The item's 16-byte id, fixed for its life.</summary>
    public byte[] Id { get; }

    /// <summary>The item id as the uppercase hex shown everywhere else.</summary>
    public string Hex { get; }

    public WorktreeItemType Type { get; }
    public int Order { get; }
    public UserId CreatedBy { get; }
    public long CreatedAt { get; }

    /// <summary>The item's name: its filename including any extension, or a folder's.</summary>
    public required string Name { get; set; }

    /// <summary>The id of the containing folder, null at the room root.</summary>
    public string? Parent { get; set; }

    public bool Deleted { get; set; }

    /// <summary>Who deleted it, null when not deleted.</summary>
    public UserId? DeletedBy { get; set; }

    public bool Locked { get; set; }

    /// <summary>When the item was last created, renamed, moved, deleted, restored
    /// or given a new version.</summary>
    public long ChangedAt { get; set; }

    private readonly List<WorktreeVersion> _versions = [];
    private readonly List<RoomEvent> _textEdits = [];
    private readonly List<WorktreeLabel> _labels = [];

    /// <summary>A file's versions, oldest first, capped (§7.7.12); empty for a folder.</summary>
    public IReadOnlyList<WorktreeVersion> Versions => _versions;

    /// <summary>A file's current version, or null.</summary>
    public WorktreeVersion? Current => _versions.Count > 0 ? _versions[^1] : null;

    /// <summary>The event that created the item.</summary>
    public required byte[] CreatedIn { get; init; }

    /// <summary>The event that established the current version, or CreatedIn
    /// when there is none. A text edit of the current content names this (§7.7.14).</summary>
    public byte[] Generation => Current?.EventId ?? CreatedIn;

    /// <summary>The current version's retained text edits, in apply order (§7.7.14).</summary>
    public IReadOnlyList<RoomEvent> TextEdits => _textEdits;

    internal void AddTextEdit(RoomEvent e) => _textEdits.Add(e);

    /// <summary>A file's named markers, in apply order (§7.7.15); empty for a
    /// folder.</summary>
    public IReadOnlyList<WorktreeLabel> Labels => _labels;

    internal void AddLabel(WorktreeLabel label) => _labels.Add(label);

    /// <summary>The stored text of a file restored from a snapshot, cleared by
    /// the next version (§7.7.14).</summary>
    public IReadOnlyList<TextStructure>? TextBase { get; internal set; }

    /// <summary>
    /// A new version becomes current; the oldest beyond the cap is dropped
    /// (§7.7.12), keeping every item bounded. A replacement starts a new
    /// generation (§7.7.14): the previous version's text edits and any
    /// stored base are cleared with it.
    /// </summary>
    internal void AddVersion(WorktreeVersion version)
    {
        // A replacement starts a new generation, so edits and the stored base of the old one must
        // not carry over. Text edits name Generation, which now changes to this version's event
        // id.
        _textEdits.Clear();
        TextBase = null;
        _versions.Add(version);
        // Keeps at most MaxVersionsShown versions, dropping from the front. For example, the 101st
        // version evicts the oldest, and Current (the last) always survives.
        if (_versions.Count > Worktree.MaxVersionsShown) _versions.RemoveAt(0);
    }
}
