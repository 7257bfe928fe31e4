using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using Jaw.Server.Objects;
using Jaw.Server.Peers;
using Microsoft.Extensions.Logging;
using static Jaw.Core.Protocol.LiveMessages;

namespace Jaw.Server.Rooms;

/// <summary>
/// Rolling room content — replay samples, chat heartbeats — fanned out to every other member of the
/// room, with NO storage and NO receipt: <see cref="Live"/>. It never reaches the store and is gone once
/// forwarded (a member that's offline when a sample passes misses it).
///
/// <para><b>(1) Room intent travels, it isn't granted.</b> A peer's LIVE frame is honoured only if this
/// node hosts the room the item belongs to and the sending peer is one of that room's hosts; otherwise
/// the item is dropped before it goes anywhere. <see cref="FromClient"/> is the same rule for this node's
/// own authenticated user: a live item needs the local store's <see cref="ObjectStore.CheckWrite"/> — you
/// have to be able to write the object to emit a sample of it.</para>
///
/// <para><b>(2) What's relayed stays an authored artifact.</b> A live item must decode to an ordinary
/// <see cref="SealedItem"/>, name the room the message says, and pass the store's write check for a new
/// item.</para>
///
/// <para>Every accepted item, by local or relayed origin, is raised through <see cref="Received"/>; a local
/// item is also sent to every host of the room.</para>
/// </summary>
public sealed partial class LiveRelay(ObjectStore store, TimeProvider time, ILogger<LiveRelay> logger) : IPeerProtocol
{
    /// <summary>Sustained accepted LIVEs per second per origin device for this node's own user.</summary>
    public const int PerDevicePerSecond = 10;

    /// <summary>Sustained per-sending-peer relay rate.</summary>
    public const int PerPeerPerSecond = 200;

    /// <summary>Tracked-bucket cap; beyond it the stalest-refilling bucket is evicted — somebody is throttled either way.</summary>
    public const int MaxTracked = 10 * 1_000;

    private readonly Dictionary<string, (double Tokens, long Stamp)> _buckets = new(StringComparer.Ordinal);
    private readonly System.Threading.Lock _lock = new();

    /// <summary>One accepted live item, wherever it came from (<c>origin</c> is null for an item relayed by a peer).</summary>
    public event Action<SealedObjectId, byte[], object?>? Received;

    /// <summary>This node's own authenticated user emitted an item (the in-process path). Forwarded to
    /// every peer hosting the room, on the same rules; false when the item isn't emittable.</summary>
    public bool FromClient(object origin, UserId user, PublicKey device, Live live, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(peers);
        if (!store.IsHosted(live.Room) || !MayPassOn(live) || !Take($"d:{device}", PerDevicePerSecond))
            return false;
        // Local subscribers are raised before the send to peers, so a full or failed peer send
        // never delays local delivery.
        Received?.Invoke(live.Room, live.Item, origin);
        var frame = new Frame(FrameType.LiveForward, 0, LiveMessages.Encode(live));
        // An undeliverable sample is simply not sent (a backlogged or disconnected member misses it).
        foreach (var node in store.Hosts(live.Room))
            peers.TrySend(node, frame);
        return true;
    }

    public void OnConnected(PeerSession session, PeerManager peers)
    {
        // Nothing at rest needs resending.
    }

    public void OnDisconnected(PeerSession session)
    {
        // No per-session state is held.
    }

    public bool TryHandle(PeerSession session, Frame frame, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.Type != FrameType.LiveForward) return false;

        Live live;
        try { live = LiveMessages.Decode(frame.Body); }
        catch (FormatException) { return true; }   // ours, structurally broken — contained

        // Checks are ordered cheapest to costliest. The token is taken last, so a frame that fails
        // the room or write checks spends none of the peer's budget.
        if (store.IsHosted(live.Room)
            && store.Hosts(live.Room).Contains(session.PeerId)            // intent travels: the sender hosts this room
            && MayPassOn(live)
            && Take($"p:{session.PeerId}", PerPeerPerSecond))
        {
            // Relayed items carry a null origin; only local emissions carry the caller's origin
            // object.
            Received?.Invoke(live.Room, live.Item, null);
        }
        else LogDropped(session.PeerId);
        // Returning true claims every LIVE frame, including undecodable or dropped ones, so no
        // other protocol handles it.
        return true;   // never forwarded onward
    }

    private bool MayPassOn(Live live)
    {
        try
        {
            var item = SealedItem.Decode(live.Item);
            // The item must name the same room as the message. Otherwise a message for a hosted
            // room could carry an item for another room.
            return item.Room == live.Room && store.CheckWrite(item, fresh: true) == null;
        }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Token bucket per key: capacity is two seconds of the rate, refilled continuously. Example at
    /// 10/s: a fresh key may take 20 items at once, then about one every 100 ms.
    /// </summary>
    private bool Take(string key, int perSecond)
    {
        var now = time.GetTimestamp();
        using (_lock.EnterScope())
        {
            if (!_buckets.TryGetValue(key, out var b))
            {
                // At the cap, the entry with the oldest stamp is evicted before the new key is
                // added. This is a linear scan, and only an unseen key pays for it.
                if (_buckets.Count >= MaxTracked)
                    _buckets.Remove(_buckets.MinBy(q => q.Value.Stamp).Key);
                // A new or evicted key starts full, so its first burst is never throttled.
                b = (perSecond * 2.0, now);
            }
            var elapsed = time.GetElapsedTime(b.Stamp, now).TotalSeconds;
            var tokens = Math.Min(perSecond * 2.0, b.Tokens + (elapsed * perSecond));   // ~2 s of burst
            var granted = tokens >= 1;
            // The stamp advances even on a refusal. Refill is computed from the old tokens, so a
            // sender that keeps retrying loses no refill it has already earned.
            _buckets[key] = (granted ? tokens - 1 : tokens, now);
            return granted;
        }
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Dropped a live item from peer {Peer} (room not shared, or too fast)")]
    private partial void LogDropped(NodeId peer);
}
