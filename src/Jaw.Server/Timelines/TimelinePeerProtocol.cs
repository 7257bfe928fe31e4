using Jaw.Core.Protocol;
using Jaw.Server.Peers;
using Microsoft.Extensions.DependencyInjection;

namespace Jaw.Server.Timelines;

/// <summary>Passes the peer frames that concern timelines (follows, likes, information broadcasts and
/// profile-image transfers) on to <see cref="TimelineHosting"/>.</summary>
public sealed class TimelinePeerProtocol : IPeerProtocol
{
    private readonly IServiceProvider _services;
    private TimelineHosting? _hosting;
    public TimelinePeerProtocol(IServiceProvider services) => _services = services;
    /// <summary>
    /// Resolved on first use rather than in the constructor, so the protocol can be built before
    /// the hosting is available; concurrent first calls may each resolve, which GetRequiredService
    /// makes harmless only if the registration returns one instance.
    /// </summary>
    private TimelineHosting Hosting => _hosting ??= _services.GetRequiredService<TimelineHosting>();
    public void OnConnected(PeerSession session, PeerManager peers) { }
    public void OnDisconnected(PeerSession session) { }
    public bool TryHandle(PeerSession session, Frame frame, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // The range test relies on the enum order: every frame type between TimelineSummary and
        // TimelineImageWant, and the image's bytes, count as a timeline frame. Other frames return false without
        // touching Hosting, and a timeline frame the hosting declines also returns false.
        return frame.Type is (>= FrameType.TimelineSummary and <= FrameType.TimelineImageWant) or FrameType.TimelineImageData
            && Hosting.HandlePeer(session, frame);
    }
}
/// <summary>A per-key <see cref="MinuteRate"/>; keys are hostile-controlled (sockets, senders), so the map
/// is capped and reset rather than grown without limit.</summary>
public sealed class KeyedMinuteRate<TKey>(int perMinute, int maxKeys = 4096) where TKey : notnull
{
    private readonly int _perMinute = perMinute, _maxKeys = maxKeys;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<TKey, MinuteRate> _rates = new();
    public bool TryTake(TKey key)
    {
        // When the map is full and a new key arrives, every key loses its count, so a flood of
        // fresh keys resets existing limits instead of growing memory.
        if (_rates.Count >= _maxKeys && !_rates.ContainsKey(key)) _rates.Clear();
        return _rates.GetOrAdd(key, _ => new MinuteRate(_perMinute)).TryTake();
    }
}
