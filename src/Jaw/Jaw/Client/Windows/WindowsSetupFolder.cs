using System.ComponentModel;
using System.Diagnostics;
using Jaw.Client.UI.Updates;

namespace Jaw.Client.Windows;

/// <summary>The folder the setup files are saved to, for the page that hands it to the user.</summary>
public static class WindowsSetupFolder
{
    /// <summary>
    /// <i>Downloads\Jaw</i> under the signed-in user's profile, with a button that shows it in Explorer.
    /// </summary>
    public static FolderSetupFiles Create() => new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Jaw"),
        """Downloads\Jaw""", "Show in folder", ShowAsync);

    private static Task<string?> ShowAsync(string folder)
    {
        try
        {
            // ArgumentList quotes the folder, so a profile path with spaces reaches Explorer as
            // one argument.
            var info = new ProcessStartInfo("explorer.exe");
            info.ArgumentList.Add(folder);
            info.UseShellExecute = false;
            // This disposes only the process handle. Explorer keeps running.
            using (Process.Start(info))
            {
            }
            return Task.FromResult<string?>(null);
        }
        catch (Win32Exception)
        {
            // The message gives the path, so the user can still find the files by hand.
            return Task.FromResult<string?>("Couldn't open Explorer. The files are in " + folder + ".");
        }
    }
}
