namespace Jaw.Server;

/// <summary>
/// Files and folders only the account running the node may read: the node key, forwarder and app keys, and the state
/// folders beside them. On Unix that is mode 0600 for a file and 0700 for a folder; Windows has no such mode, so there
/// a file gets the folder's inherited access.
/// </summary>
public static class SecretFile
{
    private const UnixFileMode OwnerFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    private const UnixFileMode OwnerFolder = OwnerFile | UnixFileMode.UserExecute;
    private const UnixFileMode Others = UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute
                                        | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;

    /// <summary>
    /// Creates the folder, owner-only, when it is missing. An existing folder keeps the access it has: the operator may
    /// have shared it on purpose. A null or empty path (a file in the working folder) does nothing.
    /// </summary>
    public static void EnsureDirectory(string? path)
    {
        if (string.IsNullOrEmpty(path) || Directory.Exists(path))
            return;
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(path);
        else
            Directory.CreateDirectory(path, OwnerFolder);
    }

    /// <summary>
    /// Writes a new file, owner-only from the moment it exists, and flushed to disk. Throws IOException when the file
    /// is already there, so a secret is never written over another.
    /// </summary>
    public static void WriteNew(string path, ReadOnlySpan<byte> bytes)
    {
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = OwnerFile;
        using var file = new FileStream(path, options);
        file.Write(bytes);
        file.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Who else may read the file, in words ("readable by its group"), or null when only its owner may (and always on
    /// Windows, where this is not checked).
    /// </summary>
    public static string? DescribeExposure(string path)
    {
        if (OperatingSystem.IsWindows())
            return null;
        var mode = File.GetUnixFileMode(path) & Others;
        if (mode == 0)
            return null;
        var who = new List<string>();
        if ((mode & (UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute)) != 0)
            who.Add("its group");
        if ((mode & (UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute)) != 0)
            who.Add("every account");
        return $"open to {string.Join(" and ", who)} (mode {Convert.ToString((int)File.GetUnixFileMode(path), 8)})";
    }
}
