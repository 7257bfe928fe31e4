using System.Text;
using Jaw.Client.UI.Messaging;
using Jaw.Core.Crypto;

namespace Jaw.Client.UI.Identity;

/// <summary>
/// A second device passphrase. A fixed marker is sealed under it; when that passphrase is
/// recognised, the device's stored data can be wiped.
/// </summary>
public sealed class PanicPassphrase
{
    public const string StoreKey = "panic-passphrase:v1";

    /// <summary>
    /// This fixed plaintext is sealed under the panic passphrase; opening the vault and getting
    /// these bytes back is the only thing that counts as a match.
    /// </summary>
    static readonly byte[] Marker = Encoding.UTF8.GetBytes("jaw/panic-passphrase/v1");
    readonly ILocalStore store;
    readonly IDeviceWipe wipe;

    public PanicPassphrase(ILocalStore store, IDeviceWipe wipe)
    {
        this.store = store;
        this.wipe = wipe;
    }

    /// <summary>Whether a panic passphrase has been set.</summary>
    public async Task<bool> IsSetAsync() => await store.LoadAsync(StoreKey) is not null;

    /// <summary>Seals the marker under the given passphrase and stores it.</summary>
    public async Task SetAsync(string passphrase, VaultParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        await store.SaveAsync(StoreKey, KeyVault.Seal(Marker, passphrase, parameters));
    }

    /// <summary>Removes the trigger only.</summary>
    public ValueTask RemoveAsync() => store.DeleteAsync(StoreKey);

    /// <summary>
    /// Returns true only for the panic passphrase. The opened bytes are compared with the marker in
    /// constant time and then zeroed; a vault that cannot be opened counts as a wrong passphrase.
    /// </summary>
    public async Task<bool> MatchesAsync(string passphrase)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        byte[]? sealed_ = await store.LoadAsync(StoreKey);
        // If no trigger is stored, or the vault won't open, the result is a plain false and
        // nothing is thrown.
        if (sealed_ is null || !KeyVault.TryOpen(sealed_, passphrase, out byte[] candidate))
            return false;
        try { return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(candidate, Marker); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(candidate); }
    }

    /// <summary>Wipes the device, then removes the stored trigger.</summary>
    public async Task WipeDeviceAsync()
    {
        // The device is wiped first and the trigger removed after. If the wipe throws, the trigger
        // stays in place.
        await wipe.WipeAsync();
        await store.DeleteAsync(StoreKey);
    }
}
