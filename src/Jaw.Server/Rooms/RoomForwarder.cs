using System;
using Jaw.Server.Peers;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using Jaw.Core.Rooms;
using Jaw.Server.Objects;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Rooms;

/// <summary>
/// Sends room objects and room records on to the other hosts of each room, opening a
/// connection on demand when none is up. A host that cannot be reached for a room's
/// objects is marked unreachable for that room.
/// </summary>
public sealed partial class RoomForwarder
{
    /// <summary>
    /// Every room send goes through SendAsync, which first tries a live connection and then opens
    /// one on demand.
    /// </summary>
    private readonly ObjectStore _store;
    private readonly PeerManager _peers;
    private readonly PeerConnector _connector;
    private readonly LocalNode _local;
    private readonly ILogger<RoomForwarder> _logger;

    public RoomForwarder(ObjectStore store, PeerManager manager, PeerConnector connector,
                         LocalNode local, ILogger<RoomForwarder> logger)
    {
        _store = store;
        _peers = manager;
        _connector = connector;
        _local = local;
        _logger = logger;
    }

    /// <summary>Sends new objects to every host of a room.</summary>
    public void Forward(SealedObjectId room, System.Collections.Generic.IReadOnlyList<byte[]> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        foreach (var host in _store.Hosts(room))
        {
            // A host is marked unreachable for a room only after a failed object send, not after a
            // record or want.
            foreach (var batch in RoomMessages.Batches(items)) SendForRoomAsync(room, host, ItemsFrame(room, batch));
        }
    }

    /// <summary>Sends a pre-built frame to every host of a room.</summary>
    public void ForwardFrame(SealedObjectId room, Jaw.Core.Protocol.Frame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        foreach (var host in _store.Hosts(room)) SendForRoomAsync(room, host, frame);
    }

    /// <summary>Asks every host of a room to send back the ones of these ids it holds.
    /// Returns the number of hosts of the room; an empty list asks nobody.</summary>
    public int Want(SealedObjectId room, System.Collections.Generic.IReadOnlyList<byte[]> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var hosts = _store.Hosts(room);
        // With no ids, the host count is still returned so callers can tell a room with no hosts
        // from one with nothing to ask for.
        if (ids.Count == 0) return hosts.Count;
        foreach (var host in hosts)
        {
            // 256 ids per want frame; for example, 600 ids go out as three frames of 256, 256 and
            // 88 to each host.
            foreach (var batch in ids.Chunk(RoomMessages.MaxItemsPerFrame))
            {
                SendTo(host, new Frame(FrameType.RoomWant, body: RoomMessages.Encode(new RoomMessages.Want(room, batch))));
            }
        }
        return hosts.Count;
    }

    /// <summary>
    /// Sends the room's ownership record to every host of the room; hosts relay it onward
    /// only when it changes something.
    /// </summary>
    public void ForwardOwnership(RoomOwnershipRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var frame = new Frame(FrameType.RoomOwnershipForward, body: record.Encode());
        foreach (var host in _store.Hosts(record.Room)) SendTo(host, frame);
    }

    /// <summary>
    /// Sends the purge to every host of the room. An old version standing still and saying
    /// nothing on the receiving side is the normal case, not an error.
    /// </summary>
    public void ForwardPurge(RoomPurge purge)
    {
        ArgumentNullException.ThrowIfNull(purge);
        var frame = new Frame(FrameType.RoomPurgeForward, body: purge.Encode());
        foreach (var host in _store.Hosts(purge.Room)) SendTo(host, frame);
    }

    /// <summary>Sends the tombstone to every given host of a room but <paramref name="except"/>.</summary>
    public void ForwardDelete(RoomDelete delete, System.Collections.Generic.IReadOnlyList<NodeId> hosts, NodeId? except = null)
    {
        ArgumentNullException.ThrowIfNull(delete);
        ArgumentNullException.ThrowIfNull(hosts);
        var frame = new Frame(FrameType.RoomDeleteForward, body: delete.Encode());
        // These hosts come from the caller, not the store, so a room already dropped from the
        // store can still send its tombstone.
        foreach (var host in hosts)
        {
            if (host == except) continue;
            // When TrySend fails, the connect-and-send is started and not awaited; delivery
            // failure is only logged.
            if (!_peers.TrySend(host, frame)) _ = SendAsync(host, frame);
        }
    }

