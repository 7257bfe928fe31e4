using System.Collections.Concurrent;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Peers;
using Jaw.Server.Rooms;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Objects;

/// Handles the hosting round trip between peers. A peer asks whether we host an object for
/// it and we answer, accepting only within the per-peer rate limit and what the store allows.
/// Answers to our own asks record the peers that accepted as hosts, and a peer that drops an
/// object we host is removed from its hosts.
public sealed partial class HostPlacement(ObjectStore store, RoomOptions options, TimeProvider time,
    RecordDirectory<NodeId, NodeRecord> nodes, RoomDeletes deletes, ILogger<HostPlacement> logger)
    : IPeerProtocol
{
    /// How many peers we keep rate limit state for. A flood of connections would otherwise
    /// grow it without bound; idle entries go first, and while the table stays full new
    /// peers are refused.
    private const int MaxTrackedPeers = 4096;

    private readonly ConcurrentDictionary<NodeId, (DateTimeOffset Window, int Count)> _asks = new();

    public void OnConnected(PeerSession session, PeerManager peers) { }

    public void OnDisconnected(PeerSession session) { }

    public bool TryHandle(PeerSession session, Frame frame, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frame);

        switch (frame.Type)
        {
            case FrameType.HostAsk:
            {
                RoomMessages.HostAsk ask = RoomMessages.DecodeHostAsk(frame.Body);
                // The deleted check comes before the rate limit, so a refusal for a deleted object
                // does not use up the peer's allowance.
                if (deletes.Remind(ask.Room, session))
                {
                    // A deleted object is never hosted.
                    session.Send(new Frame(FrameType.HostAnswer, 0,
                        RoomMessages.Encode(new RoomMessages.HostAnswer(ask.Room, false))));
                    return true;
                }

                // The network group comes from the first endpoint in the peer's announced record
                // that yields one. It is null if the peer has no record or no endpoint maps to a
                // group.
                string? network = nodes.TryGet(session.PeerId, out NodeRecord? announced) && announced is not null
                    ? announced.Endpoints.Select(NetworkGroup.For).FirstOrDefault(g => g is not null)
                    : null;
                bool accepted = Allow(session.PeerId)
                                && store.TryHostForOthers(ask.Room, session.PeerId, network);
                session.Send(new Frame(FrameType.HostAnswer, 0,
                    RoomMessages.Encode(new RoomMessages.HostAnswer(ask.Room, accepted))));
                if (accepted)
                {
                    session.Send(ObjectSync.HaveFrame(store, ask.Room, wantReply: false));
                    LogHosting(ask.Room, session.PeerId);
                }
                else
                {
                    LogRefused(ask.Room, session.PeerId);
                }

                return true;
            }
            case FrameType.HostAnswer:
            {
                RoomMessages.HostAnswer answer = RoomMessages.DecodeHostAnswer(frame.Body);
                // Answers are accepted only for objects we host and only from peers we asked. An
                // unsolicited or repeated answer cannot add a host.
                if (!store.IsHosted(answer.Room) || !store.WasAsked(answer.Room, session.PeerId))
                    return true;

                // The ask is marked answered whether or not the peer accepted.
                store.MarkAnswered(answer.Room, session.PeerId);
                if (answer.Accepted)
                {
                    store.AddHost(answer.Room, session.PeerId);
                    LogGained(answer.Room, session.PeerId);
                }

                return true;
            }
            case FrameType.HostDropped:
            {
                RoomMessages.HostDropped dropped = RoomMessages.DecodeHostDropped(frame.Body);
                // A drop is ignored unless the sender is currently listed as a host of that
                // object.
                if (store.IsHosted(dropped.Room) && store.Hosts(dropped.Room).Contains(session.PeerId))
                    store.RemoveHost(dropped.Room, session.PeerId);
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Fixed one-minute window per peer: the first ask opens the window, and after a minute the
    /// next ask restarts it at count 1. With MaxHostAsksPerMinute = 3, asks at 0s, 10s, 20s pass,
    /// one at 30s is refused, and one at 61s passes again.
    /// </summary>
    private bool Allow(NodeId peer)
    {
        DateTimeOffset now = time.GetUtcNow();

        // Bound the table: evict what has been idle before refusing.
        if (_asks.Count >= MaxTrackedPeers && !_asks.ContainsKey(peer))
        {
            // Only peers whose window began at least a minute ago are evicted. Their count would
            // reset on the next ask anyway, so dropping them loses no limit state.
            foreach (NodeId idle in _asks.Where(a => now - a.Value.Window >= TimeSpan.FromMinutes(1))
                                         .Select(a => a.Key).ToList())
            {
                _asks.TryRemove(idle, out _);
            }
            // If every tracked peer is still inside its window, a new peer is refused rather than
            // letting the table grow past MaxTrackedPeers.
            if (_asks.Count >= MaxTrackedPeers)
                return false;
        }

        (DateTimeOffset Window, int Count) entry = _asks.AddOrUpdate(
            peer,
            _ => (now, 1),
            (_, it) => now - it.Window >= TimeSpan.FromMinutes(1) ? (now, 1) : (it.Window, it.Count + 1));
        // Refused asks still raise the count, so a peer that keeps asking stays refused until its
        // window ends.
        return entry.Count <= options.MaxHostAsksPerMinute;
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Now hosting object {Room} for {Peer} (one of its computed hosts)")]
    private partial void LogHosting(SealedObjectId room, NodeId peer);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Refused to host object {Room} for {Peer} (limits)")]
    private partial void LogRefused(SealedObjectId room, NodeId peer);

    [LoggerMessage(Level = LogLevel.Information, Message = "{Peer} now hosts object {Room} with us")]
    private partial void LogGained(SealedObjectId room, NodeId peer);
}
