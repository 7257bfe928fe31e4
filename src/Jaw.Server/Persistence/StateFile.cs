namespace Jaw.Server.Persistence;

/// <summary>
/// A state file written whole or not at all: the bytes go to a staging name beside it, reach the disk, and then
/// replace the file in one move, so a crash leaves either the old file or the new one, never half of one.
/// </summary>
public static class StateFile
{
    /// <summary>Replaces the file at <paramref name="path"/> with <paramref name="bytes"/>; its folder must exist.</summary>
    public static void Write(string path, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var stage = path + ".new";
        using (var file = new FileStream(stage, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            file.Write(bytes);
            file.Flush(flushToDisk: true);
        }
        File.Move(stage, path, overwrite: true);
    }

    /// <summary>The file's bytes, or null when there is no such file (or folder).</summary>
    public static byte[]? Read(string path)
    {
        try
        {
            return File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }
}