    /// <summary>Starts an inventory exchange with every host of a room.</summary>
    public void Reconcile(SealedObjectId room)
    {
        foreach (var host in _store.Hosts(room)) SendTo(host, HaveFrame(room, wantReply: true));
    }

    /// <summary>
    /// Starts an inventory exchange with one host of a room. Returns false when the host is
    /// unreachable.
    /// </summary>
    public async Task<bool> Reconcile(SealedObjectId room, NodeId host)
    {
        // Each host is handled on its own, so the caller learns whether this one host was reached.
        return await SendForRoomAsync(room, host, HaveFrame(room, wantReply: true));
    }

    /// <summary>Tells every host of a room that this node has dropped co-hosting it, so nobody
    /// keeps pointing announces or activity back at a node that will refuse them.</summary>
    public void AnnounceDropped(SealedObjectId room, IReadOnlyList<NodeId> hosts)
    {
        ArgumentNullException.ThrowIfNull(hosts);
        var frame = new Frame(FrameType.HostDropped, body: RoomMessages.Encode(new RoomMessages.HostDropped(room)));
        foreach (var host in hosts)
        {
            // The host list is passed in because this node may already have removed the room, and
            // with it the store's host list.
            if (!_peers.TrySend(host, frame)) _ = SendAsync(host, frame);
        }
    }

    /// <summary>Asks one peer to co-host a room. Sent over the peer's connection when one is
    /// up, opened on demand otherwise.</summary>
    public Task<bool> AskToHost(SealedObjectId room, NodeId candidate) =>
        SendAsync(candidate, new Frame(FrameType.HostAsk, body: RoomMessages.Encode(new RoomMessages.HostAsk(room))));

    /// <summary>Sends one frame to a host without waiting for delivery.</summary>
    private void SendTo(NodeId host, Frame frame) => SendAsync(host, frame);

    /// <summary>Sends one frame to a host of a room, marking the host unreachable for the room
    /// when the frame can't be delivered. Returns whether the frame was delivered.</summary>
    private async Task<bool> SendForRoomAsync(SealedObjectId room, NodeId host, Frame frame)
    {
        // A failed send marks only this host for this room, so other rooms shared with the same
        // host are not affected.
        bool delivered = await SendAsync(host, frame);
        if (!delivered) _store.MarkUnreachable(room, host);
        return delivered;
    }

    /// <summary>Sends one frame to a host, if a live connection exists or can be opened to it.
    /// Returns whether the frame was delivered.</summary>
    private async Task<bool> SendAsync(NodeId host, Frame frame)
    {
        // The store's host lists can include this node, so a send to itself counts as delivered
        // and never makes a loop-back connection.
        if (host == _local.Identity.Id) return true;
        if (_peers.TrySend(host, frame)) return true;
        try
        {
            // The connect runs off the calling thread: one unreachable peer must not hold up
            // the caller.
            bool connected = await Task.Run(
                () => _connector.EnsureConnectedAsync(host, System.Threading.CancellationToken.None));
            // Even after a successful connect, the send can still fail if the session closes
            // before TrySend.
            if (connected && _peers.TrySend(host, frame)) return true;
        }
        catch (OperationCanceledException) { }
        LogUnreachable(host);
        return false;
    }

    /// <summary>The have frame for one room.</summary>
    private Frame HaveFrame(SealedObjectId room, bool wantReply) => ObjectSync.HaveFrame(_store, room, wantReply);

    private static Frame ItemsFrame(SealedObjectId room, System.Collections.Generic.IReadOnlyList<byte[]> items) =>
        ObjectSync.ItemsFrame(room, items);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Couldn't reach room co-host {Host}; it will catch up when it reconnects")]
    private partial void LogUnreachable(NodeId host);
}
