using System;
using System.Linq;
using Jaw.Core.Protocol;
using Jaw.Core.Rooms;
using Jaw.Server.Peers;
using Jaw.Server.Rooms;

namespace Jaw.Server.Objects;

/// <summary>
/// Keeps room objects in step between the hosts of each room: every node advertises the
/// rooms it shares with a peer as soon as that peer connects, and answers the peer's
/// announces, inventories, wants, purges, deletes and ownership records.
/// </summary>
public sealed class ObjectSync : IPeerProtocol
{
    /// <summary>
    /// Every room record this class answers for is checked against _deletes first, so a removed
    /// room is never revived by a peer's announce, have, hosts, want, purge or ownership frame.
    /// </summary>
    private readonly ObjectStore _store;
    private readonly RoomPurges _purges;
    private readonly RoomOwnerships _ownerships;
    private readonly RoomDeletes _deletes;
    private readonly LocalNode _local;

    /// <summary>
    /// All five collaborators are shared with the rest of the node; this class only reads and
    /// updates them.
    /// </summary>
    public ObjectSync(ObjectStore store, RoomPurges purges, RoomOwnerships ownerships, RoomDeletes deletes, LocalNode local)
    {
        _store = store;
        _purges = purges;
        _ownerships = ownerships;
        _deletes = deletes;
        _local = local;
    }

    private Core.Identity.NodeId Self => _local.Identity.Id;

    /// <summary>
    /// Both frames go out per room, so a peer sharing no rooms with this node hears nothing on
    /// connect.
    /// </summary>
    public void OnConnected(PeerSession session, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The rooms that session is a host of, named by their one fixed room key.
        foreach (var room in _store.RoomsSharedWith(session.PeerId))
        {
            // wantReply is false here because the peer runs this same hook on its side, and two
            // opening haves that each asked for a reply would be answered twice.
            session.Send(HaveFrame(room, wantReply: false));
            session.Send(HostsFrame(_store, room));
        }
    }

    public void OnDisconnected(PeerSession session) { }

    /// <summary>
    /// Returns true for every frame type this class owns, even when the frame is dropped, so no
    /// other protocol also handles it; any other type returns false.
    /// </summary>
    public bool TryHandle(PeerSession session, Frame frame, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frame);

