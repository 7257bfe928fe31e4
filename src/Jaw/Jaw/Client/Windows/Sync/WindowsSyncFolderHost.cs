using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Jaw.Client.UI.Worktrees.Sync;
using WinForms = System.Windows.Forms;

namespace Jaw.Client.Windows.Sync;

/// <summary>
/// The sync-worktree feature, wired up on Windows: a real folder picker, part of the
/// ordinary Windows shell instead of a path you type.
/// </summary>
public sealed class WindowsSyncFolderHost : ISyncFolderHost
{
    private readonly Func<WinForms.Form?> _owner;

    /// <param name="owner">The window the dialog should be parented to; evaluated on the UI
    /// thread right before showing it (the host window doesn't exist yet when the host is
    /// built).</param>
    public WindowsSyncFolderHost(Func<WinForms.Form?> owner)
        => _owner = owner;

    public string? Unavailable => null;
    public bool PicksFolders => true;

    public string Describe(string folder)
        => folder;

    /// <summary>
    /// The room and worktree names go through LocalNames.Safe, so they form a single folder name
    /// under the user profile.
    /// </summary>
    public string Suggest(string room, string worktree)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Jaw", LocalNames.Safe(room + " - " + worktree));

    public Task<string?> ChooseAsync(string suggested)
    {
        string? chosen = null;
        WinForms.Form? owner = _owner();
        if (owner is not null && owner.InvokeRequired)
        {
            // Invoke blocks until the dialog closes, so the result is in hand before the Task is
            // returned.
            owner.Invoke(Show);
        }
        else
        {
            Show();
        }
        return Task.FromResult(chosen);

        void Show()
        {
            using WinForms.FolderBrowserDialog dialog = new()
            {
                Description = "Folder to keep in sync with this worktree",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true,
                InitialDirectory = suggested is not null && Directory.Exists(Path.GetDirectoryName(suggested))
                    ? Path.GetDirectoryName(suggested)! : "",
            };
            if (dialog.ShowDialog(_owner()) == WinForms.DialogResult.OK)
            {
                chosen = dialog.SelectedPath;
            }
        }
    }

    public Task<(ISyncFolder? folder, string? problem)> OpenAsync(string folder, string room, string worktree, bool interactive)
    {
        string full;
        try
        {
            full = Path.GetFullPath(folder);
            string? root = Path.GetPathRoot(full);
            // Same drive-root refusal as for packaging: syncing a whole drive is not allowed.
            if (root is null || root.Length <= 0 || string.Equals(Path.TrimEndingDirectorySeparator(full), Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult<(ISyncFolder?, string?)>((null, "Pick a folder, not a whole drive."));
            }
            // Created here so the cloud or disk folder below always opens an existing path.
            Directory.CreateDirectory(full);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Task.FromResult<(ISyncFolder?, string?)>((null, "That folder can't be used."));
        }

        // Cloud Files placeholders are only attempted on Windows 10 build 17763 or later; older
        // systems go straight to a plain disk folder.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
        {
            // The current synchronization context goes along, so the cloud folder can post work
            // back to this thread; why it failed is not used.
            CloudFilesSyncFolder? cloud = CloudFilesSyncFolder.TryOpen(full, SynchronizationContext.Current, out _);
            if (cloud is not null)
            {
                return Task.FromResult<(ISyncFolder?, string?)>((cloud, null));
            }
        }
        // Anything else here can't take placeholders, so its files are watched directly.
        return Task.FromResult<(ISyncFolder?, string?)>((new DiskSyncFolder(full, watch: true), null));
    }
}
