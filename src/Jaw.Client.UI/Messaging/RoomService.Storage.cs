using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Profiles;
using Jaw.Core.Protocol;
using static Jaw.Core.Protocol.ClientMessages;
using Jaw.Core.Records;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Messaging;

public sealed partial class RoomService : IDisposable
{
    public event Action<RoomEntry, RoomEvent, bool>? SealedCopiesReceived;
    public event Action<RoomEntry>? DirectRequestArrived;

    private async Task AnswerAsync(RoomEntry entry, RoomState state, RoomKeyRequest request)
    {
        // Once per request, and only while it is fresh.
        var id = Convert.ToHexString(request.Signature);
        // TryAdd claims the request before any await, so a duplicate arriving concurrently sees it
        // already present and drops out; the claim stays even when the request is later refused,
        // so a refused request is never reconsidered.
        if (!entry.Answered.TryAdd(id, 0)) return;
        // SentAt is Unix milliseconds; a request older than RequestMaxAge is ignored, but one
        // stamped in the future still passes.
        if (DateTimeOffset.FromUnixTimeMilliseconds(request.SentAt) < DateTimeOffset.UtcNow - RequestMaxAge) return;

        // A requester with no entitlement start in this room state gets nothing.
        if (state.EntitledSince(request.User) is not { } since) return;

        var epochs = new List<EpochKey>();

        // Room-level responders answer with every held room-wide epoch the requester is entitled
        // to: the group-state keys, and the rest from its entitlement on.
        if (IsResponder(state, request))
        {
            epochs.AddRange(entry.Epochs.Where(
                e => !e.IsChannel && (e.Kind == EpochKind.State || e.Index >= since)));
        }

        // And for each channel the requester may view, where this client is one of the
        // responders among its viewers, that channel's epochs from its entitlement on.
        foreach (var channel in state.Channels
            .Where(c => state.CanView(request.User, c.Id)))
        {
            if (IsResponder(state.Viewers(channel.Id), request))
                epochs.AddRange(entry.Epochs.Where(
                    e => e.IsChannel && e.Channel == channel.Id && e.Index >= since));
        }

        // Only epochs this client actually holds and the requester is entitled to can be sent;
        // with none there is nothing to grant.
        bool answered = epochs.Count > 0;

        // A device of the user it is for, or not at all: a key sealed to anyone else
        // reaches nobody who can read it.
        if (!answered || !await DeviceBelongsAsync(request.User, request.Device))
            return;

        // Keys go only to the requesting device, which has just been checked to belong to the
        // requesting user.
        await GrantAsync(entry, request.User, epochs, device: request.Device);
    }

    /// <summary>
    /// Whether this client answers a given request: only the first three candidates, ordered
    /// by a hash of their key and the request's signature, do it rather than all of them.
    /// </summary>
    private bool IsResponder(RoomState state, RoomKeyRequest request)
        => IsResponder(state.Members.Keys, request);

    /// <summary>
    /// Every client ranks the same candidates by the same hash, so all agree on the same three
    /// responders without coordinating; this client answers only if it is among them.
    /// </summary>
    private bool IsResponder(IEnumerable<UserId> candidates, RoomKeyRequest request)
        => candidates.OrderBy(u =>
                SHA256.HashData([.. u.Key.Bytes, .. request.Signature]),
                ByteOrder.Instance)
           .Take(Responders).Contains(Me!);

