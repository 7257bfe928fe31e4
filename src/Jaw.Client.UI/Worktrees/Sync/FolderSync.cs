using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Jaw.Core.Worktrees;

namespace Jaw.Client.UI.Worktrees.Sync;

/// <summary>
/// Keeps a worktree and a folder on the same computer in step. One pass: scan the folder, read the worktree's
/// entries, line the two up by worktree id, decide what each side did since the last pass (a change shows in the
/// file's size, time or checksum, a move in a fresh place holding the same content), and carry it out. Where only
/// one side changed a thing, the other takes it over. Text changed in both places is merged line by line; where
/// that fails, this computer's version is kept as a copy under a name that says whose copy it is and the
/// worktree's version wins. Something deleted here waits for the user's answer before it is deleted in the worktree.
/// </summary>
public sealed class FolderSync
{
    private readonly IWorktreeRemote _remote;
    private readonly ISyncFolder _folder;
    private readonly SyncState _state;

    /// <summary>A file larger than this is copied whole rather than merged line by line.</summary>
    public const int MaxMergedTextBytes = 4 * 1024 * 1024;
    public const string PathKeyPrefix = "path:";

    public FolderSync(IWorktreeRemote remote, ISyncFolder folder, SyncSettings settings, SyncState state)
    {
        _remote = remote;
        _folder = folder;
        _state = state;
        Settings = settings;
    }

    public SyncState State => _state;
    public SyncSettings Settings { get; set; }

    /// <summary>
    /// Items the user has deleted here that the worktree still holds, waiting for the user's answer. An item
    /// inside a folder that is itself waiting is covered by that folder's answer and isn't asked twice.
    /// </summary>
    public IReadOnlyList<PendingDelete> PendingDeletes =>
        [.. _state.Items.Values
            .Where(i => i.PendingDelete && !HasPendingParent(i))
            .OrderBy(i => i.Path, StringComparer.Ordinal)
            .Select(i => new PendingDelete(i.Id, i.Path, i.IsFolder, _remote.MayDelete(i.Id)))];

    /// <summary>Files the worktree holds that have no downloaded copy here.</summary>
    public IReadOnlyList<SyncedItem> NotDownloaded =>
        [.. _state.Items.Values
            .Where(i => !i.IsFolder && !i.Downloaded && !i.PendingDelete)
            .OrderBy(i => i.Path, StringComparer.Ordinal)];

