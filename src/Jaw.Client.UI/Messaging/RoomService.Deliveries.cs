using System.Collections.Concurrent;
using System.Security.Cryptography;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Records;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Messaging;

public sealed partial class RoomService : IDisposable
{
    /// <summary>Posts a batch's deliveries as sealed copies, one device at a time per event, in as
    /// many events as they take.</summary>
    private async Task PostDeliveriesAsync(DeliveryBatch batch)
    {
        var entry = batch.Entry;
        if (batch.Items.Count == 0)
            return;

        // Sealed to the newest group-state key below every key this batch grants, or else to the
        // oldest one: every member holds the group-state keys of its membership
        var handedOut = entry.Epochs.Where(e => e.Kind == EpochKind.State && batch.Granted.Contains(Convert.ToHexString(e.Id)))
            .Select(e => e.Index).DefaultIfEmpty(ulong.MaxValue).Min();
        // The sealing key must sit below every granted key, so a recipient who opens this copy
        // learns nothing it could not already read. With granted indexes 4 and 7, the newest
        // sealing key below 4 is used; when none is granted, the minimum stays ulong.MaxValue and
        // the newest sealing key of all is chosen.
        var sealWith = entry.Epochs.Where(e => e.Kind == EpochKind.State && e.Index < handedOut)
                           .MaxBy(e => e.Index)
                       ?? entry.Epochs.Where(e => e.Kind == EpochKind.State).MinBy(e => e.Index);
        if (sealWith is null)
            return;

        // One delivery per device in each round, split into events that each fit
        var pending = batch.Items.ToList();
        while (pending.Count > 0)
        {
            // Each round takes the first pending delivery for each distinct device, so no event
            // carries two deliveries for the same device; a device with three pending deliveries
            // takes three rounds.
            var recipients = pending.DistinctBy(p => p.Item1.DeviceKey).ToList();
            foreach (var r in recipients)
            {
                // Removal is by value, so each recipient removes one matching delivery per round
                // and the loop always shrinks toward empty.
                pending.Remove(r);
            }

            IReadOnlyList<SealedCopies> parts;
            try
            {
                // Fresh 16 random bytes per round keep each round's sealed copies apart even when
                // the recipients repeat.
                parts = SealedCopies.SealDeliveries(entry.Id, RandomNumberGenerator.GetBytes(16), recipients,
                    payload => FitsEvent(entry, RoomEventKind.Delivery, "", payload));
            }
            catch (SealedCopies.TooLargeException)
            {
                // The deliveries taken this round are already out of pending, so the loop still
                // moves on rather than repeating them.
                continue;
            }

            foreach (var part in parts)
            {
                await PostEventAsync(entry, RoomEventKind.Delivery, ev => ev with { Payload = part.Encode() }, sealWith);
            }
        }
    }

    /// <summary>Whether an event of this kind carrying this payload stays within the size limit.</summary>
    private bool FitsEvent(RoomEntry entry, RoomEventKind kind, string channel, byte[] payload)
    {
        var state = entry.State;
        if (state is null)
            return false;
        // Without state there are no heads or Lamport to build from, so nothing is treated as
        // fitting.
        var empty = new RoomEvent
        {
            Room = entry.Id,
            Author = Me,
            AuthorDevice = Device.DeviceKey.PublicKey,
            Lamport = state.Lamport + 1,
            Prev = state.Heads,
            SentAt = Now(),
            Kind = kind,
            Channel = channel,
            Payload = payload,
        };
        try
        {
            // A throwaway event built from the current Lamport and heads measures the exact signed
            // size, so the check matches what PostEventAsync would produce at this moment.
            return Sign(empty).Encode().Length <= HistoryEntryBytes;
        }
        catch (ArgumentException)
        {
            // An encoding that rejects the payload counts as not fitting, so splitting goes on
            // rather than throwing.
            return false;
        }
    }

    /// <summary>Sealed bytes handed to a member of a room.</summary>
    public event Action<SealedObjectId, UserId, byte[]>? KeyMemberDelivery;

    /// <summary>Remember which node answers for a member, so sealed copies can reach them.</summary>
    public void LinkForwarder(UserId member, NodeId node)
    {
        ArgumentNullException.ThrowIfNull(member);
        ArgumentNullException.ThrowIfNull(node);
        // Bounded: past its size, only a member already in it is updated
        if (_forwarderLinks.Count < MaxForwarderLinks || _forwarderLinks.ContainsKey(member))
        {
            // With the map full, new members are dropped while known members can still change
            // node, so the map never grows past 1024 entries.
            _forwarderLinks[member] = node;
        }
    }

