/*
 * Tests FolderSyncService between a disk folder and a worktree channel, using an in-process
 * TestNode and a DiskHost that opens plain folders. Each sync pass is run explicitly with
 * SyncNowAsync. The first test syncs in both directions and holds local deletions as pending until
 * they are answered. It also shows that a new service started later resumes the same folder. The
 * second test shows a folder renamed in the worktree being renamed on disk with its files. The
 * third shows the refusals.
 */
using Jaw.Client.UI.Worktrees.Sync;
using Jaw.Client.Windows.Sync;
using Jaw.Core.Rooms;

namespace Jaw.Tests.ClientUI;

public class FolderSyncTests
{
    /// <summary>The host's side as a desktop has it, over a plain disk folder; a drive's root is refused.</summary>
    sealed class DiskHost : ISyncFolderHost
    {
        /// <summary>
        /// Null means the host is available; the hostless service in the third test returns its own
        /// Unavailable text instead.
        /// </summary>
        public string? Unavailable => null;
        public bool PicksFolders => true;
        public string Describe(string folder) => folder;
        public string Suggest(string room, string worktree) => "";
        public Task<string?> ChooseAsync(string suggested) => Task.FromResult<string?>(null);
        /// <summary>
        /// A folder of "/" is refused with the problem text that the third test expects. Any other
        /// folder opens as a DiskSyncFolder with watch set to false.
        /// </summary>
        public Task<(ISyncFolder? folder, string? problem)> OpenAsync(string folder, string room, string worktree, bool interactive) =>
            Task.FromResult<(ISyncFolder?, string?)>(folder == "/" ? (null, "Pick a folder, not a whole drive.") : (new DiskSyncFolder(folder, watch: false), null));
    }

    /// <summary>
    /// Downloads everything, with an empty set passed as the third setting.
    /// </summary>
    static SyncSettings Everything(string folder) => new(folder, SyncDownloads.Everything, new HashSet<string>());

    [Fact]
    public async Task AFolderAndAWorktreeChannelKeepInStepAndADeletionWaitsForAnAnswer()
    {
        await using var node = new TestNode();
        await using var ana = await Person.StartAsync(node, "Ana");
        var room = await ana.Rooms.CreateAsync("Team", "", RoomKind.MultiChannel, RoomVisibility.Private);
        Assert.Null(await ana.Rooms.CreateChannelAsync(room, "Files", ChannelKind.Worktree));
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Read anew at each call, so each assertion sees the room state after the latest sync.
        var tree = () => ana.Rooms.Get(room)!.State!.Worktree("files")!;
        using var sync = new FolderSyncService(ana.Identity, ana.Rooms, ana.Store, new DiskHost());

        // TurnOnAsync returns null on success, or the problem text otherwise.
        Assert.Null(await sync.TurnOnAsync(room, "files", Everything(dir)));
        var session = sync.Session(room, "files")!;
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "hello");
        await session.SyncNowAsync();
        var notes = Assert.Single(tree().Items, i => i.Name == "notes.txt");
        // Added on the worktree's side; the next pass writes it into the folder.
        Assert.Null(await ana.Rooms.AddWorktreeFileAsync(room, "files", [], "plan.txt", "text/plain", "the plan"u8.ToArray()));
        await session.SyncNowAsync();
        Assert.Equal("the plan", File.ReadAllText(Path.Combine(dir, "plan.txt")));

        // Both deleted here: nothing goes from the worktree until the answer, which keeps the plan.
        File.Delete(Path.Combine(dir, "notes.txt"));
        File.Delete(Path.Combine(dir, "plan.txt"));
        await session.SyncNowAsync();
        // Both local deletions wait as pending, in path order, while the worktree still holds both
        // items.
        Assert.Equal(["notes.txt", "plan.txt"], session.PendingDeletes.Select(p => p.Path));
        Assert.DoesNotContain(tree().Items, tree().IsDeleted);
        // Only notes.txt is confirmed, by its Hex. That deletes it from the worktree, while
        // plan.txt is kept and written back to the folder with "the plan".
        await session.AnswerDeletesAsync(new HashSet<string> { notes.Hex });
        Assert.True(tree().IsDeleted(tree().Item(notes.Id)!));
        Assert.Equal("the plan", File.ReadAllText(Path.Combine(dir, "plan.txt")));

        // Signed out and back: the sync goes on.
        await sync.StopAsync();
        // A new service over the same identity, rooms and store. StartAsync brings back the
        // session with the folder chosen earlier.
        using var again = new FolderSyncService(ana.Identity, ana.Rooms, ana.Store, new DiskHost());
        await again.StartAsync();
        Assert.Equal(dir, again.Session(room, "files")!.Settings.Folder);
        await again.StopAsync();
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public async Task AFolderRenamedInTheWorktreeIsRenamedHereWithItsFiles()
    {
        await using var node = new TestNode();
        await using var ana = await Person.StartAsync(node, "Ana");
        var room = await ana.Rooms.CreateAsync("Team", "", RoomKind.MultiChannel, RoomVisibility.Private);
        Assert.Null(await ana.Rooms.CreateChannelAsync(room, "Files", ChannelKind.Worktree));
        var dir = Directory.CreateTempSubdirectory().FullName;
        var tree = () => ana.Rooms.Get(room)!.State!.Worktree("files")!;
        using var sync = new FolderSyncService(ana.Identity, ana.Rooms, ana.Store, new DiskHost());
        Assert.Null(await sync.TurnOnAsync(room, "files", Everything(dir)));
        var session = sync.Session(room, "files")!;
        Directory.CreateDirectory(Path.Combine(dir, "docs"));
        File.WriteAllText(Path.Combine(dir, "docs", "a.txt"), "hi");
        await session.SyncNowAsync();

        var docs = Assert.Single(tree().Items, i => i.Name == "docs");
        Assert.Null(await ana.Rooms.MoveWorktreeItemAsync(room, "files", docs.Id, [], "papers"));
        // Two passes run before the folder is checked.
        await session.SyncNowAsync();
        await session.SyncNowAsync();
        Assert.Equal("hi", File.ReadAllText(Path.Combine(dir, "papers", "a.txt")));
        // After the rename, the old "docs" folder leaves no deletion waiting for an answer.
        Assert.Empty(session.PendingDeletes);
        await sync.StopAsync();
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public async Task SyncIsRefusedForAChannelWithoutFilesAFolderTheHostRefusesAndWithoutAHost()
    {
        await using var node = new TestNode();
        await using var ana = await Person.StartAsync(node, "Ana");
        var room = await ana.Rooms.CreateAsync("Team", "", RoomKind.MultiChannel, RoomVisibility.Private);
        Assert.Null(await ana.Rooms.CreateChannelAsync(room, "Files", ChannelKind.Worktree));
        using var sync = new FolderSyncService(ana.Identity, ana.Rooms, ana.Store, new DiskHost());
        using var hostless = new FolderSyncService(ana.Identity, ana.Rooms, ana.Store);

        // "main" is not a worktree channel, so it is refused before the host is asked.
        Assert.Equal("This channel has no files to sync.", await sync.TurnOnAsync(room, "main", Everything(Path.GetTempPath())));
        Assert.Equal("Pick a folder, not a whole drive.", await sync.TurnOnAsync(room, "files", Everything("/")));
        // A service built without a host returns its own Unavailable text.
        Assert.Equal(hostless.Unavailable, await hostless.TurnOnAsync(room, "files", Everything(Path.GetTempPath())));
        // None of the refusals leaves a session behind.
        Assert.Null(sync.Session(room, "files"));
    }
}