        switch (frame.Type)
        {
            case FrameType.RoomItemsForward:
            {
                var items = RoomMessages.DecodeItems(frame.Body);
                // A room this node has removed announces back: tell that session and take
                // nothing in.
                if (_deletes.Remind(items.Room, session)) return true;
                if (_store.IsHosted(items.Room))
                {
                    // The sender holds what it announced, so it is a host of this room.
                    _store.AddHost(items.Room, session.PeerId);
                    _store.Add(items.Room, items.Entries, ItemSource.Peer);
                }
                return true;
            }

            case FrameType.RoomHave:
            {
                var have = RoomMessages.DecodeHave(frame.Body);
                // A removed room is never restored by a peer's inventory.
                if (_deletes.Remind(have.Room, session)) return true;
                // An inventory for a room we do not host is ignored, never fetched into existence.
                if (!_store.IsHosted(have.Room)) return true;
                // The sender offers the have, so it is a host of this room.
                _store.AddHost(have.Room, session.PeerId);
                // Missing gives the items this node holds that the sender didn't list. They are sent
                // to it as announces, in batches so one frame never grows too large.
                foreach (var batch in RoomMessages.Batches(_store.Missing(have.Room, have.Ids)))
                {
                    session.Send(ItemsFrame(have.Room, batch));
                }
                // Answer the opening have with our own, without expecting another back.
                if (have.WantReply)
                {
                    // The reply sets wantReply false, so the exchange ends after one round each
                    // way.
                    session.Send(HaveFrame(have.Room, wantReply: false));
                    session.Send(HostsFrame(_store, have.Room));
                }
                return true;
            }

            case FrameType.RoomHosts:
            {
                var announced = RoomMessages.DecodeHosts(frame.Body);
                if (_deletes.Remind(announced.Room, session)) return true;
                // A hosts frame for an unhosted room is dropped. Otherwise the sender counts as a
                // host and the nodes it lists become candidates, leaving out this node's own id.
                if (_store.IsHosted(announced.Room))
                {
                    _store.AddHost(announced.Room, session.PeerId);
                    _store.AddCandidates(announced.Room, announced.Nodes, Self);
                }
                return true;
            }

            case FrameType.RoomWant:
            {
                var want = RoomMessages.DecodeWant(frame.Body);
                if (_deletes.Remind(want.Room, session)) return true;
                // Only a host of a hosted room is owed its objects, and never to a stranger.
                if (!_store.IsHosted(want.Room) || !_store.Hosts(want.Room).Contains(session.PeerId)) return true;
                foreach (var entries in RoomMessages.Batches(_store.Find(want.Room, want.Ids)))
                {
                    // Sent as ObjectItems rather than an announce, so the receiver takes them
                    // through AddRestored and not as new objects to forward.
                    session.Send(new Frame(FrameType.RoomRestored, 0,
                        RoomMessages.Encode(new RoomMessages.Items(want.Room, 0, entries))));
                }
                return true;
            }

            case FrameType.RoomRestored:
            {
                // A host of a peer's hosted room handing over what the peer lost. AddRestored
                // only stores a checksum-valid object that belongs in the room, so a room this
                // node does not host simply admits nothing.
                var restore = RoomMessages.DecodeItems(frame.Body);
                _store.AddRestored(restore.Room, restore.Entries);
                return true;
            }

            case FrameType.RoomPurgeForward:
            {
                var purge = RoomPurge.Decode(frame.Body);
                // Checking the tombstone first means a purge for a removed room is not applied,
                // and the sender is told about the removal instead.
                if (_deletes.Remind(purge.Room, session)) return true;
                // Only a purge that changes the room's object set travels on; a stale one
                // stands still and says nothing.
                var applied = _purges.Apply(purge);
                // Forwarding only when the purge added notes stops a purge from bouncing forever
                // between hosts: each host relays it once, then sees no change.
                if (applied.Item1 is { NewNotes: > 0 })
                {
                    foreach (var host in _store.Hosts(purge.Room))
                    {
                        // The sender already holds the purge, so it is skipped. TrySend makes no
                        // connection, so a host that is not connected misses the relay.
                        if (host != session.PeerId) peers.TrySend(host, frame);
                    }
                }
                return true;
            }

            case FrameType.RoomDeleteForward:
            {
                var deleted = RoomDelete.Decode(frame.Body);
                // A delete is applied even for rooms that are not hosted here and is never refused
                // by its own tombstone. The sender id goes with it, so the relay can skip the
                // sender.
                _deletes.Apply(deleted, session.PeerId);
                return true;
            }

            case FrameType.RoomOwnershipForward:
            {
                var record = RoomOwnershipRecord.Decode(frame.Body);
                // A removed room takes no ownership record either: tell the session and drop it.
                if (_deletes.Remind(record.Room, session)) return true;
                // A record that changes nothing stands still; only a change travels on to the
                // other hosts.
                if (!_ownerships.Add(record)) return true;
                foreach (var host in _store.Hosts(record.Room))
                {
                    // As with purges, a record is relayed only when Add reports a change, which
                    // ends the flood once every host has it.
                    if (host != session.PeerId) peers.TrySend(host, frame);
                }
                return true;
            }

            default:
                return false;
        }
    }

    /// <summary>The have frame listing one room's object ids. <paramref name="wantReply"/> marks
    /// the opening one a connecting peer sends, so the answer is not answered back again.</summary>
    internal static Frame HaveFrame(ObjectStore store, Core.Objects.SealedObjectId room, bool wantReply)
    {
        // One room's ids, bounded so a busy room cannot overflow a single frame's body.
        return new Frame(
            FrameType.RoomHave,
            body: RoomMessages.Encode(new RoomMessages.Have(
                room,
                wantReply,
                new System.Collections.Generic.List<byte[]>(store.Ids(room).Take(RoomMessages.MaxHaveIds)))));
    }

    /// <summary>The hosts frame carrying this node's live hosts for a room.</summary>
    internal static Frame HostsFrame(ObjectStore store, Core.Objects.SealedObjectId room) =>
        new(FrameType.RoomHosts, body: RoomMessages.Encode(new RoomMessages.Hosts(room, store.LiveHosts(room))));

    /// <summary>Items for one announce: their already-encoded bytes.</summary>
    internal static Frame ItemsFrame(Core.Objects.SealedObjectId room, System.Collections.Generic.IReadOnlyList<byte[]> items) =>
        new(FrameType.RoomItemsForward, body: RoomMessages.Encode(new RoomMessages.Items(room, 0, items)));

    /// <summary>
    /// Instance shortcut bound to this node's store.
    /// </summary>
    private Frame HaveFrame(Core.Objects.SealedObjectId room, bool wantReply) => HaveFrame(_store, room, wantReply);
}