    /// <summary>Hand sealed bytes to whoever is the recipient's forwarder, if any.</summary>
    private async Task DeliverToKeyAsync(SealedObjectId room, UserId member, byte[] sealedBytes)
    {
        // Listeners hear of every delivery, whether or not a forwarder is linked for the member.
        KeyMemberDelivery?.Invoke(room, member, sealedBytes);
        if (_forwarderLinks.TryGetValue(member, out var forwarder))
        {
            await _connection.SendToForwarderAsync(forwarder, sealedBytes);
        }
    }

    /// <summary>Grants the sealing keys of the room's channels to each other key member whose
    /// events show it in the room.</summary>
    private async Task GrantJoinedKeyMembersAsync(RoomEntry entry, RoomState state)
    {
        foreach (var (member, _) in state.KeyMembers.Where(kv => kv.Key != Me).ToList())
        {
            // A key member with no Joined or Requested event of its own is skipped, so keys go
            // only to members whose presence the room's events record.
            var exists = entry.Events.Values.Any(e => e.Author == member
                                                      && e.Kind is RoomEventKind.Join or RoomEventKind.EntryRequest);
            if (!exists)
            {
                continue;
            }

            // Channels whose key epoch is unknown here, or is not a sealing key, drop out; a
            // member is granted nothing when no channel qualifies.
            var epochs = state.Channels.Select(c => LatestOf(entry, c.Id))
                .OfType<EpochKey>().Where(e => e.Kind == EpochKind.Messages).ToList();
            if (epochs.Count > 0)
            {
                await GrantAsync(entry, member, epochs, null);
            }
        }
    }

    /// <summary>The room's state events, as signed bundles for a device of the user, each within
    /// the given size.</summary>
    private List<RoomStateBundle> StateBundles(RoomEntry entry, UserId user, PublicKey device, int maxBytes = RoomStateBundle.MaxPayloadBytes)
    {
        // In the order they were made, so earlier grants go first
        var bytes = entry.Events.Values
            .Where(e => e.Kind != RoomEventKind.Create && RoomSeal.IsStateKind(e.Kind))
            .OrderBy(e => e.Lamport).ThenBy(e => Convert.ToHexString(e.Id)).Select(e => e.Encode());
        // A view too large for one bundle is delivered in more than one
        var parts = RoomStateBundle.Split(bytes, maxBytes);
        // Each part is signed with this device's key and numbered with the total, so the receiver
        // can tell when it holds them all.
        return parts.Select((events, i) => RoomStateBundle.Create(new RoomStateBundle
        {
            Room = entry.Id,
            Part = i,
            Parts = parts.Count,
            Events = events,
            Grantee = user,
            GranteeDevice = device,
            Granter = Me,
            GranterDevice = Device.DeviceKey.PublicKey,
            SentAt = Now(),
        }, Device.DeviceKey)).ToList();
    }

    /// <summary>Takes a room's state from another device of this identity: each event is kept only
    /// if its author's device belongs to its author, and only for a room already known here.</summary>
    private async Task<bool> TakeStateBundleAsync(RoomStateBundle bundle)
    {
        if (bundle.Grantee != Me)
        {
            // A bundle for another identity is acknowledged as handled but ignored; returning true
            // here and below means the bundle is consumed, not retried.
            return true;
        }

        // The room must already be known here, and the bundle sent by a device of its granter
        if (!_rooms.TryGetValue(bundle.Room, out var entry)
            || !await DeviceBelongsAsync(bundle.Granter, bundle.GranterDevice))
        {
            return true;
        }

        var verified = new List<RoomEvent>();
        foreach (var sealed_ in bundle.VerifiedStateEvents())
        {
            // A verified signature alone is not enough; the signing device must also belong to the
            // named author, or the event is dropped.
            if (await DeviceBelongsAsync(sealed_.Author, sealed_.AuthorDevice))
            {
                verified.Add(sealed_);
            }
        }

        // Under the processing gate, and added to what is known rather than replacing it
        await _processing.WaitAsync();
        try
        {
            foreach (var e in verified)
            {
                AddVerified(entry, e);
            }
        }
        finally
        {
            _processing.Release();
        }

        if (verified.Count > 0)
        {
            // Saving takes the separate storage gate after the processing gate is released, so the
            // two are never held together.
            await _gate.WaitAsync();
            try
            {
                await SaveAsync();
            }
            finally
            {
                _gate.Release();
            }

            Changed?.Invoke();
            // Follow-up work runs only when something was added, so an empty or fully rejected
            // bundle causes no save and no change notice.
            await AfterChangesAsync(entry, []);
        }

        return true;
    }

