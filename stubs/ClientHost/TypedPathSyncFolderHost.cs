// Stand-in for the Windows folder picker (003's WindowsSyncFolderHost): the folder to keep in sync with a
// worktree is a path typed into the sync panel, opened as 003's own DiskSyncFolder (linked), as the Windows
// client does where it can't use Cloud Files placeholders.
using Jaw.Client.UI.Worktrees.Sync;
using Jaw.Client.Windows.Sync;

namespace Jaw.ClientHost;

/// <summary>Folder sync over a typed path; the path offered first is under the host's data folder.</summary>
internal sealed class TypedPathSyncFolderHost(string root) : ISyncFolderHost
{
    public string? Unavailable => null;

    /// <summary>The user decides the folder, by typing it.</summary>
    public bool PicksFolders => true;

    public string Describe(string folder) => folder;

    public string Suggest(string room, string worktree) => Path.Combine(root, LocalNames.Safe(room + " - " + worktree));

    /// <summary>There's no dialog here: the path is typed in the field beside the button, which keeps what was typed.</summary>
    public Task<string?> ChooseAsync(string suggested) => Task.FromResult<string?>(null);

    public Task<(ISyncFolder? folder, string? problem)> OpenAsync(string folder, string room, string worktree, bool interactive)
    {
        string full;
        try
        {
            full = Path.GetFullPath(folder);
            // As on Windows: a whole drive (here the file system's root) isn't synced.
            if (Path.TrimEndingDirectorySeparator(full) == Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full) ?? ""))
                return Task.FromResult<(ISyncFolder?, string?)>((null, "Pick a folder, not a whole drive."));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Task.FromResult<(ISyncFolder?, string?)>((null, "That folder can't be used."));
        }
        try
        {
            return Task.FromResult<(ISyncFolder?, string?)>((new DiskSyncFolder(full, watch: true), null));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult<(ISyncFolder?, string?)>((null, "That folder can't be used."));
        }
    }
}
