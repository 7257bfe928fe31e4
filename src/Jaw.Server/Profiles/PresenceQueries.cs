using System.Collections.Concurrent;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Clients;
using Jaw.Server.Peers;

namespace Jaw.Server.Profiles;

/// <summary>
/// Asks other nodes about the presence of the accounts they are home to: one query per home node (the nodes the
/// account's user record names), reached over a live link or dialed, and a wait of at most <see cref="Wait"/> for their
/// reports. A report that comes later still lands in the tracker, and the asker's node is told of changes while its
/// interest lasts.
/// </summary>
public sealed class PresenceQueries
{
    /// <summary>How long an answer waits for the nodes asked.</summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(3);

    private readonly PresenceTracker _tracker;
    private readonly HomeUsers _homeUsers;
    private readonly RecordDirectory<UserId, UserRecord> _users;
    private readonly LocalNode _local;
    private readonly PeerManager _peers;
    private readonly PeerConnector _connector;

    public PresenceQueries(PresenceTracker tracker, HomeUsers homeUsers, RecordDirectory<UserId, UserRecord> users,
        LocalNode local, PeerManager peers, PeerConnector connector)
    {
        _tracker = tracker;
        _homeUsers = homeUsers;
        _users = users;
        _local = local;
        _peers = peers;
        _connector = connector;
    }

    /// <summary>Asks the home nodes of the accounts neither at home here nor freshly reported, and waits for them.</summary>
    public async Task AskAsync(IReadOnlyCollection<UserId> users, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(users);
        var self = _local.Identity.Id;
        var byNode = users.Distinct()
            .Where(u => !_homeUsers.Contains(u) && !_tracker.IsKnown(u))
            .SelectMany(u => _users.TryGet(u, out var record) && record is not null
                ? record.HomeNodes.Where(n => n != self).Select(n => (Node: n, User: u))
                : [])
            .GroupBy(x => x.Node, x => x.User)
            .ToList();
        if (byNode.Count == 0)
            return;

        var waiting = new ConcurrentDictionary<NodeId, byte>(byNode.Select(g => new KeyValuePair<NodeId, byte>(g.Key, 0)));
        var answered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnAnswered(NodeId node)
        {
            if (waiting.TryRemove(node, out _) && waiting.IsEmpty)
                answered.TrySetResult();
        }
        _tracker.Answered += OnAnswered;
        try
        {
            foreach (var group in byNode)
            {
                var query = new Frame(FrameType.PresenceQuery, body: ProfileMessages.EncodeUsers([.. group]));
                if (!_peers.TrySend(group.Key, query))
                    _ = DialAndSendAsync(group.Key, query);
            }
            await answered.Task.WaitAsync(Wait, cancellationToken);
        }
        catch (TimeoutException)
        {
            // What came in by now is the answer; the rest is unknown.
        }
        finally
        {
            _tracker.Answered -= OnAnswered;
        }
    }

    private async Task DialAndSendAsync(NodeId node, Frame query)
    {
        // Not tied to the asker: a late link still carries the report, and the next ask finds it.
        if (await _connector.EnsureConnectedAsync(node, CancellationToken.None))
            _peers.TrySend(node, query);
    }
}
