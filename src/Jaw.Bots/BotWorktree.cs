using System.Text;
using Jaw.Core.Files;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;
using Jaw.Core.Worktrees;
using Jaw.Client.UI.Worktrees;
using Jaw.Client.UI.Worktrees.Sync;

namespace Jaw.Bots;

/// <summary>One channel in a room the bot is in, opened as a folder to work with. It keeps
/// its room, so a later bot method can't change it.</summary>
public sealed class BotWorktree
{
    private readonly JawBot _bot;

    internal BotWorktree(JawBot bot, SealedObjectId room, string channel)
    {
        _bot = bot;
        Room = room;
        Channel = channel;
    }

    /// <summary>The room the worktree is in.</summary>
    public SealedObjectId Room { get; }
    /// <summary>The channel's name within the room.</summary>
    public string Channel { get; }

    /// <summary>Its tree, as the bot sees it right now.</summary>
    public Worktree? State => _bot.RoomsOrThrow.Get(Room)?.State?.Worktree(Channel);
    /// <summary>
    /// Throws rather than returning null, so callers that need the tree fail with one clear message
    /// when the channel isn't visible or isn't a worktree.
    /// </summary>
    private Worktree Tree => State ?? throw new BotException("This channel isn't a worktree the bot can see.");

    /// <summary>Every live item in it, folders before their files.</summary>
    public IReadOnlyList<WorktreeItem> Items
    {
        get
        {
            var list = new List<WorktreeItem>();
            var tree = State;
            if (tree is null) return list;
            // Walks depth first, so each folder is listed just before its own contents, for
            // instance "src", then "src/Program.cs", then the next top-level item.
            void Gather(WorktreeItem? folder)
            {
                foreach (var child in tree.Children(folder))
                {
                    list.Add(child);
                    if (child.Type == WorktreeItemType.Folder) Gather(child);
                }
            }
            // Null asks for the top of the worktree.
            Gather(null);
            return list;
        }
    }

    /// <summary>The live children of a folder, or the top of the worktree for none.</summary>
    public IReadOnlyList<WorktreeItem> Children(WorktreeItem? folder = null) => State?.Children(folder) ?? Array.Empty<WorktreeItem>();

    /// <summary>What was deleted.</summary>
    public IReadOnlyList<WorktreeItem> Deleted => State?.Deleted ?? Array.Empty<WorktreeItem>();

    /// <summary>The path of an item, from the top.</summary>
    public string PathOf(WorktreeItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var tree = Tree;
        return string.Join('/', tree.PathTo(item).Append(item).Select(tree.DisplayName));
    }

