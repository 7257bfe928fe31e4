using System;
using System.IO;
using System.Threading.Tasks;
using Jaw.Client.UI.Files;
using Jaw.Client.UI.Worktrees.Sync;
using WinForms = System.Windows.Forms;

namespace Jaw.Client.Windows.Sync;

/// <summary>
/// Lets the user pick a folder to make an app package from on Windows: a real folder
/// dialog, then the chosen folder read through the shared signed-files reader.
/// </summary>
public sealed class WindowsFolderReader : IFolderReader
{
    private readonly Func<WinForms.Form?> _owner;

    /// <param name="owner">The window the dialog should be parented to; evaluated on the UI
    /// thread right before showing it (the reader is built before the host window exists).</param>
    public WindowsFolderReader(Func<WinForms.Form?> owner)
        => _owner = owner;

    public string? Unavailable => null;

    public async Task<(PickedFolder? folder, string? error)> PickAsync()
    {
        string? chosen = null;
        WinForms.Form? owner = _owner();
        // The dialog must run on the thread that owns the window; Invoke blocks until it closes,
        // so "chosen" is set before it is read.
        if (owner is not null && owner.InvokeRequired)
        {
            owner.Invoke(Show);
        }
        else
        {
            Show();
        }
        if (chosen is null)
        {
            return (null, null);
        }

        string path;
        try
        {
            path = Path.GetFullPath(chosen);
            string? root = Path.GetPathRoot(path);
            // A drive root is turned away so a whole disk isn't packaged, e.g. "D:\" and "D:" both
            // match root "D:\".
            if (!Directory.Exists(path) || root is null || root.Length <= 0 || string.Equals(Path.TrimEndingDirectorySeparator(path), Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase))
            {
                return (null, "Pick a folder, not a whole drive.");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return (null, "That folder can't be used.");
        }

        using DiskSyncFolder folder = new(path, watch: false);
        return await SignedFiles.ReadFolderAsync(folder, new DirectoryInfo(path).Name);

        void Show()
        {
            using WinForms.FolderBrowserDialog dialog = new()
            {
                Description = "Folder to make an app package from",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = false,
            };
            // The owner is asked again here, on the UI thread, because the window may exist only
            // now.
            if (dialog.ShowDialog(_owner()) == WinForms.DialogResult.OK)
            {
                chosen = dialog.SelectedPath;
            }
        }
    }
}
