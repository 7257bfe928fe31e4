using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Core.Rooms;
using Jaw.Server.Objects;
using Jaw.Server.Peers;
using Jaw.Server.Rooms;
using Jaw.Server.Storage.History;

namespace Jaw.Server.Clients;

/// <summary>
/// Answers a client's room requests. An account at home here hosts a room on this node (and its session then hears
/// what the room takes in, <see cref="SessionPushes"/>), posts sealed items to it (a room's invites, joins, leaves,
/// kicks, bans and pictures are items like its messages), reads it page by page, asks its other hosts for the older
/// history this node let go of, sends live values, asks who hosts and who owns it, hands in its ownership records,
/// purges items and deletes it; and it publishes a public room's listing, which this node's owners may pin. Anyone may
/// browse the rooms this node lists and search the listings it knows.
/// </summary>
public sealed class RoomClientHandler(
    ObjectStore store,
    RoomForwarder forwarder,
    RoomDeletes deletes,
    RoomPurges purges,
    RoomOwnerships ownerships,
    LiveRelay live,
    ListingGossip listingGossip,
    RecordDirectory<SealedObjectId, RoomListing> listings,
    NodeOwners owners,
    RoomOptions options,
    HistoryOptions history,
    SessionPushes pushes,
    PeerManager peers,
    LocalNode local,
    TimeProvider time)
{
    /// <summary>The answer a client re-hosts the room on before posting again (RoomService matches it).</summary>
    public const string HostFirst = "Ask this node to host the room first.";

    /// <summary>True for the room requests.</summary>
    public static bool Owns(FrameType type) => type is FrameType.HostRoom or FrameType.PostRoomItem
        or FrameType.FetchRoom or FrameType.RestoreRoomHistory or FrameType.PostLive or FrameType.DeleteRoom
        or FrameType.PurgeRoomItems or FrameType.GetRoomHosts or FrameType.GetRoomOwners
        or FrameType.PublishRoomOwnership or FrameType.PublishListing or FrameType.ListRooms
        or FrameType.SearchRooms or FrameType.PinRoom;

    /// <summary>Answers one request; <paramref name="registered"/> is whether the session acts for an account at home
    /// here, <paramref name="isOwner"/> whether that account owns this node.</summary>
    public Frame Handle(ClientSession session, bool registered, bool isOwner, Frame frame)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frame);
        try
        {
            // The directory is public: the same rooms /api/rooms and /api/rooms/search show a browser.
            if (frame.Type is FrameType.ListRooms)
                return Directory(Listed(), isOwner);
            if (frame.Type is FrameType.SearchRooms)
                return Directory(RoomMessages.Search(listings.All, RoomMessages.DecodeQuery(frame.Body)), isOwner);
            if (!registered || session.User is not { } user || session.Device is not { } device)
                return Status(ClientStatus.NotRegistered, "Register with this node first.");
            switch (frame.Type)
            {
                case FrameType.HostRoom:
                {
                    var host = RoomMessages.DecodeHost(frame.Body);
                    if (store.Host(host.Room, host.Hosts, local.Identity.Id) == HostResult.Deleted)
                    {
                        // The session learns why, as a session watching the room would have.
                        if (store.Remind(host.Room) is { } delete) pushes.TellDeleted(session.PushId, delete);
                        return Status(ClientStatus.Refused, "This room was deleted.");
                    }
                    pushes.Watch(session.PushId, host.Room);
                    // What the room's other hosts hold comes over as they answer.
                    forwarder.Reconcile(host.Room);
                    return Status(ClientStatus.Ok, "Hosted.");
                }
                case FrameType.PostRoomItem:
                    return Post(user, SealedItem.Decode(frame.Body), frame.Body);
                case FrameType.FetchRoom:
                {
                    var fetch = RoomMessages.DecodeFetch(frame.Body);
                    if (!store.IsHosted(fetch.Room)) return Status(ClientStatus.NotFound, HostFirst);
                    var (items, next) = store.Page(fetch.Room, fetch.From, RoomMessages.MaxItemsPerFrame);
                    return new Frame(FrameType.RoomItems, body: RoomMessages.Encode(new RoomMessages.Items(fetch.Room, next, items)));
                }
                case FrameType.RestoreRoomHistory:
                {
                    // A count of 0 only asks how much this node let go of.
                    var asked = RoomMessages.DecodeHistoryRequest(frame.Body);
                    if (!store.IsHosted(asked.Room)) return Status(ClientStatus.NotFound, HostFirst);
                    var (ids, dropped) = store.Dropped(asked.Room, asked.Max);
                    var hosts = forwarder.Want(asked.Room, ids);
                    return new Frame(FrameType.RoomHistoryInfo, body: RoomMessages.Encode(
                        new RoomMessages.HistoryInfo(asked.Room, dropped, ids.Count, hosts)));
                }
                case FrameType.PostLive:
                    return live.FromClient(session, user, device, LiveMessages.Decode(frame.Body), peers)
                        ? Status(ClientStatus.Ok, "Sent.")
                        : Status(ClientStatus.Refused, "This node can't pass that on: it doesn't host the room, the item isn't the room's, or it comes too fast.");
                case FrameType.DeleteRoom:
                {
                    var (outcome, reason) = deletes.Apply(RoomDelete.Decode(frame.Body));
                    return outcome switch
                    {
                        DeleteOutcome.Deleted => Status(ClientStatus.Ok, "Deleted."),
                        DeleteOutcome.AlreadyDeleted => Status(ClientStatus.Ok, "Already deleted."),
                        DeleteOutcome.NotHere => Status(ClientStatus.NotFound, reason),
                        _ => Status(ClientStatus.Refused, reason),
                    };
                }
                case FrameType.PurgeRoomItems:
                {
                    var purge = RoomPurge.Decode(frame.Body);
                    var (result, refused) = purges.Apply(purge);
                    if (result is null) return Status(ClientStatus.Refused, refused);
                    // Only a purge that changed something here goes on to the room's other hosts.
                    if (result.NewNotes > 0) forwarder.ForwardPurge(purge);
                    return Status(ClientStatus.Ok, $"Removed {result.Removed} item(s).");
                }
                case FrameType.GetRoomHosts:
                {
                    var room = RoomMessages.DecodeHostsQuery(frame.Body).Room;
                    List<NodeId> hosts = [.. store.IsHosted(room) ? [local.Identity.Id] : Array.Empty<NodeId>(), .. store.LiveHosts(room)];
                    return new Frame(FrameType.RoomHostList, body: RoomMessages.Encode(
                        new RoomMessages.Hosts(room, [.. hosts.Distinct().Take(RoomMessages.MaxHosts)])));
                }
                case FrameType.GetRoomOwners:
                {
                    var room = RoomMessages.DecodeOwnersQuery(frame.Body).Room;
                    return new Frame(FrameType.RoomOwnerList, body: RoomMessages.Encode(
                        new RoomMessages.Owners(room, [.. ownerships.Owners(room)])));
                }
                case FrameType.PublishRoomOwnership:
                {
                    var record = RoomOwnershipRecord.Decode(frame.Body);
                    if (!record.Verify()) return Status(ClientStatus.BadRequest, "The ownership record doesn't check out.");
                    // A record new here goes on to the room's other hosts.
                    if (ownerships.Add(record)) forwarder.ForwardOwnership(record);
                    return Status(ClientStatus.Ok, "Noted.");
                }
                case FrameType.PublishListing:
                    return Publish(RoomListing.Decode(frame.Body));
                case FrameType.PinRoom:
                {
                    var pin = RoomMessages.DecodePin(frame.Body);
                    return owners.SetPinnedRoom(user, pin.Room, pin.Pinned,
                            room => listings.TryGet(room, out var listing) ? listing : store.Listing(room), options.MaxPins) is { } refused
                        ? Status(ClientStatus.Refused, refused)
                        : Status(ClientStatus.Ok, pin.Pinned ? "Pinned." : "Unpinned.");
                }
                default:
                    return Status(ClientStatus.BadRequest, "Unknown request.");
            }
        }
        catch (Exception e) when (e is FormatException or ArgumentException)
        {
            return Status(ClientStatus.BadRequest, e.Message);
        }
    }

    /// <summary>
    /// Takes an item for a room hosted here: written with the room's current write key (a key request only needs the
    /// room's header), dated within what the node keeps, and under the account's posting rate. A timed item gets this
    /// node's receipt; what is new here goes on to the room's other hosts.
    /// </summary>
    private Frame Post(UserId user, SealedItem item, byte[] bytes)
    {
        if (!store.IsHosted(item.Room)) return Status(ClientStatus.NotFound, HostFirst);
        if (store.CheckWrite(item) is { } problem) return Status(ClientStatus.Refused, problem);
        if (item.IsTimed)
        {
            item = item.WithReceipt(local.Identity.Key);
            bytes = item.Encode();
        }
        if (ObjectItemAge.Check(item, ItemSource.App, time.GetUtcNow(), history) == ObjectItemAge.Refused)
            return Status(ClientStatus.Refused, "The item's time is too far from this node's; check this device's clock.");
        // Counted only once the item could be taken, so a client repairing its room (hosting it again, restating its
        // header) isn't charged for the refusals.
        if (!store.TryCountPost(user))
            return Status(ClientStatus.Refused, "Slow down: too many posts in the last minute.");
        var added = store.Add(item.Room, [bytes], ItemSource.App, user);
        forwarder.Forward(item.Room, added);
        return Status(ClientStatus.Ok, added.Count > 0 ? "Posted." : "Already held.");
    }

    /// <summary>Files a public room's listing with the room hosted here and in the directory the peers share.</summary>
    private Frame Publish(RoomListing listing)
    {
        if (!listing.VerifySignature()) return Status(ClientStatus.BadRequest, "The listing isn't signed correctly.");
        store.SetListing(listing);
        return listingGossip.Publish([listing], peers)[0] switch
        {
            MergeResult.Added or MergeResult.Updated or MergeResult.Stale => Status(ClientStatus.Ok, "Listed."),
            MergeResult.Expired or MergeResult.FromFuture => Status(ClientStatus.BadRequest, "The listing is dated wrong; check this device's clock."),
            _ => Status(ClientStatus.Refused, "This node doesn't list that room: its publisher isn't one of its owners."),
        };
    }

    /// <summary>The rooms this node lists: its own listings and the owners' pins, pinned first, then the most
    /// members (as /api/rooms has them).</summary>
    private IReadOnlyList<RoomListing> Listed()
    {
        var pinned = owners.Pins.Select(p => p.Id).ToHashSet();
        return [.. store.Listings().Concat(owners.Pins).DistinctBy(l => l.Id)
            .OrderByDescending(l => pinned.Contains(l.Id)).ThenByDescending(l => l.Members)
            .Take(RoomMessages.MaxListings)];
    }

    private Frame Directory(IReadOnlyList<RoomListing> found, bool isOwner) =>
        new(FrameType.RoomDirectory, body: RoomMessages.Encode(new RoomMessages.Directory(
            found, [.. owners.Pins.Select(p => p.Id)], isOwner)));

    private static Frame Status(ClientStatus status, string message)
        => new(FrameType.Response, body: ClientMessages.Encode(new ClientMessages.Response(status, message)));
}
