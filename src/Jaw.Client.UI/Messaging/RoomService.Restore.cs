using System.Collections.Concurrent;
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text.Json;
using Jaw.Client.UI.Calls;
using Jaw.Client.UI.Files;
using Jaw.Core.Crypto;
using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.Messaging;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Messaging;

/// <summary>A group room on this device.
/// Its members, and their devices, are whatever the room's event
/// history says they are — not whatever a connection managed to name —
/// so an event is accepted only from a signed member, and the epoch a
/// member keeps chatting under is a key they never hand out. The rooms
/// sync like everything else: solicited, in the background, from a
/// peer that belongs. This is everything a client keeps of a room that
/// has been accepted: the epoch keys a device holds, and what the host
/// holds for everyone while it lives. Neither is anything a link carries.</summary>
public sealed partial class RoomService : IDisposable
{
    /// <summary>Loads what a restart left. Corrupt or absent, that is the
    /// way it started.</summary>
    public async Task RestoreAsync()
    {
        _rooms.Clear();
        // A store written before this one could be read back carried no
        // check and vouched less; it is deleted and asked again, under an
        // integrity the secret behind it would extend.
        if (await _store.LoadAsync(OldStoreKey) != null)
            await _store.DeleteAsync(OldStoreKey);
        byte[]? stored = await _store.LoadAsync(StoreKey);
        if (stored != null)
        {
            using LocalDataProtector protector = Protector("rooms");

            if (protector.TryUnprotect(stored, out byte[] decoded))
            {
                // The store's own bytes, read before it is trusted
                // with anything: a wrong number in it is a store one
                // device cannot have written, not a room to restore.
                try
                {
                    // Canonical mode rejects indefinite-length items, so every array read here
                    // reports a count; the `?? 0` only keeps the loop bounds non-null.
                    var reader = new CborReader(decoded, CborConformanceMode.Canonical);
                    int stored_rooms = reader.ReadStartArray() ?? 0;
                    for (int i = 0; i < stored_rooms; i++)
                    {
                        // The length of each room's array decides which trailing fields were
                        // written: 7 or more entries carry the contacts array, and 9 or more also
                        // carry the headers and the seeds. A shorter array stops after InvitedBy.
                        int? room = reader.ReadStartArray();

                        var entry = new RoomEntry(new SealedObjectId(reader.ReadByteString()));
                        int epochs = reader.ReadStartArray() ?? 0;
                        for (int e = 0; e < epochs; e++)
                            entry.AddEpochs([EpochKey.Read(reader)]);
                        reader.ReadEndArray();

                        int hosts = reader.ReadStartArray() ?? 0;
                        for (int h = 0; h < hosts; h++)
                            entry.AddHosts([new NodeId(new PublicKey(reader.ReadByteString()))]);
                        reader.ReadEndArray();

                        int events = reader.ReadStartArray() ?? 0;
                        for (int e = 0; e < events; e++)
                        {
                            RoomEvent restored = RoomEvent.Decode(reader.ReadByteString());

                            // Only one that still verifies is restored; a
                            // store shaped to change what a room thinks is
                            // one whose signature no longer arrives.
                            if (restored.VerifySignature())
                                entry.Events.TryAdd(Convert.ToHexString(restored.Id), restored);
                        }
                        reader.ReadEndArray();

                        entry.WaitingForKeys = reader.ReadBoolean();

                        // Who brought this room here, where they said
                        // so: the card a restart would otherwise put
                        // the connection in front of.
                        if (reader.PeekState() == CborReaderState.Null)
                            reader.ReadNull();
                        else
                            entry.InvitedBy = new UserId(new PublicKey(reader.ReadByteString()));

                        // What the room knows about a user who is not in
                        // it, and the links a user one step removed was
                        // heard to keep. Neither grants anything on its
                        // own: what a user is is the certified membership
                        // below, and a link is only ever asked and only
                        // ever handed back, while it still proves who it
                        // is.
                        if (room >= 7)
                        {
                            int contacts = reader.ReadStartArray() ?? 0;
                            for (int c = 0; c < contacts; c++)
                                RestoreSavedItem(entry, reader.ReadByteString());
                            reader.ReadEndArray();
                        }

                        // The headers the room's state was read from, and
                        // the seeds it was leaving behind. The headers are
                        // what check a change against the previous one
                        // instead of taking it at what is asked: an array
                        // written before one was kept means nothing to
                        // offer is signed now, not that the room had none
                        // a restart should lose.
                        if (room >= 9)
                        {
                            if (reader.PeekState() is CborReaderState.ByteString)
                            {
                                var header = ObjectHeader.Decode(reader.ReadByteString());

                                if (header.VerifySignature())
                                    entry.TrustHeader(header);
                            }
                            else
                            {
                                var headers = new List<ObjectHeader>();
                                reader.ReadStartArray();

                                // At most 256 headers are read. If a stored array holds more, the
                                // ReadEndArray below meets an item instead of the end, and that
                                // throws, so the whole store is dropped, not just the extra
                                // headers.
                                while (reader.PeekState() != CborReaderState.EndArray
                                    && headers.Count < 256)
                                {
                                    var header = ObjectHeader.Decode(reader.ReadByteString());

                                    if (header.VerifySignature())
                                        headers.Add(header);
                                }

                                reader.ReadEndArray();

                                // An empty or wholly unverifiable header array leaves the entry's
                                // headers as they were, so nothing is offered as signed.
                                if (headers.Count > 0)
                                    entry.RestoreHeaders(headers);
                            }

                            switch (reader.PeekState())
                            {
                                // Rooms written before more than one was
                                // kept carried only the last seed, which
                                // is what a key is still offered under.
                                case CborReaderState.ByteString:
                                    entry.AddControlSeed(reader.ReadByteString());
                                    break;
                                case CborReaderState.Null:
                                    reader.ReadNull();
                                    break;
                                default:
                                    reader.ReadStartArray();

                                    // At most four seeds are taken, and seeds that are not exactly
                                    // 32 bytes are skipped. A fifth seed leaves the ReadEndArray
                                    // below facing a byte string, which throws and clears every
                                    // room.
                                    for (int s = 0; s < 4 && reader.PeekState()
                                        != CborReaderState.EndArray; s++)
                                    {
                                        byte[] seed = reader.ReadByteString();

                                        if (seed.Length == 32)
                                            entry.AddControlSeed(seed);
                                    }

                                    reader.ReadEndArray();
                                    break;
                            }
                        }

                        reader.ReadEndArray();

                        // Rebuild runs only after every field of the room has been read, so the
                        // state it derives sees the epochs, hosts, events and headers together.
                        Rebuild(entry);
                        _rooms[entry.Id] = entry;
                    }
                }
                catch (Exception ex) when (ex is CborContentException or OverflowException
                    or InvalidOperationException or ArgumentException or FormatException)
                {
                    // One wrong length anywhere in it is not a store this
                    // device wrote: the part that read is not restored,
                    // and the part that did not is not believed.
                    _rooms.Clear();
                }
                finally
                {
                    // The decrypted store is wiped whether reading succeeded or threw.
                    CryptographicOperations.ZeroMemory(decoded);
                }

                // Key-givers attach to rooms that already exist, so they must load after the
                // rooms. They load only when the room store itself unprotected.
                await LoadKeyGiversAsync();
            }
        }
    }

