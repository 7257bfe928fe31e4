using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;

namespace Jaw.Client.UI.Identity;

/// <summary>
/// A local blob protected for the signed-in device. The account namespaces the key, so
/// switching profiles can't reveal another account's state, and the derivation is bound
/// to that account's device key: data copied between devices doesn't open elsewhere.
/// </summary>
public abstract class EncryptedAccountStore
{
    private readonly ILocalStore _store;
    private readonly IdentityService _identity;
    private readonly string _purpose;

    protected EncryptedAccountStore(ILocalStore store, IdentityService identity, string purpose)
    {
        _store = store;
        _identity = identity;
        _purpose = purpose;
    }

    /// <summary>The decrypted blob, or <c>null</c> when absent or not this device's.</summary>
    public async ValueTask<byte[]?> LoadAsync(UserId account)
    {
        ArgumentNullException.ThrowIfNull(account);
        // The protector holds key material derived from the device key and is disposed after each
        // call.
        using var protector = Protector(account);
        if (protector is null)
        {
            return null;
        }

        var protectedBytes = await _store.LoadAsync(Key(account));
        // A blob from another device or one that was altered fails to unprotect. Either case comes
        // back as null, the same as absent.
        return protectedBytes is not null && protector.TryUnprotect(protectedBytes, out var plain)
            ? plain
            : null;
    }

    public async ValueTask SaveAsync(UserId account, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(data);
        using var protector = Protector(account);
        if (protector is null)
        {
            // Saving for an account other than the signed-in one silently stores nothing.
            return;
        }

        await _store.SaveAsync(Key(account), protector.Protect(data));
    }

    /// <summary>
    /// One entry per purpose and account, so two stores with different purposes never share a slot.
    /// </summary>
    private string Key(UserId account) => $"{_purpose}:{account}";

    private LocalDataProtector? Protector(UserId account)
    {
        var device = _identity.Device;
        // With no device, or a different account signed in, there's no protector: loads return
        // null and saves are dropped.
        if (device is null || device.UserId != account)
        {
            return null;
        }

        // The exported private key is only needed for the derivation. The finally wipes it even if
        // the constructor throws.
        var key = device.DeviceKey.ExportPrivateKey();
        try
        {
            return new LocalDataProtector(key, _purpose);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }
}
