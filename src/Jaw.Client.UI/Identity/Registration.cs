using Jaw.Client.UI.Network;
using Jaw.Core.Identity;
using static Jaw.Core.Protocol.ClientMessages;
using Jaw.Core.Records;

namespace Jaw.Client.UI.Identity;

/// <summary>What the app will put on <c>C/</c>, or what it will say instead. <see cref="Problem"/> is set when
/// there's nothing to write: the node's list of devices is older than this app has seen, or this device has no keys
/// of its own and the node doesn't know the account's records.</summary>
public sealed record RegistrationPlan(UserRecord? User, DeviceList? Devices, string? Problem);

/// <summary>Works out what building (or rebuilding) a device's <c>C/</c> record means — renaming the device here to
/// match what's registered, verifying the UserRecord's signature — before anything gets put on C/ or announced to
/// the network.</summary>
public static class Registration
{
    /// <summary>
    /// Refusals come back as a plan with Problem set, not as exceptions. replaceOldest only matters
    /// when BuildRegistration runs.
    /// </summary>
    public static async Task<RegistrationPlan> BuildAsync(NodeConnection connection, LocalDevice device, NodeId homeNode, bool replaceOldest = false)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(homeNode);

        // 1. What's on C/ right now.
        NodeReply existing = await connection.LookupAsync(device.UserId);
        // Lookup may be null. Every later use goes through ?., so an unknown account reaches
        // BuildRegistration with no existing device list.
        LookupResult? known = existing.Lookup;

        // 2. A stale device list without the devices themselves can't tell whether there's anything to replace —
        // refuse rather than guess.
        if (existing.StaleDevices && known?.Devices is null)
            return new RegistrationPlan(null, null, "This node gave out an older list of your devices than this app has seen. Try another node, or try again later.");

        // 3. Rename to what's registered for this UID, as long as its signature checks out.
        if (known?.User is { } registered && registered.Id == device.UserId && registered.VerifySignature())
            device.Rename(registered.DisplayName);

        // 4. Keep the device-count bookkeeping current before deciding whether there's room to add this one
        await connection.KeepAliveAsync(device, known?.Devices);

        // Without its own identity the device builds nothing and can only pass on the node's
        // existing records. The user record and the device list must both be present, or the plan
        // carries a problem instead.
        if (!device.HasIdentity)
        {
            return known?.User is { } user && known.Devices is { } devices
                ? new RegistrationPlan(user, devices, null)
                : new RegistrationPlan(null, null,
                    "This node doesn't know your account's records. Connect to your account's home node, or link this device again.");
        }

        (UserRecord user, DeviceList devices) r = device.BuildRegistration(homeNode, DateTimeOffset.UtcNow, known?.Devices, replaceOldest);
        return new RegistrationPlan(r.user, r.devices, null);
    }
}