    /// <summary>Fetches a file attached in a room, piece by piece from
    /// the hosts it names, and keeps the assembled bytes for the next
    /// asking. A piece that is missing or does not decrypt means no
    /// file.</summary>
    public async Task<byte[]?> GetFileAsync(FileAttachment file)
    {
        ArgumentNullException.ThrowIfNull(file);

        string key = FileKey(file);

        if (_files.TryGetValue(key, out byte[]? cached))
            return cached;

        var pieces = new List<byte[]>();

        // A file with no piece hashes hands Assemble an empty list, and the result depends on
        // Assemble alone.
        for (int i = 0; i < file.PieceHashes.Count; i++)
        {
            byte[]? piece = await _connection.GetPieceAsync(file.PieceHashes[i], file.Hosts);

            // One missing or undecryptable piece abandons the whole file, and nothing is cached.
            if (piece == null || !file.TryDecryptPiece(i, piece, out byte[] plain))
                return null;

            pieces.Add(plain);
        }

        byte[]? assembled = file.Assemble(pieces);

        if (assembled == null) return null;

        _files[key] = assembled;

        // The cache keeps at least the one just fetched.
        while (_files.Values.Sum(bytes => (long)bytes.Length) > MaxCachedFileBytes
            && _files.Count > 1)
            _files.TryRemove(_files.Keys.First(), out _);

        return assembled;
    }

    /// <summary>Reads the key-givers a restart left. They are their
    /// own store, under a key of their own and no check of their
    /// own, so it is their own reading: one this library cannot
    /// decode is the case that a store never written held.</summary>
    private async Task LoadKeyGiversAsync()
    {
        byte[]? stored = await _store.LoadAsync(KeyGiversKey);

        using LocalDataProtector protector = Protector(KeyGiversPurpose);

        // An absent store and one that does not unprotect are treated the same: nothing is
        // restored.
        if (stored == null || !protector.TryUnprotect(stored, out byte[] decoded)) return;

        // Nothing here is kept one way if another has no room with
        // a member that needs it: a key that only ever works for
        // the device that received it is the whole of what was
        // paid to say.
        try
        {
            var reader = new CborReader(decoded, CborConformanceMode.Canonical);

            reader.ReadStartArray();
            string domain = reader.ReadTextString();

            // A store written for another domain is ignored whole; no entry in it is applied.
            if (domain != KeyGiversDomain) return;

            int count = reader.ReadStartArray() ?? 0;

            for (int i = 0; i < count; i++)
            {
                reader.ReadStartArray();

                var roomId = new SealedObjectId(reader.ReadByteString());
                string key = Convert.ToHexString(reader.ReadByteString());
                var giver = new UserId(new PublicKey(reader.ReadByteString()));

                reader.ReadEndArray();

                // A key-giver whose room was not restored is dropped silently.
                _rooms.GetValueOrDefault(roomId)?.RestoreKeyGiver(key, giver);
            }

            reader.ReadEndArray();
            reader.ReadEndArray();
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException
            or InvalidOperationException or ArgumentException or FormatException)
        {
            // Someone else's own mistakes are not restored either.
        }
    }