    /// <summary>Where loading the older part of a channel's timeline stands.</summary>
    public OlderHistoryStatus OlderHistory(SealedObjectId room, string channel) =>
        _older.GetValueOrDefault((room, channel));

    /// <summary>Asks up to three other members, online ones first, for entries of one channel older
    /// than this device holds, and waits a while for them. Returns how many entries arrived.</summary>
    public async Task<int> LoadOlderAsync(SealedObjectId room, string channel, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(room);
        ArgumentNullException.ThrowIfNull(channel);
        // TryStartLoading goes last so a rejected call never leaves the timeline marked Loading.
        if (!_rooms.TryGetValue(room, out var entry) || entry.State is not { } state || !state.IsMember(Me)
            || _identity.Device is null || channel.Length is 0 or > 64 || !state.CanView(Me, channel)
            || !TryStartLoading((room, channel)))
        {
            return 0;
        }

        Changed?.Invoke();
        var added = 0;
        try
        {
            var oldest = entry.Events.Values
                .Where(e => RoomSeal.IsMessageKind(e.Kind) && ChannelOf(entry, e) == channel)
                .Select(e => e.SentAt).DefaultIfEmpty(Now()).Min();
            var pending = new PendingHistory(room, RoomHistoryRequest.NewRequestId());
            _historyRequests[Convert.ToHexString(pending.RequestId)] = pending;
            try
            {
                foreach (var (user, device) in await PickHistoryRespondersAsync(state))
                {
                    var request = RoomHistoryRequest.Create(new RoomHistoryRequest
                    {
                        Room = room,
                        Channel = channel,
                        Before = Math.Max(1L, oldest),
                        RequestId = pending.RequestId,
                        Asker = Me,
                        AskerDevice = Device.DeviceKey.PublicKey,
                        Responder = user,
                        ResponderDevice = device.DeviceKey,
                        SentAt = Now(),
                    }, Device.DeviceKey);
                    // A responder counts as expected only when its request was actually posted; a
                    // node without temporary entries expects nobody.
                    if (_connection.Supports("temporary-entries")
                        && await PostTemporaryToAsync(entry, device, request.EncodeSigned(), HistoryEntryLife))
                    {
                        pending.Expect(user, device.DeviceKey);
                    }
                }

                if (pending.Expected > 0)
                {
                    // Waits until every expected answer has arrived or the wait elapses, whichever
                    // is first; with nobody expected there is no wait.
                    await Task.WhenAny(pending.Done.Task, Task.Delay(OlderHistoryWait, cancellationToken));
                }
            }
            finally
            {
                // The request stops accepting answers once waiting ends, so late answers are not
                // counted.
                _historyRequests.TryRemove(Convert.ToHexString(pending.RequestId), out _);
            }

            added = pending.Added;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Always leaves Loading, even on cancellation, so the next call may start again; zero
            // entries reads as Unreachable.
            _older[(room, channel)] = added > 0 ? OlderHistoryStatus.Available : OlderHistoryStatus.Unreachable;
            Changed?.Invoke();
        }

        return added;
    }

    /// <summary>Marks a timeline as loading, unless it already is.</summary>
    private bool TryStartLoading((SealedObjectId, string) key)
    {
        // Compare-and-swap loop: only one caller can move a key into Loading, and a concurrent
        // change forces a retry.
        while (true)
        {
            if (!_older.TryGetValue(key, out var current))
            {
                if (_older.TryAdd(key, OlderHistoryStatus.Loading))
                {
                    return true;
                }

                continue;
            }

            if (current == OlderHistoryStatus.Loading)
            {
                return false;
            }

            if (_older.TryUpdate(key, OlderHistoryStatus.Loading, current))
            {
                return true;
            }
        }
    }

    private async Task<List<(UserId, DeviceCertificate)>> PickHistoryRespondersAsync(RoomState state)
    {
        var members = state.Members.Keys.Where(u => u != Me).ToArray();
        // Shuffling spreads requests over members instead of always asking the same ones.
        RandomNumberGenerator.Shuffle(members.AsSpan());
        // Members online are asked first
        var online = new HashSet<UserId>();
        // At most 200 asked for at once
        foreach (var (user, status) in await _connection.GetPresenceAsync(members.Take(200).ToList()))
        {
            if (status != Jaw.Core.Protocol.ProfileMessages.Availability.Offline)
            {
                online.Add(user);
            }
        }

        var picked = new List<(UserId, DeviceCertificate)>();
        // Online members sort first; members beyond the first 200 have no presence and sort as
        // offline.
        foreach (var user in members.OrderByDescending(online.Contains))
        {
            var (_, devices) = await LookupAsync(user, false);
            // The most recently issued per user
            if (EncryptionTargets.For(user, devices).MaxBy(d => d.IssuedAt) is { } device)
            {
                picked.Add((user, device));
            }

            // Lookups stop after three picks, and members with no usable device are passed over
            // without counting.
            if (picked.Count == OlderHistoryResponders)
            {
                break;
            }
        }

        return picked;
    }