    /// <summary>Looks an item up by a path from the top, for instance <c>"src/Program.cs"</c>.</summary>
    public WorktreeItem? Find(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var tree = State;
        if (tree is null) return null;
        WorktreeItem? folder = null;
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // Matching ignores case and takes the first child with that name. Unlike Parts,
            // entries here aren't trimmed, so " src" won't match "src".
            folder = tree.Children(folder).FirstOrDefault(i =>
                string.Equals(tree.DisplayName(i), part, StringComparison.OrdinalIgnoreCase));
            if (folder is null) return null;
        }
        return folder;
    }

    /// <summary>Whether a file's kind is text the app edits as it's typed.</summary>
    public static bool IsText(WorktreeItem file) => LiveTextSession.IsEditable(file);

    /// <summary>A file's bytes. Text is recomposed from its edit log, so this is the text's own
    /// bytes; anything else is its current version.</summary>
    public async Task<byte[]> ReadAsync(WorktreeItem file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // If composing yields null, this falls back to the file's stored version rather than
        // returning nothing.
        if (IsText(file) && await LiveTextSession.ComposeAsync(_bot.RoomsOrThrow, file).ConfigureAwait(false) is { } text)
            return Encoding.UTF8.GetBytes(text);
        var version = file.Current;
        // A file with no current version reads as zero bytes, not as an error.
        return version is null ? Array.Empty<byte>() : await _bot.RoomsOrThrow.GetFileAsync(version.Content).ConfigureAwait(false);
    }

    /// <summary>A file's text, or <c>null</c> when it can't be read as UTF-8. Text is recomposed
    /// even when the channel shows it as binary.</summary>
    public async Task<string?> ReadTextAsync(WorktreeItem file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // Text files return whatever composing gives, null included, with no fallback to the
        // stored bytes.
        if (IsText(file))
            return await LiveTextSession.ComposeAsync(_bot.RoomsOrThrow, file).ConfigureAwait(false);
        try
        {
            var data = await ReadAsync(file).ConfigureAwait(false);
            // This decoder emits no byte order mark and throws on invalid bytes instead of
            // substituting them. The catch below turns that into null.
            return data is null ? null : new UTF8Encoding(false, true).GetString(data);
        }
        catch (DecoderFallbackException) { return null; }
    }

    /// <summary>Makes a folder by its path, creating the folders it passes through, and
    /// returns the folder it ends at.</summary>
    public async Task<WorktreeItem> CreateFolderAsync(string path)
    {
        WorktreeItem? folder = null;
        foreach (var part in Parts(path))
        {
            // Read afresh on every part, because adding a folder in the last round changes the
            // tree.
            var tree = Tree;
            var existing = tree.Children(folder).FirstOrDefault(i =>
                string.Equals(tree.DisplayName(i), part, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                // An empty id stands for the top of the worktree.
                var change = WorktreeChange.NewItem(WorktreeItemType.Folder, folder?.Id ?? Array.Empty<byte>(), part);
                JawBot.Check(await _bot.RoomsOrThrow.AddWorktreeItemAsync(Room, Channel, change).ConfigureAwait(false));
                // Looked up by the id the change carries. This only succeeds once the add shows in
                // the bot's own state.
                existing = Tree.Item(change.Item) ?? throw new BotException("The folder wasn't added.");
            }
            else if (existing.Type != WorktreeItemType.Folder)
                throw new BotException(part + " is a file, not a folder.");
            folder = existing;
        }
        return folder ?? throw new BotException("Give a folder path.");
    }

    /// <summary>Writes one file, making the folders it's in. A text file already there gets a
    /// fresh text; everything else gets a new version of its own.</summary>
    public async Task<WorktreeItem> WriteTextAsync(string path, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var existing = Find(path);
        if (existing is not null)
        {
            if (existing.Type != WorktreeItemType.File) throw new BotException(path + " is a folder.");
            if (IsText(existing))
            {
                JawBot.Check(await _bot.RoomsOrThrow.SetTextAsync(Room, Channel, existing.Id, text).ConfigureAwait(false));
                return existing;
            }
        }
        // Only new files and non-text files reach here. WriteFileAsync looks the path up again and
        // gives an existing file a new version.
        return await WriteFileAsync(path, Encoding.UTF8.GetBytes(text)).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes any file by its path, making the folders it's in. A file already there gets a
    /// new version of its own. Text goes through <see cref="WriteTextAsync"/> instead, which
    /// keeps it composed from its edits.
    /// </summary>
    public async Task<WorktreeItem> WriteFileAsync(string path, byte[] data, string? mimeType = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        var parts = Parts(path);
        var name = parts[^1];
        // An explicit MIME type wins. Otherwise it's derived from the file's name.
        var type = mimeType ?? MimeTypes.Of(name);

        var existing = Find(path);
        if (existing is not null)
        {
            if (existing.Type != WorktreeItemType.File) throw new BotException(path + " is a folder.");
            JawBot.Check(await _bot.RoomsOrThrow.UploadWorktreeVersionAsync(Room, Channel, existing.Id, type, data).ConfigureAwait(false));
            return existing;
        }

        // For "a/b/c.txt" this makes or reuses "a/b", and the file goes in it as "c.txt". A bare
        // name goes at the top.
        var folder = parts.Length > 1
            ? await CreateFolderAsync(string.Join('/', parts[..^1])).ConfigureAwait(false)
            : null;
        var (item, result) = await _bot.RoomsOrThrow
            .CreateWorktreeFileAsync(Room, Channel, folder?.Id ?? Array.Empty<byte>(), name, type, data).ConfigureAwait(false);
        JawBot.Check(result);
        // As with folders, the new file has to show in the bot's state, or this throws.
        return Tree.Item(item) ?? throw new BotException("The file wasn't added.");
    }

    /// <summary>Moves an item to a path from the top, its last part being its new name.</summary>
    public async Task MoveAsync(WorktreeItem item, string newPath)
    {
        ArgumentNullException.ThrowIfNull(item);
        var parts = Parts(newPath);
        WorktreeItem? parent = null;
        if (parts.Length > 1)
        {
            var found = Find(string.Join('/', parts[..^1]));
            // A missing folder gives null, and null's type isn't Folder, so that throws too.
            if (found?.Type != WorktreeItemType.Folder) throw new BotException("That folder isn't there.");
            parent = found;
        }
        JawBot.Check(await _bot.RoomsOrThrow
            .MoveWorktreeItemAsync(Room, Channel, item.Id, parent?.Id ?? Array.Empty<byte>(), parts[^1]).ConfigureAwait(false));
    }

    /// <summary>Puts an item aside. Restoring comes back to where it was.</summary>
    public Task DeleteAsync(WorktreeItem item) => ChangeAsync(item, WorktreeOp.Delete);
    /// <summary>Brings a deleted item back.</summary>
    public Task RestoreAsync(WorktreeItem item) => ChangeAsync(item, WorktreeOp.Restore);
    /// <summary>Stops anyone, the author included, from writing to it.</summary>
    public Task LockAsync(WorktreeItem item) => ChangeAsync(item, WorktreeOp.Lock);
    /// <summary>Lifts a lock.</summary>
    public Task UnlockAsync(WorktreeItem item) => ChangeAsync(item, WorktreeOp.Unlock);

    /// <summary>Names a file's version, so it goes by the name instead of the event's.</summary>
    public async Task NameVersionAsync(WorktreeItem file, string name)
    {
        ArgumentNullException.ThrowIfNull(file);
        // Text files name their latest edit. Other files name their current version's event. It
        // throws only when neither exists.
        var version = file.TextEdits.Count > 0 ? file.TextEdits[^1].Id : file.Current?.EventId
            ?? throw new BotException("This file has no version to name yet.");
        JawBot.Check(await _bot.RoomsOrThrow.NameVersionAsync(Room, Channel, file.Id, version, name).ConfigureAwait(false));
    }

    /// <summary>Deletes the worktree's transport bytes now — anything that was deleted, or
    /// replaced by a text that's now composed.</summary>
    public Task MaintainAsync() => _bot.RoomsOrThrow.MaintainWorktreeAsync(Room, Channel);

    private async Task ChangeAsync(WorktreeItem item, WorktreeOp op)
    {
        ArgumentNullException.ThrowIfNull(item);
        JawBot.Check(await _bot.RoomsOrThrow.ChangeWorktreeItemAsync(Room, Channel, item.Id, op).ConfigureAwait(false));
    }

    /// <summary>
    /// Every path that creates or moves something goes through here.
    /// </summary>
    private static string[] Parts(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Slashes split the path, and empty or blank parts are dropped, so " a//b " becomes "a"
        // and "b".
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A path must have 1 to 32 parts, each a name the worktree accepts.
        if (parts.Length == 0 || parts.Length > Worktree.MaxDepth || parts.Any(p => !WorktreeChange.IsValidName(p)))
            throw new BotException("That path can't be used in a worktree.");
        return parts;
    }
}
