using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
namespace Jaw.Client.UI.Identity;
/// <summary>The known-device list, persisted encrypted in the "device-lists" account store.</summary>
public sealed class EncryptedDeviceListStore : EncryptedAccountStore, IDeviceListStore {
    /// <summary>
    /// The name "device-lists" selects the account store that holds this data.
    /// </summary>
    public EncryptedDeviceListStore(ILocalStore store, IdentityService identity) : base(store, identity, "device-lists") { }
}
/// <summary>Known servers, persisted encrypted in the "known-nodes" account store.</summary>
public sealed class EncryptedKnownNodeStore : EncryptedAccountStore, IKnownNodeStore {
    /// <summary>
    /// Keeps known servers in their own "known-nodes" store, separate from the device list.
    /// </summary>
    public EncryptedKnownNodeStore(ILocalStore store, IdentityService identity) : base(store, identity, "known-nodes") { }
}
