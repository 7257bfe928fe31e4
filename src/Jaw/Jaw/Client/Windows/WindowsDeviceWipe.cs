using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;

namespace Jaw.Client.Windows;

/// <summary>
/// Deletes everything the app keeps on this machine: its data folder, the downloaded updates and
/// the WebView2 profile.
/// </summary>
public sealed class WindowsDeviceWipe(AppPaths paths, ITorTransport? tor = null) : IDeviceWipe
{
    public async ValueTask WipeAsync()
    {
        // Data goes first: this disposes the tor transport, whose process may hold files in that
        // folder.
        await WipeDataAsync();
        FolderWipe.DeleteContents(WindowsAppUpdater.UpdatesRoot);
        FolderWipe.DeleteContents(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaw.WebView2"));
    }

    /// <summary>
    /// Delete the app's data folder, with the identity, the tor directory and the store.
    /// </summary>
    /// <remarks>
    /// The tor process may still hold its folder after the transport is disposed, so the wipe is
    /// repeated a few times while the tor folder is still there.
    /// </remarks>
    internal async Task WipeDataAsync()
    {
        (tor as IDisposable)?.Dispose();
        Wipe(paths.Root);
        var torFolder = paths.Tor;
        // There are at most four retries, 500 ms apart, so the wipe waits about two seconds longer
        // at most.
        for (int attempt = 0; attempt < 4 && Directory.Exists(torFolder); attempt++)
        {
            await Task.Delay(500);
            Wipe(paths.Root);
        }
    }

    internal static void Wipe(string root)
    {
        if (!Directory.Exists(root))
        {
            return;
        }
        // A folder with node.key is refused before anything in it is touched.
        if (File.Exists(Path.Combine(root, "node.key")))
        {
            throw new InvalidOperationException(
                "This folder holds a node's keys, not the Windows app's data; refusing to delete it.");
        }
        // The contents go first. Then the folder itself is deleted, which only works once it is
        // empty.
        FolderWipe.DeleteContents(root);
        try
        {
            Directory.Delete(root);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Empty, but something still holds a handle on the folder itself.
        }
    }
}

/// <summary>
/// Empties a folder without deleting the folder, clearing read-only attributes on the way.
/// Best-effort per entry, because another process may be holding one file.
/// </summary>
internal static class FolderWipe
{
    public static void DeleteContents(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }
        // Files go first, with read-only cleared, so one locked or read-only file doesn't stop the
        // rest. The subfolders follow.
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            try
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
        // A subfolder still holding a locked file stays. Its siblings are still deleted.
        foreach (var subdirectory in Directory.EnumerateDirectories(directory))
        {
            try
            {
                Directory.Delete(subdirectory, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
