using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Clients;
using Jaw.Server.Peers;
using static Jaw.Core.Protocol.ProfileMessages;

namespace Jaw.Server.Profiles;

/// <summary>
/// Presence between nodes. A PresenceQuery names accounts; the node answers for those it is home to with their last
/// seen (LastSeenReport) and their presence (PresenceReport, also sent when it is home to none of them, so the asker
/// stops waiting), and for <see cref="ProfileOptions.PresenceInterest"/> reports their changes to that peer unasked. A
/// report is taken only for accounts whose user record names the reporting peer as a home node.
/// </summary>
public sealed class PresencePeerProtocol : IPeerProtocol
{
    private readonly PresenceTracker _tracker;
    private readonly HomeUsers _homeUsers;
    private readonly RecordDirectory<UserId, UserRecord> _users;
    private readonly ProfileOptions _options;
    private readonly TimeProvider _time;
    private readonly Lock _lock = new();
    private readonly Dictionary<PeerSession, Dictionary<UserId, DateTimeOffset>> _interest = [];

    public PresencePeerProtocol(PresenceTracker tracker, HomeUsers homeUsers, RecordDirectory<UserId, UserRecord> users,
        ProfileOptions options, TimeProvider time)
    {
        _tracker = tracker;
        _homeUsers = homeUsers;
        _users = users;
        _options = options;
        _time = time;
        _tracker.Changed += OnChanged;
    }

    public void OnConnected(PeerSession session, PeerManager peers)
    {
        // Presence is asked for, not offered.
    }

    public void OnDisconnected(PeerSession session)
    {
        lock (_lock) _interest.Remove(session);
    }

    public bool TryHandle(PeerSession session, Frame frame, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frame);
        switch (frame.Type)
        {
            case FrameType.PresenceQuery:
            {
                List<UserId> mine = [.. DecodeUsers(frame.Body).Distinct().Where(_homeUsers.Contains)];
                var until = _time.GetUtcNow() + _options.PresenceInterest;
                lock (_lock)
                {
                    if (!_interest.TryGetValue(session, out var watched))
                        _interest[session] = watched = [];
                    foreach (var user in watched.Where(w => w.Value < until - _options.PresenceInterest).Select(w => w.Key).ToList())
                        watched.Remove(user);
                    foreach (var user in mine)
                        watched[user] = until;
                }
                session.Send(new Frame(FrameType.LastSeenReport, body: EncodeLastSeen(
                    [.. mine.Select(u => new KeyValuePair<UserId, long>(u, _tracker.LastSeenOf(u) ?? 0)).Where(e => e.Value > 0)])));
                session.Send(new Frame(FrameType.PresenceReport, body: EncodePresence(
                    [.. mine.Select(u => new KeyValuePair<UserId, Availability>(u, _tracker.Of(u) ?? Availability.Offline))])));
                return true;
            }
            case FrameType.PresenceReport:
                _tracker.Report(session.PeerId, [.. DecodePresence(frame.Body).Where(e => IsHomeOf(e.Key, session.PeerId))]);
                return true;
            case FrameType.LastSeenReport:
                _tracker.ReportLastSeen([.. DecodeLastSeen(frame.Body).Where(e => IsHomeOf(e.Key, session.PeerId))]);
                return true;
            default:
                return false;
        }
    }

    private bool IsHomeOf(UserId user, NodeId node) =>
        _users.TryGet(user, out var record) && record is not null && record.HomeNodes.Contains(node);

    /// <summary>A home account's change goes to the peers still interested in it.</summary>
    private void OnChanged(UserId user, Availability state)
    {
        if (!_homeUsers.Contains(user))
            return;
        var now = _time.GetUtcNow();
        List<PeerSession> interested;
        lock (_lock)
        {
            interested = [.. _interest.Where(i => i.Value.TryGetValue(user, out var until) && until > now).Select(i => i.Key)];
        }
        if (interested.Count == 0)
            return;
        var report = new Frame(FrameType.PresenceReport, body: EncodePresence([new(user, state)]));
        foreach (var session in interested)
            session.Send(report);
    }
}
