using System.Collections.Concurrent;
using Jaw.Core.Forwarding;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Server.Peers;
using Microsoft.Extensions.DependencyInjection;

namespace Jaw.Server.Forwarding;

/// <summary>
/// Exchanges forwarder keys over the peering link: answers a peer's ask for this instance's
/// own keys, remembers the keys a peer sends about itself, and hands forwarded deliveries
/// from peers to the room store, within a per-peer rate.
/// </summary>
public sealed class ForwarderKeyExchange : IPeerProtocol
{
    /// <summary>
    /// How many peers' delivery windows, and how many peers' keys, are remembered at once.
    /// </summary>
    public const int MaxCached = 1024;

    /// <summary>
    /// One fixed one-minute window per peer: its start time and the number of deliveries counted in
    /// it.
    /// </summary>
    private readonly ConcurrentDictionary<NodeId, (DateTimeOffset Since, int Count)> _deliveries = [];

    /// <summary>The keys peers sent about themselves, remembered so a later ask is not needed.</summary>
    private readonly ConcurrentDictionary<NodeId, (IReadOnlyList<ForwarderKeys> Sets, DateTimeOffset LearnedAt)> _cache = [];

    /// <summary>
    /// At most one waiter per node. Every WaitFor for the same node shares one task.
    /// </summary>
    private readonly ConcurrentDictionary<NodeId, TaskCompletionSource<IReadOnlyList<ForwarderKeys>>> _waiting = [];

    /// <param name="identity">This instance's keys, for giving to others.</param>
    /// <param name="local">This instance's node identity.</param>
    /// <param name="time">The clock.</param>
    /// <param name="services">
    /// Resolves the room store when a delivery arrives rather than in the constructor.
    /// </param>
    /// <param name="options">The per-peer rate.</param>
    public ForwarderKeyExchange(ForwarderIdentity identity, LocalNode local, TimeProvider time, IServiceProvider services, ForwarderOptions options)
    {
        _identity = identity;
        _local = local;
        _time = time;
        _services = services;
        _options = options;
    }

    private readonly ForwarderIdentity _identity;
    private readonly LocalNode _local;
    private readonly TimeProvider _time;
    private readonly IServiceProvider _services;
    private readonly ForwarderOptions _options;

    public void OnConnected(PeerSession session, PeerManager peers) { }
    public void OnDisconnected(PeerSession session) { }

    public bool TryHandle(PeerSession session, Frame frame, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frame);

        switch (frame.Type)
        {
            case FrameType.ForwarderKeysRequest:
            {
                var request = ForwarderMessages.DecodeKeysRequest(frame.Body);
                // Answered only for our own keys.
                if (request.Node != _local.Identity.Id) { return true; }
                // Public keys are sent only, and the list is empty when forwarding is disabled.
                session.Send(new Frame(FrameType.ForwarderKeys, 0, ForwarderMessages.Encode(new ForwarderMessages.Keys(_local.Identity.Id, _identity.PublicKeys))));
                return true;
            }

            case FrameType.ForwarderDelivery:
                // Accepted only up to a size limit and within the sending peer's rate.
                if (frame.Body.Length <= ForwarderMessages.MaxDeliveryLength
                    && Allow(session.PeerId))
                {
                    // Resolved only when needed, not held from construction.
                    _services.GetRequiredService<ForwarderRooms>().TakeDelivery(frame.Body);
                }
                return true;

            case FrameType.ForwarderKeys:
            {
                var keys = ForwarderMessages.DecodeKeys(frame.Body);
                // Only keys a peer sends about itself are taken.
                if (keys.Node != session.PeerId) { return true; }
                Remember(keys.Node, keys.Sets);
                // Removed before completing, so a later WaitFor for the same node gets a new task
                // rather than this finished one.
                if (_waiting.TryRemove(keys.Node, out var waiter)) { waiter.TrySetResult(keys.Sets); }
                return true;
            }

            default:
                return false;
        }
    }

    /// <summary>Whether the peer is still within its deliveries per minute.</summary>
    private bool Allow(NodeId peer)
    {
        var now = _time.GetUtcNow();
        // When the table is full, only lapsed windows are dropped. If none have lapsed, the new
        // peer is still added and the table grows past MaxCached.
        if (_deliveries.Count >= MaxCached && !_deliveries.ContainsKey(peer))
        {
            // Full, and this peer has no window of its own: drop the ones whose windows have
            // lapsed rather than refusing — an idle connection must not hold the table closed.
            foreach (var idle in _deliveries.Where(d => now - d.Value.Since >= TimeSpan.FromMinutes(1)).Select(d => d.Key).ToList())
            {
                _deliveries.TryRemove(idle, out _);
            }
        }
        var window = _deliveries.AddOrUpdate(peer,
            _ => (now, 1),
            (_, v) => now - v.Since >= TimeSpan.FromMinutes(1) ? (now, 1) : (v.Since, v.Count + 1));
        // With 600 per minute, the 601st delivery within one window is refused.
        return window.Count <= _options.MaxRequestsPerMinute;
    }

    /// <summary>The instance's keys that are still usable, if they are cached and unexpired.</summary>
    public IReadOnlyList<ForwarderKeys>? Cached(NodeId node)
    {
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        // Returns null when there is no entry or when every set has expired, so the caller knows
        // to ask again.
        return _cache.TryGetValue(node, out var entry) && entry.Sets.Any(s => s.ExpiresAt > now)
            ? [.. entry.Sets.Where(s => s.ExpiresAt > now)]
            : null;
    }

    /// <summary>
    /// Waits for the instance's keys to arrive from whoever answers the ask. Registered
    /// before the ask is sent, so an answer arriving while the ask is still being sent has
    /// somewhere to go; unregistered by <see cref="StopWaiting"/> when it is given up on.
    /// </summary>
    internal Task<IReadOnlyList<ForwarderKeys>> WaitFor(NodeId node)
        => _waiting.GetOrAdd(node, _ => new TaskCompletionSource<IReadOnlyList<ForwarderKeys>>(TaskCreationOptions.RunContinuationsAsynchronously)).Task;

    internal void StopWaiting(NodeId node) => _waiting.TryRemove(node, out _);

    private void Remember(NodeId node, IReadOnlyList<ForwarderKeys> sets)
    {
        // Eviction is by LearnedAt, oldest first. Removing Count - MaxCached + 1 entries brings
        // the table back under the limit before this one is added. Concurrent callers can briefly
        // push it past.
        if (_cache.Count >= MaxCached && !_cache.ContainsKey(node))
        {
            // Full: drop the entries learned longest ago to make room for this one.
            foreach (var id in _cache.OrderBy(c => c.Value.LearnedAt).Take(_cache.Count - MaxCached + 1).Select(c => c.Key).ToList())
            {
                _cache.TryRemove(id, out _);
            }
        }
        // A newer message from the same node replaces its whole list.
        _cache[node] = (sets, _time.GetUtcNow());
    }
}
