/*
 * Tests a disk-backed sync folder and the Windows data wipe against temp directories that Dispose
 * removes. The folder tests cover writes that land through a .jawpart file, a change event from
 * the watcher, refusal of paths that escape the root or go through a symbolic link, moves that
 * won't overwrite, and a scan that returns null when the root is gone. The wipe tests check that
 * data is removed even when a file is read-only, and that a folder holding node.key is refused.
 */
using Jaw.Client.Windows;
using Jaw.Client.Windows.Sync;

namespace Jaw.Tests.Windows;

public sealed class WindowsTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("jaw-windows-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task APulledFileLandsWholeAndTheWatcherSaysSo()
    {
        using var folder = new DiskSyncFolder(Path.Combine(_dir, "sync"), watch: true);
        var changed = new TaskCompletionSource();
        folder.Changed += () => changed.TrySetResult();

        var entry = await folder.WriteAsync("docs/a.txt", "hello"u8.ToArray());
        Assert.Equal(5, entry!.Size);
        Assert.Equal("hello"u8.ToArray(), await folder.ReadAsync("docs/a.txt"));
        // After a completed write no .jawpart partial file may remain beside the target.
        Assert.False(File.Exists(Path.Combine(folder.Root, "docs", "a.txt.jawpart")));
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Scan lists directories as well as files, with forward-slash relative paths; Order
        // removes any dependence on enumeration order.
        Assert.Equal(["docs", "docs/a.txt"], (await folder.ScanAsync())!.Select(e => e.Path).Order());
    }

    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("docs/../../outside.txt")]
    [InlineData("/etc/outside.txt")]
    [InlineData("link/inside-the-link.txt")]
    public async Task WritesStayInsideTheFolderAndOffLinks(string path)
    {
        using var folder = new DiskSyncFolder(Path.Combine(_dir, "sync"), watch: false);
        Directory.CreateSymbolicLink(Path.Combine(folder.Root, "link"), Directory.CreateDirectory(Path.Combine(_dir, "elsewhere")).FullName);

        Assert.Null(await folder.WriteAsync(path, [1]));
        // Searching all of _dir, including the link target, proves nothing was written anywhere,
        // not just kept out of the root.
        Assert.Empty(Directory.EnumerateFiles(_dir, "*.txt", SearchOption.AllDirectories));
        // The ?? [] covers a scan that returns null, and links must not appear in the listing.
        Assert.DoesNotContain(await folder.ScanAsync() ?? [], e => e.Path.StartsWith("link"));
    }

    [Fact]
    public async Task AMoveNeverReplacesAFileAndAMissingFolderIsNoEmptyOne()
    {
        using var folder = new DiskSyncFolder(Path.Combine(_dir, "sync"), watch: false);
        await folder.WriteAsync("a.txt", [1]);
        await folder.WriteAsync("b.txt", [2]);
        // The move returns false because b.txt exists, and b.txt keeps its own content.
        Assert.False(await folder.MoveAsync("a.txt", "b.txt"));
        Assert.Equal([2], await folder.ReadAsync("b.txt"));

        Directory.Delete(folder.Root, true);
        // A missing root yields null rather than an empty list, so it can't be taken for a folder
        // whose files were all deleted.
        Assert.Null(await folder.ScanAsync());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task TheWipeDeletesTheAppsDataButRefusesANodesFolder(bool holdsNodeKey)
    {
        var paths = new AppPaths(Path.Combine(_dir, "Jaw"));
        Directory.CreateDirectory(paths.Tor);
        File.WriteAllBytes(paths.IdentityVault, [1]);
        // A read-only vault makes the successful wipe prove it can remove read-only files.
        File.SetAttributes(paths.IdentityVault, FileAttributes.ReadOnly);
        if (holdsNodeKey)
            File.WriteAllBytes(Path.Combine(paths.Root, "node.key"), [1]);

        // The task is started before branching and awaited in either case; with node.key present
        // it throws and the vault is left in place.
        var wipe = new WindowsDeviceWipe(paths).WipeDataAsync();
        if (holdsNodeKey)
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => wipe);
            Assert.True(File.Exists(paths.IdentityVault));
        }
        else
        {
            await wipe;
            Assert.False(Directory.Exists(paths.Root));
        }
    }
}
