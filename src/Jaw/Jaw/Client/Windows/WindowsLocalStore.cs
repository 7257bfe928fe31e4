using System.Text;
using System.Runtime.Versioning;
using Jaw.Client.UI.Messaging;

namespace Jaw.Client.Windows;

/// <summary>
/// Each key is a protected file in the store folder. The key is in the file name, as the hex of its
/// UTF-8 bytes so that anything goes, and is at most <see cref="MaxKeyBytes"/> bytes long, well
/// under any file name limit.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsLocalStore(AppPaths paths) : ILocalStore
{
    public const int MaxKeyBytes = 120;

    public ValueTask<byte[]?> LoadAsync(string key) => ValueTask.FromResult(ProtectedFile.Read(PathOf(key)));

    public ValueTask SaveAsync(string key, byte[] data)
    {
        ProtectedFile.Write(PathOf(key), data);
        return default;
    }

    public ValueTask DeleteAsync(string key)
    {
        ProtectedFile.Delete(PathOf(key));
        return default;
    }

    internal string PathOf(string key)
    {
        // An empty key would give a file named only ".bin".
        ArgumentException.ThrowIfNullOrEmpty(key);
        // For example, key "ab" becomes bytes 61 62 and file "6162.bin". Hex keeps any character
        // legal in a file name.
        var bytes = Encoding.UTF8.GetBytes(key);
        // At 120 bytes the name is 240 hex characters plus ".bin", 244 in all, under the usual 255
        // limit.
        if (bytes.Length > MaxKeyBytes)
        {
            throw new ArgumentException($"Store keys are at most {MaxKeyBytes} bytes.", nameof(key));
        }
        return System.IO.Path.Combine(paths.Store, Convert.ToHexString(bytes) + ".bin");
    }
}
