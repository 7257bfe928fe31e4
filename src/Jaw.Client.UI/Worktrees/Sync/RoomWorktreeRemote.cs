using System.Text;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Core.Objects;
using Jaw.Core.Worktrees;

namespace Jaw.Client.UI.Worktrees.Sync;

/// <summary>
/// A room channel's worktree as <see cref="FolderSync"/> sees it, read from the room's state and
/// changed through the room's own worktree calls. Ids are the items' hex ids; a file's token is its
/// generation and how many text edits it has had, so a live edit counts as a new version too.
/// </summary>
public sealed class RoomWorktreeRemote(RoomService rooms, IdentityService identity, SealedObjectId room, string channel) : IWorktreeRemote
{
    private Worktree? Tree => rooms.Get(room)?.State?.Worktree(channel);

    private WorktreeItem? Item(string id) => Tree?.Item(Convert.FromHexString(id));

    public bool IsReady => Tree is not null;

    public string MyName => identity.Device?.DisplayName ?? "";

    /// <summary>The live files and folders, in creation order.</summary>
    public IReadOnlyList<RemoteEntry> Entries()
    {
        var tree = Tree;
        if (tree is null) return [];
        return [.. tree.Items
            .Where(i => i.Type is WorktreeItemType.File or WorktreeItemType.Folder && !tree.IsDeleted(i))
            .Select(i => new RemoteEntry(i.Hex, i.Parent, i.Name, i.Type == WorktreeItemType.Folder,
                i.Type == WorktreeItemType.File && LiveTextSession.IsEditable(i),
                Convert.ToHexString(i.Generation) + "." + i.TextEdits.Count, i.Current?.Content.Size ?? 0))];
    }

    public bool IsDeleted(string id) => Tree is { } tree && tree.Item(Convert.FromHexString(id)) is { } item && tree.IsDeleted(item);

    public bool MayDelete(string id) =>
        rooms.MayChangeWorktree(room, channel, WorktreeChange.Simple(WorktreeOp.Delete, Convert.FromHexString(id)));

    /// <summary>A file's bytes: its text with the live edits where it has any, else its current content; empty
    /// for a file with no content yet.</summary>
    public async Task<byte[]?> LoadAsync(string id)
    {
        if (Item(id) is not { Type: WorktreeItemType.File } file) return null;
        if (file.TextEdits.Count > 0 || file.TextBase is not null)
            return await LiveTextSession.ComposeAsync(rooms, file) is { } text ? Encoding.UTF8.GetBytes(text) : null;
        return file.Current is { } current ? await rooms.GetFileAsync(current.Content) : [];
    }

    public Task<string?> DeleteAsync(string id) =>
        rooms.ChangeWorktreeItemAsync(room, channel, Convert.FromHexString(id), WorktreeOp.Delete);

    public Task<string?> SetTextAsync(string id, string text) =>
        rooms.SetTextAsync(room, channel, Convert.FromHexString(id), text);

    public Task<string?> UploadVersionAsync(string id, byte[] bytes) =>
        rooms.UploadWorktreeVersionAsync(room, channel, Convert.FromHexString(id), MimeOf(Item(id)?.Name ?? ""), bytes);

    public async Task<(string? Id, string? Error)> CreateFileAsync(string? parent, string name, byte[] bytes)
    {
        var (item, error) = await rooms.CreateWorktreeFileAsync(room, channel, Parent(parent), name, MimeOf(name), bytes);
        return error is null ? (Convert.ToHexString(item), null) : (null, error);
    }

    public async Task<(string? Id, string? Error)> CreateFolderAsync(string? parent, string name)
    {
        // Made here rather than through AddWorktreeFolderAsync, so its new id is known.
        var create = WorktreeChange.NewItem(WorktreeItemType.Folder, Parent(parent), name);
        var error = await rooms.AddWorktreeItemAsync(room, channel, create);
        return error is null ? (Convert.ToHexString(create.Item), null) : (null, error);
    }

    public Task<string?> MoveAsync(string id, string? parent, string name) =>
        rooms.MoveWorktreeItemAsync(room, channel, Convert.FromHexString(id), Parent(parent), name);

    private static byte[] Parent(string? parent) => parent is null ? [] : Convert.FromHexString(parent);

    private static string MimeOf(string name) => FolderSync.LooksLikeText(name) ? "text/plain" : "application/octet-stream";
}