    /// <summary>Reads one protected value back from the store, under
    /// the protector for its purpose. One that is absent or does not
    /// unprotect is none.</summary>
    private async Task<byte[]?> LoadProtectedAsync(string purpose, string key)
    {
        // The store key is the purpose and the key joined by a colon. For example, purpose "rooms"
        // and key "ab12" read "rooms:ab12".
        byte[]? stored = await _store.LoadAsync(purpose + ":" + key);

        using LocalDataProtector protector = Protector(purpose);

        return stored != null && protector.TryUnprotect(stored, out byte[] plain) ? plain : null;
    }

    /// <summary>Opens the sealed items of a room that were waiting for
    /// an epoch key this device now holds. An event is only taken from
    /// a device that belongs to its author; what cannot be opened, or
    /// does not belong to its channel, is marked as junk.</summary>
    private async Task<bool> OpenLockedAsync(RoomEntry entry)
    {
        bool opened = false;

        // This works on a snapshot, because items are removed from Locked inside the loop.
        foreach (SealedItem item in entry.Locked.ToList())
        {
            EpochKey? epoch = entry.Epochs.FirstOrDefault(key => key.Id.AsSpan().SequenceEqual(item.EpochId));

            if (epoch == null) continue;

            // The item leaves Locked before it is opened, so one that fails to open is not retried
            // on the next pass.
            entry.Locked.Remove(item);

            bool ok = RoomSeal.TryOpen(item, epoch, out RoomEvent roomEvent, out bool ignored);

            if (ignored) continue;

            if (ok && epoch.IsChannel && !BelongsTo(roomEvent, epoch.Channel))
            {
                // An opened event outside the key's channel is marked junk by the id of its
                // re-encoded bytes, not by item.Id.
                entry.AddJunk(SealedItem.IdOf(item.Encode()));
                continue;
            }

            if (!ok && item.IsEncrypted)
                entry.AddJunk(item.Id);

            // An event that opened but came from a device not belonging to its author is dropped
            // without being marked junk.
            if (!ok || !await DeviceBelongsAsync(roomEvent.Author, roomEvent.AuthorDevice))
                continue;

            string id = Convert.ToHexString(roomEvent.Id);

            entry.ItemOfEvent.TryAdd(id, item.Id);

            if (RoomSeal.IsMessageKind(roomEvent.Kind))
                entry.Originals.TryAdd(id, item.Encode());

            // This has to be read before AddVerified, which puts the event into Events; afterwards
            // every event would look old.
            bool isNew = !entry.Events.ContainsKey(id);

            AddVerified(entry, roomEvent);
            AnnounceSealedCopies(entry, roomEvent, isNew);

            // Only deliveries that are new, come from another device and are already accepted by
            // the room state are queued.
            if (isNew && roomEvent.Kind == RoomEventKind.Delivery
                && roomEvent.AuthorDevice != Device.DeviceKey.PublicKey
                && (entry.State?.IsAccepted(roomEvent.Id) ?? false))
                _arrived.Enqueue((entry, roomEvent));

            // "Opened" is reported for any event that reached the room, even one whose alerts are
            // suppressed below.
            opened = true;

            if (roomEvent.Kind is RoomEventKind.Message or RoomEventKind.FileMessage
                && roomEvent.Author != Me
                && !(roomEvent.SentAt < _startedAt.ToUnixTimeMilliseconds())
                && isNew)
            {
                RoomMessage? message = entry.State?.Message(roomEvent.Id);

                if (message != null)
                {
                    MessageReceived?.Invoke(entry, message);

                    if (Mentions.Includes(message.Text, Me))
                        Mentioned?.Invoke(entry, message);
                }
            }

            // Bot events follow the same newness rule as alerts but ignore the author and the send
            // time.
            if (isNew)
                RaiseBotEvents(entry, roomEvent);
        }

        return opened;
    }

    /// <summary>Posts short-lived content to one device of a room this
    /// user is a member of. Not being a member is not posting.</summary>
    public async Task<bool> PostTemporaryAsync(SealedObjectId room, DeviceCertificate device,
        byte[] content, TimeSpan life)
    {
        ArgumentNullException.ThrowIfNull(room);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(content);

        RoomEntry? entry = Get(room);

        // A room that is unknown, or has no state yet, counts as not being a member.
        if (!(entry?.State?.IsMember(Me) ?? false))
            return false;

        return await PostTemporaryToAsync(entry, device, content, life);
    }
}
