using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;

namespace Jaw.Client.UI.Network;

/// <summary>
/// Per-identity home-node endpoint memory. The endpoint is private and is protected with a key derived from
/// this OS user's local device key, so another OS user cannot use a copied profile to direct a recovery
/// connection to an attacker-chosen URL.
/// </summary>
public sealed class HomeNodeMemory
{
    private const string Purpose = "home-node";
    private readonly IdentityService _identity;
    private readonly ILocalStore _store;

    public HomeNodeMemory(IdentityService identity, ILocalStore store) { _identity = identity; _store = store; }

    public async Task<SavedHomeNode?> LoadAsync()
    {
        var user = _identity.UserId;
        if (user is null) return null;
        var protected_ = await _store.LoadAsync(Key(user));
        if (protected_ is null) return null;
        var protector = Protector();
        if (protector is null) return null;
        try
        {
            using (protector)
            {
                var reader = new CborReader(protector.TryUnprotect(protected_, out var plain) ? plain : throw new CryptographicException("home-node record won't open"), CborConformanceMode.Canonical);
                // The record must be a two-item array of endpoint text then node key bytes, in the
                // same order SaveAsync writes them.
                if (reader.ReadStartArray() != 2) throw new InvalidOperationException("corrupt home-node record");
                var endpoint = new Uri(reader.ReadTextString());
                var node = new NodeId(new PublicKey(reader.ReadByteString()));
                reader.ReadEndArray();
                return new SavedHomeNode(endpoint, node);
            }
        }
        catch
        {
            // Any failure while reading, such as a record that will not unprotect, a wrong shape
            // or a malformed URI, deletes the record and reports none saved; a failed delete is
            // ignored.
            try { await _store.DeleteAsync(Key(user)); }
            catch { /* a corrupt or truncated profile file is unrecoverable by rereading it */ }
            return null;
        }
    }

    /// <summary>Remembers the home node for this identity, or for <paramref name="device"/> before it's filed.</summary>
    public async Task SaveAsync(Uri endpoint, NodeId node, LocalDevice? device = null)
    {
        ArgumentNullException.ThrowIfNull(endpoint); ArgumentNullException.ThrowIfNull(node);
        var user = device?.UserId ?? _identity.UserId;
        if (user is null) return;
        var writer = new CborWriter(CborConformanceMode.Canonical);
        writer.WriteStartArray(2); writer.WriteTextString(endpoint.ToString()); writer.WriteByteString(node.Key.Bytes); writer.WriteEndArray();
        // With no device, nothing is saved and no error is raised.
        using var protector = Protector(device); if (protector is null) return;
        await _store.SaveAsync(Key(user), protector.Protect(writer.Encode()));
    }

    public async Task ForgetAsync()
    {
        var user = _identity.UserId; if (user is null) return;
        await _store.DeleteAsync(Key(user));
    }

    /// <summary>
    /// One record per user id.
    /// </summary>
    private static string Key(UserId user) => "home-node:" + user;

    private LocalDataProtector? Protector(LocalDevice? device = null)
    {
        if ((device ?? _identity.Device) is not { } own) return null;
        // The exported private key is wiped once the protector is built, even when construction
        // throws.
        var seed = own.DeviceKey.ExportPrivateKey();
        try { return new LocalDataProtector(seed, Purpose); }
        finally { CryptographicOperations.ZeroMemory(seed); }
    }
}