    /// <summary>
    /// A file's bytes for the preview, identified by worktree item id or by its "path:" spelling from
    /// <see cref="PathKeyPrefix"/>. Refuses anything this mirror doesn't know, which keeps the preview on the
    /// files list.
    /// </summary>
    public Task<byte[]?> FetchAsync(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (key.StartsWith(PathKeyPrefix, StringComparison.Ordinal))
        {
            var path = key[PathKeyPrefix.Length..];
            // Folder paths are never matched, and an unknown path becomes an empty key, which the
            // next check turns into a null result without calling the worktree.
            key = _state.Items.Values.FirstOrDefault(i => !i.IsFolder && string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase))?.Id ?? "";
        }
        return key.Length > 0 && _state.Items.ContainsKey(key) ? _remote.LoadAsync(key) : Task.FromResult<byte[]?>(null);
    }

    public async Task<SyncReport> RunAsync()
    {
        var report = new SyncReport();
        var scanned = await _folder.ScanAsync();
        if (scanned is null)
        {
            report.FolderUnavailable = true;
            return report;
        }
        if (!_remote.IsReady)
        {
            report.WorktreeUnavailable = true;
            return report;
        }

        var local = new Dictionary<string, LocalEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in scanned)
            if (LocalNames.IsSafeRelativePath(entry.Path) && !IsIgnored(entry.Path))
                local[entry.Path] = entry;
        var entries = _remote.Entries();
        var byId = entries.ToDictionary(e => e.Id, StringComparer.Ordinal);
        var paths = PathsOf(entries);
        var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<SyncedItem>();

        // Items this mirror knows, parents first. One waiting for the user's answer to its deletion is left as it
        // is, and forgotten once the worktree has deleted it. One the worktree has deleted goes here too; one the
        // worktree merely doesn't list right now is left alone.
        foreach (var item in _state.Items.Values.OrderBy(i => i.Path.Count(c => c == '/')).ThenBy(i => i.Path, StringComparer.Ordinal).ToList())
        {
            // An id missing from paths sits deeper than the depth PathsOf walks, or under a parent
            // it never reached; such an item is handled like one the worktree doesn't list.
            paths.TryGetValue(item.Id, out var desired);
            _ = byId.TryGetValue(item.Id, out var remote);
            if (item.PendingDelete)
            {
                handled.Add(item.Path);
                if (remote is null && _remote.IsDeleted(item.Id))
                    _state.Items.Remove(item.Id);
                continue;
            }
            local.TryGetValue(item.Path, out var here);
            // An entry the worktree merely doesn't list right now keeps its path in handled, so
            // the file here isn't later taken for a fresh one and uploaded twice.
            if (remote is null || desired is null)
            {
                if (remote is null && !_remote.IsDeleted(item.Id))
                    handled.Add(item.Path);
                else
                    await RemovedRemotelyAsync(item, here);
                continue;
            }
            if (here is null)
            {
                // A file the user never downloaded has nothing here to be missing.
                if (!item.IsFolder && !item.Downloaded && !_folder.SupportsPlaceholders)
                {
                    item.Path = desired;
                    await DownloadIfWantedAsync(item, remote, report);
                    handled.Add(item.Path);
                    continue;
                }
                // Missing items are decided only after all known items are processed, so a move
                // found among fresh locations can be told apart from a deletion.
                missing.Add(item);
                continue;
            }

            handled.Add(item.Path);
            // Follows a move or rename made in the worktree, unless something here already holds the new name.
            if (!string.Equals(desired, item.Path, StringComparison.Ordinal) && !local.ContainsKey(desired) && await _folder.MoveAsync(item.Path, desired))
            {
                local.Remove(item.Path);
                // A moved folder carries its local children, so their keys are rewritten to match
                // the worktree paths the loop reaches next.
                MovePaths(item.Path, desired, local);
                handled.Add(desired);
                here = here with { Path = desired };
                var old = item.Path;
                foreach (var moved in _state.Items.Values.Where(i => i == item || i.Path.StartsWith(old + "/", StringComparison.OrdinalIgnoreCase)))
                    moved.Path = desired + moved.Path[old.Length..];
            }
            if (!item.IsFolder)
                await SyncFileAsync(item, remote, here, report);
        }

        // A fresh location that matches a missing item is the item itself having moved or been renamed there;
        // a missing item with no match waits for the user's answer to its deletion.
        var known = new HashSet<string>(_state.Items.Values.Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
        // Fresh means present here but neither a known item's path nor already accounted for this
        // pass; only these can be a moved item's new place or a new upload.
        var fresh = local.Values.Where(l => !handled.Contains(l.Path) && !known.Contains(l.Path)).ToList();
        // Folders are resolved before files and shorter paths first, so a folder's move carries
        // its files' records along before they could be taken for separate moves or deletions.
        foreach (var item in missing.OrderBy(i => i.IsFolder ? 0 : 1).ThenBy(i => i.Path.Length))
        {
            // An earlier folder move may already have re-pathed this item so that its new path
            // exists here; it is then skipped rather than marked for deletion.
            if (!_state.Items.ContainsKey(item.Id) || item.PendingDelete || local.ContainsKey(item.Path))
                continue;
            var found = await FindMoveAsync(item, fresh, local);
            if (found is not null)
            {
                // A folder's move moves its descendants' records too; their places are no longer fresh.
                var nowKnown = new HashSet<string>(_state.Items.Values.Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
                fresh.RemoveAll(f => nowKnown.Contains(f.Path));
                handled.Add(found);
                continue;
            }
            MarkPending(item);
        }

        // Worktree items this mirror hasn't met yet come in to this computer, parents before their children.
        foreach (var entry in entries)
            if (!_state.Items.ContainsKey(entry.Id) && paths.TryGetValue(entry.Id, out var path) && !HasPendingAbove(path))
                await AddLocallyAsync(entry, path, local, fresh, report);

        // Whatever is left here and isn't known yet is new on this computer and goes to the worktree, parents
        // before their children.
        known = new HashSet<string>(_state.Items.Values.Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
        // Shallower paths and folders go first so each parent has a worktree id before its
        // children look it up; AddRemotelyAsync skips a child whose parent isn't known.
        foreach (var entry in fresh.Where(f => !known.Contains(f.Path)).OrderBy(f => f.Path.Count(c => c == '/')).ThenBy(f => f.IsFolder ? 0 : 1).ThenBy(f => f.Path, StringComparer.Ordinal))
            await AddRemotelyAsync(entry, report);

        return report;
    }

    /// <summary>
    /// Carries out the user's answer to the pending deletes: those in <paramref name="delete"/> are deleted in the
    /// worktree, and every answered item is forgotten with everything under it. Returns notes on what couldn't be done.
    /// </summary>
    public async Task<List<string>> AnswerDeletesAsync(IReadOnlySet<string> delete)
    {
        ArgumentNullException.ThrowIfNull(delete);
        var notes = new List<string>();
        foreach (var pending in PendingDeletes)
        {
            var item = _state.Items[pending.Id];
            if (delete.Contains(pending.Id))
            {
                if (!pending.MayDelete)
                {
                    notes.Add($"You can't delete {pending.Path}; it's back in the folder.");
                }
                else if (await _remote.DeleteAsync(pending.Id) is { } error)
                {
                    notes.Add(pending.Path + ": " + error);
                    // A failed delete keeps the item pending, so the question is asked again
                    // instead of the record being dropped.
                    continue;
                }
            }
            // Forgetting the whole subtree also clears descendants that were covered by this
            // folder's answer and never listed on their own.
            ForgetUnder(item);
        }
        return notes;
    }

    /// <summary>
    /// Works out what happened to a file both places know since the last pass and carries it out.
    /// </summary>
    private async Task SyncFileAsync(SyncedItem item, RemoteEntry remote, LocalEntry here, SyncReport report)
    {
        if (here.IsPlaceholder)
        {
            // A placeholder holds no content of its own: it only follows a new version in the worktree.
            if (remote.Token != item.Token)
                await DownloadIfWantedAsync(item, remote, report);
            else
            {
                item.Downloaded = false;
                item.Hash = null;
                item.BaseText = null;
            }
            return;
        }
        if (!item.Downloaded)
        {
            if (!_folder.SupportsPlaceholders)
            {
                await DownloadIfWantedAsync(item, remote, report);
                return;
            }
            // Already present in the folder: learn what it holds so it counts as downloaded.
            var existing = await _folder.ReadAsync(item.Path);
            if (existing is null)
            {
                report.Failed++;
                return;
            }
            Remember(item, existing, here, remote.IsText ? Text(existing) : null);
            if (remote.Token == item.Token)
                return;
            // The worktree has a version the folder doesn't: go on as for a changed file.
            item.Token = "";
            // The size and time just remembered are copied onto the entry, so the folder's copy
            // counts as unchanged and only the worktree's side moves.
            here = here with { Size = item.Size, ModifiedTicks = item.ModifiedTicks };
        }
        byte[]? mine = null;
        // Size and time only hint at a change; when either differs the file is read and its
        // SHA-256 decides below, so a cheap scan never uploads on a touched timestamp alone.
        var localChanged = here.Size != item.Size || here.ModifiedTicks != item.ModifiedTicks;
        if (localChanged)
        {
            mine = await _folder.ReadAsync(item.Path);
            if (mine is null)
            {
                report.Failed++;
                return;
            }
            // A time can move with the bytes unchanged (a copy, a rebuild); then the file isn't changed, and the
            // new size and time are taken over.
            localChanged = item.Hash is null || !SHA256.HashData(mine).AsSpan().SequenceEqual(item.Hash);
            if (!localChanged)
            {
                item.Size = here.Size;
                item.ModifiedTicks = here.ModifiedTicks;
            }
        }
        var remoteChanged = remote.Token != item.Token;
        if (!localChanged && !remoteChanged)
            return;
        // The worktree's bytes are loaded when it changed, and also for text when only this side
        // changed, since the three-way merge below needs both texts.
        byte[]? theirs = remoteChanged || remote.IsText ? await _remote.LoadAsync(remote.Id) : null;
        if ((remoteChanged || remote.IsText) && theirs is null)
        {
            report.Failed++;
            return;
        }
        // Only the worktree changed it: its version is written here, unless its text is what this computer holds.
        if (!localChanged)
        {
            // The worktree's new token may carry text equal to the base (for example this
            // computer's own earlier upload); then only the token is taken over and nothing is
            // written here.
            if (item.BaseText is not null && remote.IsText && Text(theirs!) == item.BaseText)
            {
                item.Token = remote.Token;
                return;
            }
            await WriteLocalAsync(item, remote, theirs!, report, countDownload: true);
            return;
        }
        // Merging needs the text from the last pass as the common base; without it, or for binary,
        // undecodable or oversized content, the file falls through to a whole-file upload or a
        // conflict copy.
        if (remote.IsText && item.BaseText is { } mark && Text(mine!) is { } myText && Text(theirs!) is { } theirText
            && mine!.Length <= MaxMergedTextBytes && theirs!.Length <= MaxMergedTextBytes)
        {
            // The worktree's text is unchanged, or already the same as this computer's: this computer's text goes up.
            if (theirText == mark || theirText == myText)
            {
                await SendTextAsync(item, remote, myText, mine!, here, report);
                return;
            }
            // A null result means the same lines changed on both sides; a non-null result is sent
            // to the worktree first and only then written here, so a failed upload leaves this
            // computer's file untouched.
            var merged = LineDiff.Merge(mark, myText, theirText);
            if (merged is not null)
            {
                var mergedBytes = Encoding.UTF8.GetBytes(merged);
                if (await _remote.SetTextAsync(remote.Id, merged) is { } mergeError)
                {
                    Fail(report, item.Path, mergeError);
                    return;
                }
                report.Uploaded++;
                // The merged text was just sent, so this write isn't counted as a download;
                // remembering its hash keeps the next pass from sending it back.
                await WriteLocalAsync(item, remote, mergedBytes, report, countDownload: false);
                return;
            }
            // The same lines changed on both sides: they can't be merged.
            await ConflictAsync(item, remote, mine!, theirs!, report);
            return;
        }
        if (!remoteChanged)
        {
            // Only this computer changed it: it goes to the worktree as a new version.
            if (await _remote.UploadVersionAsync(remote.Id, mine!) is { } uploadError)
            {
                Fail(report, item.Path, uploadError);
                return;
            }
            report.Uploaded++;
            Remember(item, mine!, here, remote.IsText ? Text(mine!) : null);
            // The worktree's token for the new version isn't known here, so it is cleared; the
            // next pass sees remoteChanged, loads the text and finds it equal to the base, then
            // takes over the token.
            item.Token = "";
            return;
        }
        await ConflictAsync(item, remote, mine!, theirs!, report);
    }

    /// <summary>Sends the text of a file this computer changed to the worktree.</summary>
    private async Task SendTextAsync(SyncedItem item, RemoteEntry remote, string text, byte[] bytes, LocalEntry here, SyncReport report)
    {
        if (await _remote.SetTextAsync(remote.Id, text) is { } error)
        {
            Fail(report, item.Path, error);
            return;
        }
        report.Uploaded++;
        Remember(item, bytes, here, text);
        // Cleared for the same reason as after an upload: the next pass takes over the worktree's
        // new token once the texts match.
        item.Token = "";
    }

    /// <summary>
    /// The same file changed since the last pass at both ends: this computer's version goes into the worktree and
    /// the folder under a name that says it's a copy, and the worktree's version takes the item's place.
    /// </summary>
    private async Task ConflictAsync(SyncedItem item, RemoteEntry remote, byte[] mine, byte[] theirs, SyncReport report)
    {
        var copyName = ConflictName(LastPart(item.Path), _remote.MyName);
        var copyPath = Join(ParentPath(item.Path), copyName);
        // The copy goes to the worktree first; without it nothing here is overwritten.
        var (copyId, error) = await _remote.CreateFileAsync(remote.Parent, copyName, mine);
        if (copyId is null)
        {
            Fail(report, item.Path, error ?? "Couldn't save your copy.");
            return;
        }
        var copyHere = await _folder.WriteAsync(copyPath, mine);
        // If the local copy can't be written, the worktree still holds it; with no record made
        // here, it arrives as a new item on a later pass.
        if (copyHere is not null)
        {
            var copy = new SyncedItem { Id = copyId, Path = copyPath };
            Remember(copy, mine, copyHere, remote.IsText ? Text(mine) : null);
            _state.Items[copyId] = copy;
        }
        report.Conflicts++;
        report.Notes.Add($"{item.Path} was changed here and in the worktree; your version is saved as {copyName}.");
        await WriteLocalAsync(item, remote, theirs, report, countDownload: true);
    }

    /// <summary>
    /// Writes bytes into a file here and remembers what it now holds, so that the write isn't mistaken for a
    /// change to send back.
    /// </summary>
    private async Task WriteLocalAsync(SyncedItem item, RemoteEntry remote, byte[] bytes, SyncReport report, bool countDownload = true)
    {
        var written = await _folder.WriteAsync(item.Path, bytes);
        if (written is null)
        {
            report.Failed++;
            return;
        }
        Remember(item, bytes, written, remote.IsText ? Text(bytes) : null);
        item.Token = remote.Token;
        if (countDownload)
            report.Downloaded++;
    }

    /// <summary>
    /// Downloads a file when the settings want it; otherwise it is kept online only, as a placeholder where the
    /// folder supports them.
    /// </summary>
    private async Task DownloadIfWantedAsync(SyncedItem item, RemoteEntry remote, SyncReport report)
    {
        if (Settings.ShouldDownload(remote))
        {
            var bytes = await _remote.LoadAsync(remote.Id);
            if (bytes is not null)
                await WriteLocalAsync(item, remote, bytes, report, countDownload: true);
            else
                report.Failed++;
            return;
        }
        if (_folder.SupportsPlaceholders)
        {
            // What is here is replaced by a placeholder, unless it already is one for this version.
            if (item.Downloaded || item.Token != remote.Token || item.Hash is null)
            {
                await _folder.DeleteAsync(item.Path);
                var placeholder = await _folder.CreatePlaceholderAsync(item.Path, remote.Size, remote.Id);
                if (placeholder is not null)
                {
                    item.Size = placeholder.Size;
                    item.ModifiedTicks = placeholder.ModifiedTicks;
                }
            }
        }
        item.Downloaded = false;
        item.Hash = null;
        item.BaseText = null;
        item.Token = remote.Token;
    }

    /// <summary>
    /// A file or folder taken away in the worktree: forgotten here, and the file deleted here too if it wasn't
    /// changed here; a changed file is kept and goes to the worktree as a new one on a later pass.
    /// </summary>
    private async Task RemovedRemotelyAsync(SyncedItem item, LocalEntry? here)
    {
        _state.Items.Remove(item.Id);
        if (here is null)
            return;
        if (item.IsFolder)
        {
            // A folder here may hold what the worktree never knew about; it is left in place.
            return;
        }
        // A file is deleted here only if it shows no local change since the last pass; a changed
        // one is left, and since its record is gone it will upload as new.
        if (here.IsPlaceholder || !item.Downloaded || here.Size == item.Size && here.ModifiedTicks == item.ModifiedTicks)
            await _folder.DeleteAsync(item.Path);
    }

    /// <summary>
    /// Looks for where a vanished item went: a fresh folder holding all its children, or a fresh file with the
    /// same content. When found and the worktree takes the move, the records of the item and everything under it
    /// follow. Returns the new path, or null.
    /// </summary>
    private async Task<string?> FindMoveAsync(SyncedItem item, List<LocalEntry> fresh, Dictionary<string, LocalEntry> local)
    {
        LocalEntry? target = null;
        if (item.IsFolder)
        {
            var children = _state.Items.Values.Where(i => i.Path.StartsWith(item.Path + "/", StringComparison.OrdinalIgnoreCase)).ToList();
            // A folder matches only when every known child exists at the same relative place under
            // it; an empty folder has no children to prove the move and never matches.
            target = fresh.Where(f => f.IsFolder).FirstOrDefault(f => children.Count > 0 && children.All(c => local.ContainsKey(f.Path + c.Path[item.Path.Length..])));
        }
        else if (item.Hash is { } mark && item.Downloaded)
        {
            // Only a fresh file of the same size is read and compared by content.
            foreach (var f in fresh.Where(f => !f.IsFolder && f.Size == item.Size))
            {
                var bytes = await _folder.ReadAsync(f.Path);
                if (bytes is not null && SHA256.HashData(bytes).AsSpan().SequenceEqual(mark))
                {
                    target = f;
                    break;
                }
            }
        }
        if (target is null)
            return null;
        // The worktree is asked to move the item into the folder it now sits in, or to the top.
        var parentPath = ParentPath(target.Path);
        var parent = parentPath.Length == 0 ? null : _state.Items.Values.FirstOrDefault(i => i.IsFolder && string.Equals(i.Path, parentPath, StringComparison.OrdinalIgnoreCase));
        // The target's parent must be a known folder; else, or if the name is refused or the
        // worktree rejects the move, null is returned and the item goes on to become a pending
        // delete.
        var refused = parentPath.Length > 0 && parent is null || !WorktreeChange.IsValidName(LastPart(target.Path)) ||
            await _remote.MoveAsync(item.Id, parent?.Id, LastPart(target.Path)) is not null;
        if (refused)
            return null;
        var old = item.Path;
        // Descendants are re-pathed by prefix, e.g. old "a/b" moved to "c" turns "a/b/x.txt" into
        // "c/x.txt".
        foreach (var moved in _state.Items.Values.Where(i => i == item || i.Path.StartsWith(old + "/", StringComparison.OrdinalIgnoreCase)))
            moved.Path = target.Path + moved.Path[old.Length..];
        return target.Path;
    }

    /// <summary>
    /// Something added in the worktree that this computer hasn't seen: a folder this computer also has is taken
    /// over; a file this computer also has with the same bytes is taken over too, and one with other bytes is set
    /// aside under a new name (kept as a separate item, so it uploads afterwards); otherwise it's created here.
    /// </summary>
    private async Task AddLocallyAsync(RemoteEntry remote, string path, Dictionary<string, LocalEntry> local, List<LocalEntry> fresh, SyncReport report)
    {
        var item = new SyncedItem { Id = remote.Id, Path = path, IsFolder = remote.IsFolder };
        if (local.TryGetValue(path, out var existing))
        {
            // This path now belongs to the worktree's item; it is no longer fresh here.
            fresh.RemoveAll(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
            if (remote.IsFolder && existing.IsFolder)
            {
                _state.Items[remote.Id] = item;
                return;
            }
            if (!remote.IsFolder && !existing.IsFolder && await _folder.ReadAsync(path) is { } mine && await _remote.LoadAsync(remote.Id) is { } theirs)
            {
                if (mine.AsSpan().SequenceEqual(theirs))
                {
                    // The very same bytes at both ends: nothing to copy, the item already matches.
                    Remember(item, mine, existing, remote.IsText ? Text(mine) : null);
                    item.Token = remote.Token;
                    _state.Items[remote.Id] = item;
                    return;
                }
                var copyPath = Join(ParentPath(path), ConflictName(LastPart(path), _remote.MyName));
                if (await _folder.MoveAsync(path, copyPath))
                {
                    // The set-aside file is added as fresh so it uploads under its copy name later
                    // in this same pass.
                    fresh.Add(existing with { Path = copyPath });
                    report.Notes.Add($"{path} already existed here with other content; yours is now {LastPart(copyPath)}.");
                }
                else
                {
                    report.Failed++;
                    return;
                }
            }
            else
            {
                // What is here couldn't be read or set aside, so the worktree's copy doesn't take its place.
                report.Failed++;
                return;
            }
        }
        if (remote.IsFolder)
        {
            if (await _folder.CreateFolderAsync(path))
                _state.Items[remote.Id] = item;
            else
                report.Failed++;
            return;
        }
        _state.Items[remote.Id] = item;
        await DownloadIfWantedAsync(item, remote, report);
    }

    /// <summary>A file or folder made here since the last pass, added to the worktree.</summary>
    private async Task AddRemotelyAsync(LocalEntry here, SyncReport report)
    {
        var name = LastPart(here.Path);
        var parentPath = ParentPath(here.Path);
        var parent = parentPath.Length == 0 ? null : _state.Items.Values.FirstOrDefault(i => i.IsFolder && !i.PendingDelete && string.Equals(i.Path, parentPath, StringComparison.OrdinalIgnoreCase));
        // A parent not yet known (its creation failed, or it waits for a delete answer) holds the
        // child back; it is tried again on a later pass.
        if (parentPath.Length > 0 && parent is null)
            return;
        if (!WorktreeChange.IsValidName(name))
        {
            Fail(report, here.Path, "That name can't be used in a worktree.");
            return;
        }
        if (here.IsFolder)
        {
            var (id, error) = await _remote.CreateFolderAsync(parent?.Id, name);
            if (id is null)
            {
                Fail(report, here.Path, error ?? "Couldn't add the folder.");
                return;
            }
            _state.Items[id] = new SyncedItem { Id = id, Path = here.Path, IsFolder = true };
            report.Uploaded++;
            return;
        }
        // A placeholder isn't sent, nor a file that can't be read.
        if (here.IsPlaceholder || await _folder.ReadAsync(here.Path) is not { } bytes)
            return;
        var (fileId, fileError) = await _remote.CreateFileAsync(parent?.Id, name, bytes);
        if (fileId is null)
        {
            Fail(report, here.Path, fileError ?? "Couldn't add the file.");
            return;
        }
        var item = new SyncedItem { Id = fileId, Path = here.Path };
        // A file new here has no worktree entry to say whether it is text, so the extension
        // decides whether its text is kept as a merge base.
        Remember(item, bytes, here, LooksLikeText(name) ? Text(bytes) : null);
        _state.Items[fileId] = item;
        report.Uploaded++;
    }

    /// <summary>Every entry's folder path, with same-named siblings told apart; entries deeper than the limit are left without a path.</summary>
    private static Dictionary<string, string> PathsOf(IReadOnlyList<RemoteEntry> entries)
    {
        var paths = new Dictionary<string, string>(StringComparer.Ordinal);
        var children = entries.GroupBy(e => e.Parent ?? "").ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        void Walk(string parentKey, string prefix, int depth)
        {
            // Depth is capped at 32 levels of folders so a cycle in Parent links can't recurse
            // forever; anything deeper gets no path.
            if (depth > 32 || !children.TryGetValue(parentKey, out var siblings))
                return;
            // Distinct returns one name per sibling in the same order, so names[i] belongs to
            // siblings[i].
            var names = LocalNames.Distinct(siblings.Select(e => (e.Name, e.IsFolder)));
            for (var i = 0; i < siblings.Count; i++)
            {
                var path = prefix.Length == 0 ? names[i] : prefix + "/" + names[i];
                paths[siblings[i].Id] = path;
                if (siblings[i].IsFolder)
                    Walk(siblings[i].Id, path, depth + 1);
            }
        }
        Walk("", "", 0);
        return paths;
    }

    /// <summary>Records what a file holds and the size and time the folder reports for it.</summary>
    private static void Remember(SyncedItem item, byte[] bytes, LocalEntry? written, string? text)
    {
        item.Hash = SHA256.HashData(bytes);
        item.Size = written?.Size ?? bytes.Length;
        // Without a folder entry the time is stored as 0, which won't match a real time, so the
        // next pass re-reads and hashes the file.
        item.ModifiedTicks = written?.ModifiedTicks ?? 0;
        // Text over the merge limit isn't kept as a base, so such files are never merged line by
        // line.
        item.BaseText = text is not null && bytes.Length <= MaxMergedTextBytes ? text : null;
        item.Downloaded = true;
    }

    private void MarkPending(SyncedItem item)
    {
        // Descendants are matched by path prefix plus "/", so "ab" isn't taken as under "a".
        foreach (var pending in _state.Items.Values.Where(i => i == item || i.Path.StartsWith(item.Path + "/", StringComparison.OrdinalIgnoreCase)))
            pending.PendingDelete = true;
    }

    /// <summary>Forgets an item and everything under it.</summary>
    private void ForgetUnder(SyncedItem item)
    {
        foreach (var descendant in _state.Items.Values.Where(i => i == item || i.Path.StartsWith(item.Path + "/", StringComparison.OrdinalIgnoreCase)).ToList())
            _state.Items.Remove(descendant.Id);
    }

    /// <summary>Whether the item lies inside a folder that is itself waiting for the user's answer to its deletion.</summary>
    private bool HasPendingParent(SyncedItem item) =>
        _state.Items.Values.Any(p => p.PendingDelete && p.IsFolder && item.Path.StartsWith(p.Path + "/", StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether a path lies inside a folder that is waiting for the user's answer to its deletion.</summary>
    private bool HasPendingAbove(string path) =>
        _state.Items.Values.Any(p => p.PendingDelete && p.IsFolder && path.StartsWith(p.Path + "/", StringComparison.OrdinalIgnoreCase));

    /// <summary>Moves the local entries under a folder that has just been moved to its new path.</summary>
    private static void MovePaths(string from, string to, Dictionary<string, LocalEntry> local)
    {
        foreach (var key in local.Keys.Where(k => k.StartsWith(from + "/", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            var entry = local[key];
            local.Remove(key);
            local[to + key[from.Length..]] = entry with { Path = to + key[from.Length..] };
        }
    }

    private static void Fail(SyncReport report, string path, string error)
    {
        report.Failed++;
        report.Notes.Add($"{path}: {error}");
    }

    /// <summary>A file's text, when its bytes are text that decodes cleanly; binary and non-Unicode files aren't merged.</summary>
    private static string? Text(byte[] bytes)
    {
        try
        {
            // Invalid UTF-8 throws rather than being replaced, so a binary file gives null instead
            // of damaged text; a leading BOM is dropped so it doesn't count as a changed line.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    private static readonly string[] TextExtensions = [".txt", ".md", ".markdown", ".csv", ".tsv", ".json", ".xml", ".html", ".htm", ".css", ".js", ".ts", ".cs", ".py", ".java", ".c", ".h", ".cpp", ".rs", ".go", ".rb", ".php", ".sh", ".ps1", ".yml", ".yaml", ".toml", ".ini", ".cfg", ".sql", ".log", ".razor", ".svg", ".tex", ".rst"];

    public static bool LooksLikeText(string name) => TextExtensions.Any(x => name.EndsWith(x, StringComparison.OrdinalIgnoreCase));

    /// <summary>Everything a folder keeps of its own that isn't part of the worktree — lock files, temporary files and the like.</summary>
    public static bool IsIgnored(string path)
    {
        var name = LastPart(path);
        return name.StartsWith("~$", StringComparison.Ordinal) ||
               name.StartsWith(".~lock.", StringComparison.Ordinal) ||
               name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
               name.EndsWith(".swp", StringComparison.OrdinalIgnoreCase) ||
               name.EndsWith('~') ||
               name.EndsWith(".jawpart", StringComparison.OrdinalIgnoreCase) ||
               name is "desktop.ini" or "Thumbs.db" or ".DS_Store";
    }

    /// <summary>
    /// The name of a conflicting copy: "a.txt" becomes "a (conflict, name).txt", with "me" where no name is given.
    /// </summary>
    public static string ConflictName(string name, string who)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Blank or whitespace-only names become "me", e.g. ConflictName("a.txt", " ") gives "a
        // (conflict, me).txt".
        var safeWho = LocalNames.Safe(string.IsNullOrWhiteSpace(who) ? "me" : who.Trim());
        // dot > 0 keeps a name like ".env" whole: it becomes ".env (conflict, me)" rather than
        // getting the suffix before its leading dot.
        var dot = name.LastIndexOf('.');
        return LocalNames.Safe(dot > 0
            ? name[..dot] + " (conflict, " + safeWho + ")" + name[dot..]
            : name + " (conflict, " + safeWho + ")");
    }

    private static string ParentPath(string path)
    {
        var slash = path.LastIndexOf('/');
        return slash < 0 ? "" : path[..slash];
    }

    private static string LastPart(string path) => path[(path.LastIndexOf('/') + 1)..];

    private static string Join(string parent, string name) => parent.Length == 0 ? name : parent + "/" + name;
}
