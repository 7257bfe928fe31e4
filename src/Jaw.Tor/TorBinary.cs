using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Jaw.Tor;

/// <summary>
/// Finds the tor binary: the one named in configuration, else the one
/// bundled under the application's <c>tor/RID/</c>, else whatever on
/// PATH is already there.
///
/// Nothing is downloaded and nothing asks what is wanted: tor is
/// bundled, a developer's own build is used as it is, and when neither
/// exists tor is said to be unavailable.
/// </summary>
public static class TorBinary
{
    /// <summary>The .NET runtime identifier, or <see langword="null"/> where tor has no bundle.</summary>
    public static string? Platform() =>
        RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            _ => null,
        } is { } architecture
            ? OperatingSystem.IsWindows()
                ? architecture is "x64" ? "win-x64" : null
                : OperatingSystem.IsLinux()
                    ? "linux-" + architecture
                    : OperatingSystem.IsMacOS()
                        ? "osx-" + architecture
                        : null
            : null;

    /// <summary>What the executable is called on this system.</summary>
    public static string FileName =>
        OperatingSystem.IsWindows() ? "tor.exe" : "tor";

    /// <summary>
    /// <paramref name="fallbackDirectory"/> is where a bundled tor that
    /// cannot be marked executable where it sits is copied to run from.
    /// </summary>
    public static (string Path, string Source)? Find(string? configured, string baseDirectory, string fallbackDirectory)
    {
        // A configured path is final: if it is missing, tor is unavailable rather than falling
        // back to a bundle or PATH.
        if (configured is not null)
            return File.Exists(configured) ? (configured, "Jaw:Tor:Path") : null;

        // Only platforms with a bundle get a runtime identifier; everything else, including
        // Windows on Arm64, goes straight to PATH.
        if (Platform() is { } platform)
        {
            var bundled = Path.Combine(baseDirectory, "tor", platform, FileName);

            if (File.Exists(bundled))
                return (MakeRunnable(bundled, Path.Combine(fallbackDirectory, platform)), "bundled");
        }

        var onPath = OnPath();

        return onPath is null ? null : (onPath, "PATH");
    }

    private static string? OnPath()
    {
        // An unset PATH yields no entries, and empty entries between separators are skipped.
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // Quotes around a PATH entry are stripped, since a quoted directory would
                // otherwise never match.
                var candidate = Path.Combine(directory.Trim('"'), FileName);

                if (File.Exists(candidate))
                    return candidate;
            }
            catch (ArgumentException)
            {
                // A malformed PATH entry says nothing about the rest.
            }
        }

        return null;
    }

    /// <summary>
    /// Packaging does not always keep mode bits. They are corrected where
    /// the directory allows; where it does not, the directory's files are
    /// copied somewhere that does.
    /// </summary>
    private static string MakeRunnable(string bundled, string fallback)
    {
        // Windows has no mode bits, so a bundled tor there is used where it sits.
        if (OperatingSystem.IsWindows() || IsExecutable(bundled))
            return bundled;

        try
        {
            SetExecutable(bundled);

            return bundled;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            // The whole directory is copied, not only the executable, so anything tor loads from
            // beside it comes along.
            var source = Path.GetDirectoryName(bundled)!;

            Directory.CreateDirectory(fallback);

            foreach (var file in Directory.EnumerateFiles(source))
            {
                var copy = Path.Combine(fallback, Path.GetFileName(file));

                // Overwriting keeps the copy in step with the bundle after an update.
                File.Copy(file, copy, overwrite: true);
                // Every copied file is marked executable, since the copy starts from the source's
                // possibly missing bits.
                SetExecutable(copy);
            }

            // The returned path points into the fallback directory, which holds the copy marked
            // executable.
            return Path.Combine(fallback, FileName);
        }
    }

    [UnsupportedOSPlatform("windows")]
    private static bool IsExecutable(string path) =>
        (File.GetUnixFileMode(path) & UnixFileMode.UserExecute) != 0;

    [UnsupportedOSPlatform("windows")]
    private static void SetExecutable(string path) =>
        File.SetUnixFileMode(path,
            File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.UserRead);
}
