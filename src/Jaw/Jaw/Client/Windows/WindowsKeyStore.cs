using System.Runtime.Versioning;
using Jaw.Client.UI.Identity;

namespace Jaw.Client.Windows;

/// <summary>
/// The identity vault, kept as a protected file in the app's folder.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsKeyStore(AppPaths paths) : IKeyStore
{
    public ValueTask<byte[]?> LoadAsync() => ValueTask.FromResult(ProtectedFile.Read(paths.IdentityVault));

    public ValueTask SaveAsync(byte[] vault)
    {
        ProtectedFile.Write(paths.IdentityVault, vault);
        // The write finishes before returning, so a completed ValueTask is enough.
        return default;
    }

    public ValueTask DeleteAsync()
    {
        // Goes through ProtectedFile, the same as Load and Save.
        ProtectedFile.Delete(paths.IdentityVault);
        return default;
    }

    public ValueTask<bool> RequestPersistenceAsync() =>
        // No quota to ask about, and nothing evicts it while the folder does.
        ValueTask.FromResult(true);
}
