using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Jaw.Client.Windows;

/// <summary>
/// A file whose bytes are sealed with Windows data protection for the signed-in user, so another
/// account on this machine, or a copy of the file taken to another one, can't open it.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ProtectedFile
{
    /// <summary>Ties the sealed bytes to this app as well as to the user.</summary>
    private static readonly byte[] Entropy = "jaw/protected-file/v1"u8.ToArray();

    /// <summary>The file's bytes, or null when there is no file.</summary>
    public static byte[]? Read(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        return ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
    }

    /// <summary>
    /// Seals and writes the bytes to a file beside it, then moves that over the old one, so a crash
    /// leaves either the old file or the new one.
    /// </summary>
    public static void Write(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var part = path + ".part";
        File.WriteAllBytes(part, ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser));
        File.Move(part, path, true);
    }

    /// <summary>Deletes the file; a file that isn't there counts as deleted.</summary>
    public static void Delete(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