    /// <summary>Whether a sealed item's receipt is valid.</summary>
    private static bool IsVouched(byte[] bytes)
    {
        try
        {
            return SealedItem.Decode(bytes).HasValidReceipt;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Answers another member's request for older entries of a channel it may view, from
    /// when it became entitled to them, sealed to the asking device.</summary>
    private async Task TakeHistoryRequestAsync(LocalDevice device, RoomHistoryRequest request)
    {
        if (request.Responder != Me || !_rooms.TryGetValue(request.Room, out var entry)
            || entry.State is not { } state || request.Asker == Me || !state.IsMember(request.Asker)
            || !state.CanView(request.Asker, request.Channel) || state.EntitledSince(request.Asker) is not { } since
            || !TryCountAnswer(request.Asker))
        {
            return;
        }

        var (_, askerDevices) = await LookupAsync(request.Asker, false);
        // The answer is sealed only to the exact device that asked, and only if it is still a
        // valid encryption target.
        if (EncryptionTargets.For(request.Asker, askerDevices).FirstOrDefault(d => d.DeviceKey == request.AskerDevice) is not { } askerDevice)
        {
            return;
        }

        // The channel's entries before the asked point, from the asker's entitlement on, newest first
        var items = entry.Events.Values
            .Where(e => RoomSeal.IsMessageKind(e.Kind) && e.SentAt < request.Before && e.Lamport >= since
                        && ChannelOf(entry, e) == request.Channel)
            .OrderByDescending(e => e.SentAt).ThenByDescending(e => e.Lamport)
            .Select(e => entry.Originals.GetValueOrDefault(Convert.ToHexString(e.Id)))
            .OfType<byte[]>();
        var parts = RoomHistoryAnswer.Split(items, HistoryEntryBytes);
        for (var part = 0; part < parts.Count; part++)
        {
            var answer = RoomHistoryAnswer.Create(new RoomHistoryAnswer
            {
                Room = request.Room,
                RequestId = request.RequestId,
                Part = part,
                Parts = parts.Count,
                Items = parts[part],
                Asker = request.Asker,
                AskerDevice = request.AskerDevice,
                Responder = Me,
                ResponderDevice = device.DeviceKey.PublicKey,
                SentAt = Now(),
            }, device.DeviceKey);
            if (!await PostTemporaryToAsync(entry, askerDevice, answer.EncodeSigned(), HistoryEntryLife))
            {
                // Stops after the first failed part, since the asker cannot complete the answer
                // without every part.
                break;
            }
        }
    }

    /// <summary>Posts a temporary entry sealed to one device under the room's write key, lasting
    /// the given time. False when there is no write key or the post fails.</summary>
    private async Task<bool> PostTemporaryToAsync(RoomEntry entry, DeviceCertificate device,
        byte[] content, TimeSpan life)
    {
        using var writeKey = entry.Header is { } header ? WriteKeyOf(entry, header) : null;
        if (writeKey is null)
        {
            return false;
        }

        var now = DateTimeOffset.UtcNow;
        try
        {
            var (posted, seal) = TemporaryEntry.Create(entry.Id, writeKey, [device.EncryptionKey], content, now, now + life);
            // Only the posted entry is needed; the returned seal is disposed at once.
            seal.Dispose();
            return (await _connection.PostTemporaryEntryAsync(posted)).Ok;
        }
        catch (ArgumentException)
        {
            // Too large to post
            return false;
        }
    }

    /// <summary>Counts an answer to this asker, unless this hour's answers are used up or this
    /// asker already had six in the last minute.</summary>
    private bool TryCountAnswer(UserId asker)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_answered)
        {
            // The queue is in time order, so dropping from the head removes exactly the answers
            // older than an hour.
            while (_answered.Count > 0 && now - _answered.Peek().Item2 > TimeSpan.FromHours(1))
            {
                _answered.Dequeue();
            }

            // Both limits are checked before counting, so a refused request does not use up quota;
            // an asker's seventh answer within a minute is refused.
            if (_answered.Count >= AnswersPerHour || _answered.Count(a => a.Item1 == asker && now - a.Item2 < TimeSpan.FromMinutes(1)) >= AnswersPerAskerPerMinute)
            {
                return false;
            }

            _answered.Enqueue((asker, now));
            return true;
        }
    }
}
