using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using static Jaw.Core.Protocol.RoomMessages;
using Jaw.Core.Records;
using Jaw.Core.Rooms;
using Directory = Jaw.Core.Protocol.RoomMessages.Directory;

namespace Jaw.Client.UI.Messaging;

public sealed partial class RoomService
{
    /// <summary>Permissions a bot is denied unless they were granted to it.</summary>
    private const RoomPermissions BotRestricted = (RoomPermissions)0x36000;

    /// <summary>
    /// Sends <paramref name="epochs"/> of <paramref name="entry"/> to <paramref name="user"/>:
    /// one sealed grant to a key member, otherwise a grant per device (batched for members).
    /// </summary>
    private async Task GrantEpochsAsync(RoomEntry entry, UserId user, PublicKey? onlyDevice, List<EpochKey> epochs, byte[]? control, bool sendState)
    {
        // Nothing is sent when there is no epoch to send.
        if (epochs.Count == 0) return;

        var create = entry.Events.Values.FirstOrDefault(e => e.Kind == RoomEventKind.Create);
        if (create is null) return;

        // An explicit control seed wins; otherwise only grants to Me that carry a group-state
        // epoch (the write key's) send the current seed.
        var controlSeed = control
            ?? (user == Me && epochs.Any(e => e.Kind == EpochKind.State) ? entry.CurrentControlSeed() : null);
        // This node goes first, missing ids are removed and duplicates collapse, leaving at most
        // 16 hosts.
        var hosts = entry.Hosts.Prepend(_connection.Node?.Id).OfType<NodeId>().Distinct().Take(16).ToList();

        var member = entry.State?.KeyMembers.GetValueOrDefault(user);
        if (member is not null)
        {
            var grant = RoomKeyGrant.Create(new RoomKeyGrant
            {
                Room = entry.Id,
                Epochs = [.. epochs.Take(256)],
                CreateEvent = create.Encode(),
                Hosts = hosts,
                Grantee = user,
                GranteeDevice = user.Key,
                Granter = Me,
                GranterDevice = Device.DeviceKey.PublicKey,
                SentAt = Now(),
                ControlSeed = control,
            }, Device.DeviceKey);
            // A key member gets one grant sealed to its user key and member encryption key, and no
            // per-device grants.
            await DeliverToKeyAsync(entry.Id, user, grant.Seal(user.Key, member.EncryptionKey));

            if (sendState)
            {
                foreach (var bundle in StateBundles(entry, user, user.Key, RoomStateBundle.MaxPayloadBytes))
                    await DeliverToKeyAsync(entry.Id, user, bundle.Seal(user.Key, member.EncryptionKey));
            }
            return;
        }

        var inRoom = user != Me && (entry.State?.IsMember(user) ?? false);
        var pending = _deliveries.Value;
        // Inside an open batch for the same room, grants join it and are posted by its owner;
        // otherwise this call posts its own batch at the end.
        var batch = pending is not null && ReferenceEquals(pending.Entry, entry) ? pending : null;
        var owned = batch is null;
        batch ??= new DeliveryBatch(entry);

        var (_, devices) = await LookupAsync(user, true);
        foreach (var device in EncryptionTargets.For(user, devices).Where(d => onlyDevice is null || d.DeviceKey == onlyDevice))
        {
            // This device already holds its own keys, so it is skipped when granting to Me.
            if (user == Me && device.DeviceKey == Device.DeviceKey.PublicKey) continue;

            // Members get every epoch in chunks of DeliveryEpochs, while anyone else gets one
            // grant with at most 256 epochs.
            IEnumerable<EpochKey[]> chunks = inRoom ? epochs.Chunk(DeliveryEpochs) : [epochs.Take(256).ToArray()];
            foreach (var chunk in chunks)
            {
                var grant = RoomKeyGrant.Create(new RoomKeyGrant
                {
                    Room = entry.Id,
                    Epochs = [.. chunk],
                    CreateEvent = create.Encode(),
                    Hosts = hosts,
                    Grantee = user,
                    GranteeDevice = device.DeviceKey,
                    Granter = Me,
                    GranterDevice = Device.DeviceKey.PublicKey,
                    SentAt = Now(),
                    ControlSeed = controlSeed,
                }, Device.DeviceKey);

                if (inRoom)
                {
                    batch.Add(device, DeliveryKind.KeyGrant, grant.EncodeSigned(), chunk);
                    continue;
                }
                await _connection.DeliverAsync(user, device.DeviceKey, grant.Seal(device));
            }

            if (sendState)
            {
                foreach (var bundle in StateBundles(entry, user, device.DeviceKey, DeliveryStateBytes))
                    batch.Add(device, DeliveryKind.StateBundle, bundle.EncodeSigned(), []);
            }
        }

        if (owned) await PostDeliveriesAsync(batch);
    }

    /// <summary>
    /// Grants epochs of a room to a user, only to one of their devices when <paramref name="device"/>
    /// is named; one that joins by it (<paramref name="asInviteGrant"/>) gets the room's state along,
    /// and a control seed goes with it when one is given.
    /// </summary>
    private Task GrantAsync(RoomEntry entry, UserId user, List<EpochKey> epochs, PublicKey? device = null,
        bool asInviteGrant = false, byte[]? control = null)
        => GrantEpochsAsync(entry, user, device, epochs, control, sendState: asInviteGrant);

    /// <summary>Opens a key grant delivered to this device and takes it, unless a member is handed a grant by someone else.</summary>
    private async Task HandleGrantAsync(byte[] data)
    {
        var device = _identity.Device;
        if (device is null) return;
        if (!RoomKeyGrant.TryOpen(device.Encryption, device.DeviceKey.PublicKey, data, out var grant)) return;

        // A grant from another user is ignored once this user is a member of the room; only grants
        // this user sent to itself are still taken.
        if (grant.Granter != Me && (_rooms.GetValueOrDefault(grant.Room)?.State?.IsMember(Me) ?? false)) return;

        await TakeGrantAsync(grant);
    }

    /// <summary>Denies a bot the restricted permissions it was not granted; null when nothing changes.</summary>
    public async Task<string?> RestrictBotAsync(SealedObjectId room, UserId bot, RoomPermissions granted)
    {
        var state = _rooms.GetValueOrDefault(room)?.State;
        if (state is null || !state.IsMember(bot)) return null;

        var (allow, deny) = state.UserOverrideFor("", bot);
        var restricted = BotRestricted & ~granted;
        // Each granted bit is lifted from the existing deny, the restricted bits not granted are
        // added, and any bit in the allow set is dropped. Example: deny 0x1, granted 0x2000, allow
        // 0 gives next 0x34001.
        var next = (deny & ~granted | restricted) & ~allow;
        // Returning null when the deny set is already right avoids posting a permissions change
        // that alters nothing.
        if (next == deny) return null;

        return await SetUserPermissionsAsync(room, "", bot, allow, next);
    }

    public async Task<Directory> ListRoomsAsync()
    {
        return (await _connection.ListRoomsAsync()).Directory;
    }
}