    /// <summary>
    /// Publishes the signed listing of a listed room this user owns.
    /// </summary>
    private async Task PublishListingAsync(RoomEntry entry)
    {
        // Only rooms with Listed visibility are published.
        if (entry.State is not { Visibility: RoomVisibility.Public } state)
            return;

        // Only an owner with a loaded device can sign a listing.
        if (!state.IsOwner(Me!) || Device is null) return;

        // The creation event supplies the listing's nonce.
        if (entry.Events.Values.FirstOrDefault(e => e.Kind == RoomEventKind.Create) is not { } create)
            return;

        // Freshest knowledge of who hosts it.
        var network = await _connection.GetRoomHostsAsync(entry.Id);
        // Hosts reported by the network are merged into those already known before the list is
        // built.
        entry.AddHosts(network);
        // This node goes first when known; nulls are dropped, duplicates removed, and the list is
        // capped at 16.
        var hosts = entry.Hosts
            .Prepend(_connection.Node?.Id).OfType<NodeId>().Distinct().Take(16).ToList();

        // Sequence is a millisecond timestamp so each later listing outranks the earlier one,
        // while IssuedAt is in seconds.
        RoomListing draft = new()
        {
            Id = entry.Id, Creator = state.Creator, Nonce = create.Nonce, Kind = state.Kind,
            Name = state.Name, Topic = state.Topic, Description = state.Description,
            Tags = state.Tags, Members = state.Members.Count, Hosts = hosts,
            Sequence = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            IssuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };

        RoomListing listing;
        // The v2 format lets a non-creator owner publish by carrying proof of ownership; the older
        // format needs the creator's identity.
        if (_connection.Supports("room-listings-v2"))
        {
            // The creator needs no proof; any other owner must present a chain of ownership
            // records.
            IReadOnlyList<RoomOwnershipRecord> proof = state.Creator == Me
                ? Array.Empty<RoomOwnershipRecord>()
                : state.OwnershipProof(Me!);
            // Without a proof, or with one longer than eight records, no listing is published.
            if (proof is null || proof.Count > 8)
                return;

            PictureRef? picture = null;
            if (state.Picture is { Length: > 0 } image && _connection.Supports("profiles"))
            {
                var candidate = PictureRef.For(image);
                // A picture already uploaded in this session is not sent again; the listing refers
                // to it only once the node holds it.
                if (_uploadedPictures.ContainsKey(candidate.Name) || (await _connection.PutPictureAsync(image)).Ok)
                {
                    _uploadedPictures.TryAdd(candidate.Name, 0);
                    picture = candidate;
                }
            }
            listing = RoomListing.CreateBy(draft with { Picture = picture }, Me!, proof, Device.DeviceKey);
        }
        else if (state.Creator == Me && Device.HasIdentity)
            listing = RoomListing.Create(draft, Device.Identity);
        else
            return;

        await _connection.PublishListingAsync(listing);
    }

    /// <summary>
    /// Whether the device belongs to the user: the user's own key, or one of the devices the
    /// directory lists for them, looked up again fresh if the cached answer says no.
    /// </summary>
    internal async Task<bool> DeviceBelongsAsync(UserId user, PublicKey device)
    {
        // A user's own key always counts as one of their devices.
        if (device == user.Key) return true;
        var (_, directory) = await LookupAsync(user);
        // The cached device list is tried first; only a miss triggers the fresh lookup, so a newly
        // added device is still found.
        if (EncryptionTargets.For(user, directory).Any(d => d.DeviceKey == device)) return true;
        (_, directory) = await LookupAsync(user, refresh: true);
        return EncryptionTargets.For(user, directory).Any(d => d.DeviceKey == device);
    }

    /// <summary>
    /// What the directory holds for a user: served from the cache while it is recent, else
    /// fetched from the node.
    /// </summary>
    private async Task<(UserRecord Record, DeviceList Devices)> LookupAsync(UserId user, bool refresh = false)
    {
        // Served knowledge is reused while it is still young rather than requested again for
        // every message.
        if (!refresh && _directory.TryGetValue(user, out var cached) &&
            DateTime.UtcNow - cached.Fetched < TimeSpan.FromMinutes(10))
            return (cached.Record, cached.Devices);

        // On a failed lookup the cache is left untouched rather than cleared.
        var lookup = (await _connection.LookupAsync(user)).Lookup;
        if (lookup is not null)
        {
            // The fetch time is recorded so the entry expires ten minutes later.
            _directory[user] = (lookup.User, lookup.Devices, DateTime.UtcNow);
            return (lookup.User, lookup.Devices);
        }

        // Not served: what we had before is still our last good account of it.
        return _directory.TryGetValue(user, out var last) ? (last.Record, last.Devices) : (null, null);

    }

    private RoomEvent Sign(RoomEvent draft) => RoomEvent.Sign(draft, Device!.DeviceKey);
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // ---- local storage ------------------------------------------------------

    /// <summary>
    /// The client's own encrypted storage for data of its own, under the device-bound key
    /// and its own purpose label.
    /// </summary>
    public async Task SavePrivateAsync(string purpose, string key, byte[] data)
    {
        // Each purpose gets its own protector, keeping data saved under one purpose apart from the
        // others.
        using var protector = Protector(purpose);
        await _store.SaveAsync(purpose + ":" + key, protector.Protect(data));
    }

