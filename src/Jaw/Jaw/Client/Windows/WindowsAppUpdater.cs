/*
 * Installs a downloaded release. CreateDownload saves each release file into a folder named after
 * the release number, and InstallAsync reads the archive back from that same folder. InstallAsync
 * unpacks it on a worker thread, checks for Jaw.exe, then starts a batch script and asks the main
 * window to quit. The script waits until this process id is gone, copies the unpacked files over
 * the app folder, then restarts Jaw.exe with this run's arguments.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using Jaw.Client.UI.Updates;
using Jaw.Core.Updates;

namespace Jaw.Client.Windows;

/// <summary>
/// Replaces this app's folder with a newer jaw-windows.zip. Windows won't let a running app write
/// to its own folder, so the copy waits until the app has closed.
/// </summary>
/// <remarks>
/// Per-user install, no elevation.
/// </remarks>
internal sealed class WindowsAppUpdater(Func<MainForm> form) : IAppUpdater
{
    public const string Archive = "jaw-windows.zip";

    internal static readonly string UpdatesRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaw", "updates");

    public string Product => "windows-x64";

    public Stream CreateDownload(ReleaseBundle bundle, ReleaseFile file)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(file);
        var folder = DownloadDir(bundle);
        Directory.CreateDirectory(folder);
        // FileMode.Create truncates an existing file, so downloading the same release again
        // overwrites the earlier copy.
        return new FileStream(Path.Combine(folder, file.Name), FileMode.Create, FileAccess.Write);
    }

    public Task<string?> InstallAsync(ReleaseBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var archive = Path.Combine(DownloadDir(bundle), Archive);
        if (!File.Exists(archive))
        {
            // A missing archive is returned as the problem message, not thrown.
            return Task.FromResult<string?>($"The release doesn't contain {Archive}.");
        }
        return Task.Run(() =>
        {
            var unpacked = Path.Combine(DownloadDir(bundle), "app");
            Unpack(archive, unpacked);
            if (!File.Exists(Path.Combine(unpacked, "Jaw.exe")))
            {
                return "The release doesn't contain Jaw.exe.";
            }

            // Without the trailing separator, the quoted path in the script would end in \", which
            // command-line parsing reads as an escaped quote.
            var appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            StartFinisher(Path.Combine(DownloadDir(bundle), "install.cmd"), Environment.ProcessId,
                unpacked, appDir, Environment.GetCommandLineArgs().Skip(1));

            var window = form();
            // This runs on a pool thread, so Quit is posted to the UI thread. If form() returns
            // null, nothing quits, and the script keeps polling until the process ends some other
            // way.
            window?.BeginInvoke(window.Quit);
            return (string?)null;
        });
    }

    private static string DownloadDir(ReleaseBundle bundle) =>
        Path.Combine(UpdatesRoot, bundle.Manifest.Release.ToString(CultureInfo.InvariantCulture));

    private static void Unpack(string archive, string target)
    {
        if (Directory.Exists(target))
        {
            // Clears an earlier unpack, so that files from it aren't copied in with this release.
            Directory.Delete(target, true);
        }
        Directory.CreateDirectory(target);
        // The trailing separator stops a sibling such as "...\app2\x" from passing the StartsWith
        // check for "...\app".
        var root = Path.GetFullPath(target) + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(archive);
        foreach (var entry in zip.Entries)
        {
            // A published archive isn't allowed to name files outside the folder.
            var destination = Path.GetFullPath(Path.Combine(target, entry.FullName));
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("An entry in the release points outside its folder.");
            }
            // Zip entries that name a directory end in a slash and have no content to extract.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(destination);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, true);
        }
    }

    /// <summary>
    /// The script that outlives this process. It waits for the app to close before it copies the
    /// new version in: Windows won't let a running app write to its own folder.
    /// </summary>
    internal static Process? StartFinisher(
        string script, int waitFor, string from, string appDir, IEnumerable<string> args)
    {
        var arguments = string.Join(' ', args.Select(a => $"\"{a}\""));
        var system = Environment.SystemDirectory;
        // chcp 65001 lets cmd read the paths correctly, because the script is written as UTF-8.
        // find looks for " pid " with spaces so that pid 12 doesn't match 123. Robocopy /E copies
        // subfolders, and it retries a locked file 10 times, 1 second apart.
        File.WriteAllText(script, $"""
        @echo off
        chcp 65001 >nul
        rem Written by Jaw to finish an update: wait for the app to close, copy the new version in, start it.
        :wait
        "{system}\tasklist.exe" /FI "PID eq {waitFor}" /NH 2>nul | "{system}\find.exe" " {waitFor} " >nul && ("{system}\timeout.exe" /t 1 /nobreak >nul & goto wait)
        "{system}\Robocopy.exe" "{from}" "{appDir}" /E /R:10 /W:1 /NFL /NDL /NJH /NJS >nul
        start "" "{Path.Combine(appDir, "Jaw.exe")}" {arguments}
        """);
        // cmd /c runs the script hidden and without a window.
        return Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
        {
            CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden,
        });
    }
}
