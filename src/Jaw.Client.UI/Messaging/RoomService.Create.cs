/*
 * Creates rooms and deletes their channels. CreateAsync signs a Create event with a freshly
 * generated key, builds a RoomEntry with a first state epoch, a trusted first header and the
 * control seed, then stores and saves it under _gate before any network call. Only afterwards does
 * it host the room, post header and genesis, add default roles, publish public rooms, grant epochs
 * and send invites. DeleteChannelAsync returns null on success, otherwise an error message.
 */
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.NodeApps;
using Jaw.Core.Objects;
using Jaw.Core.Records;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Messaging;

public sealed partial class RoomService : IDisposable
{
    public async Task<SealedObjectId> CreateAsync(string name, string topic, RoomKind kind,
                                                  RoomVisibility visibility,
                                                  IReadOnlyList<UserId>? invite = null,
                                                  string description = "",
                                                  IReadOnlyList<string>? tags = null)
    {
        // Refuses before any key or state is made, using CannotCreateRooms' text as the reason.
        var why = CannotCreateRooms; if (why is not null) throw new InvalidOperationException(why);
        using var initialKey = SigningKeyPair.Generate();
        // The id derives from the creator and the new public key; the returned nonce is reused in
        // the genesis event and the header origin, so they must agree.
        var (initialId, roomNonce) = SealedObjectId.New(Me, initialKey.PublicKey);
        // Genesis has Lamport 1 and no predecessors, and multi-channel rooms start with one "main"
        // channel.
        var genesis = Sign(new RoomEvent
        {
            Room = initialId, Author = Me, AuthorDevice = Device.DeviceKey.PublicKey,
            Lamport = 1, Prev = [], SentAt = Now(), Kind = RoomEventKind.Create, Nonce = roomNonce,
            RoomKind = kind, Visibility = visibility, Name = name.Trim(), Topic = topic.Trim(),
            Description = description.Trim(),
            Tags = tags ?? [],
            Channels = kind == RoomKind.MultiChannel
                ? [new RoomChannel("main", "general", "")] : [],
        });

        var entry = new RoomEntry(initialId);
        var firstEpoch = NewEpoch(1, EpochKind.State);
        entry.AddEpochs([firstEpoch], Me);
        // With no connected node, no genesis host is added here.
        if (_connection.Node is { } genesisHost) entry.AddHosts([genesisHost.Id]);

        // The write key only serves the first header, so it is disposed right after.
        using (var writeKey = ObjectKeys.WriteKeyFor(initialId, firstEpoch))
        {
            entry.TrustHeader(ObjectHeader.First(initialId, initialKey, 0, writeKey.PublicKey,
                SealedObjectId.OriginOf(Me, roomNonce)));
        }

        entry.AddControlSeed(initialKey.ExportPrivateKey());
        // Saving before networking keeps the room locally even if a later post fails.
        await _gate.WaitAsync();
        try
        {
            _rooms[initialId] = entry;
            AddVerified(entry, genesis);
            await SaveAsync();
        }
        finally { _gate.Release(); }

        await _connection.HostRoomAsync(initialId, entry.Hosts);
        if (entry.Header is { } hdr) await PostHeaderAsync(entry, hdr);
        await PostAsync(entry, genesis);
        if (kind == RoomKind.MultiChannel)
        {
            await UpsertRoleAsync(initialId, "admin", "Admin", 0xF26B1Du, RoomPermissions.Administrator, 2);
            await UpsertRoleAsync(initialId, "moderator", "Moderator", 0x3BA6F5u, RoomPermissions.ManageMessages | RoomPermissions.Kick | RoomPermissions.Ban, 1);
        }
        if (visibility == RoomVisibility.Public) await PublishListingAsync(entry);
        // Grants every epoch the entry holds at this point.
        await GrantAsync(entry, Me, [..entry.Epochs]);
        // Invite results are discarded, so a failed invite does not stop creation.
        foreach (var u in invite ?? [])
            _ = await InviteAsync(initialId, u);
        Changed?.Invoke();
        return initialId;
    }

    public async Task<string?> DeleteChannelAsync(SealedObjectId room, string channel)
    {
        if (_rooms.GetValueOrDefault(room) is not { } entry) return "Unknown room.";
        var error = await PostEventAsync(entry, RoomEventKind.DeleteChannel,
            x => x with { Channel = channel });
        if (error is not null) return error;
        // Success requires that the channel id is absent from the resulting state; a null state
        // also counts as failure.
        return entry.State is { } st && !st.Channels.Any(c => c.Id == channel)
            ? null : "You can't delete that channel.";
    }
}