    /// <summary>The single key of a <see cref="SavePrivateAsync"/> namespace, forgotten.</summary>
    public ValueTask DeletePrivateAsync(string purpose, string key)
        => _store.DeleteAsync(purpose + ":" + key);

    private LocalDataProtector Protector(string purpose = "rooms")
    {
        // The exported private key is wiped as soon as the protector has been built from it.
        var key = Device!.DeviceKey.ExportPrivateKey();
        try { return new LocalDataProtector(key, purpose); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private async Task SaveAsync()
    {
        // Nothing is saved before a device exists or after stopping.
        if (Device is null || _stopped) return;
        // The plaintext export is wiped once it has been sealed, whether or not the save succeeds.
        var plaintext = Export();
        try
        {
            using var protector = Protector();
            await _store.SaveAsync(StoreKey, protector.Protect(plaintext));
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
        // Key givers are sealed under their own purpose and stored under a separate key from the
        // rooms.
        using var giversProtector = Protector(KeyGiversPurpose);
        await _store.SaveAsync(KeyGiversKey, giversProtector.Protect(ExportKeyGivers()));
    }

    private byte[] ExportKeyGivers()
    {
        // Each row records which giver supplied the key for a digest in a room.
        var rows = _rooms.Values.SelectMany(r => r.KeyGivers.Select(
            g => (Room: r.Id, Digest: Convert.FromHexString(g.Key), Giver: g.Value))).ToList();
        // Canonical CBOR makes the same data always encode to the same bytes.
        var writer = new CborWriter(CborConformanceMode.Canonical);
        writer.WriteStartArray(2);
        // The domain string leads the payload so it cannot be read as any other kind of data.
        writer.WriteTextString(KeyGiversDomain);
        writer.WriteStartArray(rows.Count);
        foreach (var (room, digest, giver) in rows)
        {
            writer.WriteStartArray(3);
            writer.WriteByteString(room.Bytes);
            writer.WriteByteString(digest);
            writer.WriteByteString(giver.Key.Bytes);
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
        writer.WriteEndArray();
        return writer.Encode();
    }

    public async Task ImportAsync(byte[] rooms)
    {
        ArgumentNullException.ThrowIfNull(rooms);
        using var protector = Protector();
        // Imported rooms replace the stored rooms directly.
        await _store.SaveAsync(StoreKey, protector.Protect(rooms));

        // Old key-giver rows are removed because they describe rooms that have just been replaced.
        await _store.DeleteAsync(KeyGiversKey);
    }

    public byte[] Export()
    {
        var writer = new CborWriter(CborConformanceMode.Canonical);
        writer.WriteStartArray(_rooms.Count);
        foreach (var entry in _rooms.Values)
        {
            // An entry has nine fields when it carries a header (the header chain and control
            // seeds), otherwise seven; the reader must follow the same count.
            writer.WriteStartArray(entry.Header is null ? 7 : 9);
            writer.WriteByteString(entry.Id.Bytes);
            writer.WriteStartArray(entry.Epochs.Count);
            foreach (var epoch in entry.Epochs) epoch.Write(writer);
            writer.WriteEndArray();
            writer.WriteStartArray(entry.Hosts.Count);
            foreach (var host in entry.Hosts) writer.WriteByteString(host.Key.Bytes);
            writer.WriteEndArray();

            // Events kept with their original sealed bytes are written as those bytes;
            // the rest as events.
            var retainedCopies = entry.Originals.Where(o => entry.Events.ContainsKey(o.Key)).ToList();
            // Events saved as their original sealed bytes are left out of the plain event list so
            // no event is written twice.
            var suppressed = retainedCopies.Select(o => o.Key).ToHashSet();
            var locallyAuthored = entry.Events.Where(e => !suppressed.Contains(e.Key)).Select(e => e.Value).ToList();
            writer.WriteStartArray(locallyAuthored.Count);
            foreach (var idle in locallyAuthored) writer.WriteByteString(idle.Encode());
            writer.WriteEndArray();
            writer.WriteBoolean(entry.WaitingForKeys);
            // A missing inviter is written as null to keep the field positions fixed.
            if (entry.InvitedBy is { } inviter) writer.WriteByteString(inviter.Key.Bytes);
            else writer.WriteNull();
            writer.WriteStartArray(retainedCopies.Count);
            foreach (var (_, bytes) in retainedCopies) writer.WriteByteString(bytes);
            writer.WriteEndArray();
            if (entry.Header is not null)
            {
                var chain = entry.SavedHeaders();
                writer.WriteStartArray(chain.Count);
                foreach (var header in chain) writer.WriteByteString(header.Encode());
                writer.WriteEndArray();
                List<byte[]> seeds;
                // The seeds are copied under the lock because other code may be changing the list.
                lock (entry.ControlSeeds) seeds = entry.ControlSeeds.ToList();
                writer.WriteStartArray(seeds.Count);
                foreach (var seed in seeds) writer.WriteByteString(seed);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>Restores one saved sealed item: opened into the room's events when its epoch
    /// key is held, otherwise kept locked until it is.</summary>
    private static void RestoreSavedItem(RoomEntry entry, byte[] bytes)
    {
        SealedItem item;
        // Undecodable saved bytes are skipped rather than failing the whole restore.
        try { item = SealedItem.Decode(bytes); } catch (FormatException) { return; }
        // The item is marked seen even when it cannot be opened, so it is not fetched again.
        entry.SeenItems.TryAdd(Convert.ToHexString(item.Id), 0);
        var epoch = entry.Epochs.FirstOrDefault(e => e.Id.AsSpan().SequenceEqual(item.EpochId));
        // A missing epoch key, a wrong room, or a failed open all leave the item locked so it can
        // be retried later.
        if (epoch is null || item.Room != entry.Id || !RoomSeal.TryOpen(item, epoch, out var inner))
        {
            entry.Locked.Add(item);
            return;
        }
        var key = Convert.ToHexString(inner.Id);
        entry.Events.TryAdd(key, inner);
        // The original bytes are kept so the next export writes exactly what was received.
        entry.Originals[key] = bytes;
        entry.ItemOfEvent.TryAdd(key, item.Id);
    }

    public void Dispose()
    {
        _connection.RoomItemsPushed -= OnPushed;
        _connection.LivePushed -= OnLivePushed;
        _connection.TemporaryPushed -= OnTemporaryPushed;
        _connection.Changed -= OnConnectionChanged;
        _gate.Dispose();
        _processing.Dispose();
        _takingEntries.Dispose();
    }

    /// <summary>
    /// The room to send a direct message to a partner in: an existing direct room, else an
    /// invite from them accepted now, else one we already invited them to, else a new one.
    /// </summary>
    public async Task<(SealedObjectId, string?)> DirectRoomForSendingAsync(UserId partner)
    {
        ArgumentNullException.ThrowIfNull(partner);
        if (DirectRoomWith(partner) is { } existing)
            return (existing.Id, null);

        // When several invites from the partner exist, ordering by id makes every call pick the
        // same one.
        var invite = DirectRequests.Where(r => r.InvitedBy == partner)
            .OrderBy(r => r.Id.Bytes.ToArray(), ByteOrder.Instance)
            .FirstOrDefault();
        if (invite is not null)
        {
            var id = invite.Id;
            var error = await AcceptInviteAsync(invite.Id);
            return (id, error);
        }

        // A direct room where this user is a member and the partner is still only invited is
        // reused instead of creating another.
        var invited = _rooms.Values.Where(e =>
                DirectMembers(e) is (var me, var other) &&
                me == Me && other == partner &&
                e.State!.IsMember(Me!) && e.State.Invited.Contains(partner))
            .OrderBy(e => e.Id.Bytes.ToArray(), ByteOrder.Instance)
            .FirstOrDefault();
        return invited is not null ? (invited.Id, null) : await CreateDirectAsync(partner);
    }

    /// <summary>The accepted sealed copies held in direct rooms, oldest first.</summary>
    public IReadOnlyList<(RoomEntry, RoomEvent)> StoredSealedCopies()
        => [.. _rooms.Values.Where(IsDirect)
               .SelectMany(e => e.Events.Values
                   .Where(x => x.Kind == RoomEventKind.SealedCopies && (e.State?.IsAccepted(x.Id) ?? false))
                   .Select(x => (e, x)))
               .OrderBy(p => p.x.SentAt)];
}
