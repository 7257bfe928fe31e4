using System.Collections.Concurrent;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Core.Timelines;
using Jaw.Server.Clients;
using Jaw.Server.Peers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Timelines;

/// <summary>Moves timelines between this node and the rest of the network.
///
/// Placement is decentralized: every node computes, per author, the same five nodes
/// from the signed node records it already has (<see cref="TimelinePlacement"/>), so
/// "my home computer's host" needs no central list and survives that computer's
/// death while it still holds content. Asking a node always answers with what it
/// holds of the author.
///
/// A follower tells one host it is following; a home computer pushes new posts to
/// the author's hosts, and a host pushes them to the followers it knows. Rounds
/// compare summaries with the other hosts and with a host of each followed author.</summary>
public sealed partial class TimelineHosting : BackgroundService
{
    public static readonly TimeSpan ViewedFor = TimeSpan.FromHours(1);
    public static readonly TimeSpan FetchAgainAfter = TimeSpan.FromSeconds(30);

    private const int MaxViewed = 1000;

    private readonly ConcurrentDictionary<UserId, DateTimeOffset> _viewed = new();
    private readonly ConcurrentDictionary<UserId, HashSet<NodeId>> _followers = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> _wantedImages = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<UserId, DateTimeOffset> _fetched = new();
    private readonly KeyedMinuteRate<NodeId> _peerAsks =
        new(PeerAsksPerMinute, 4096);
    private readonly KeyedMinuteRate<NodeId> _peerImageAsks =
        new(PeerImageAsksPerMinute, 4096);
    public const int PeerAsksPerMinute = 120;
    public const int PeerImageAsksPerMinute = 30;
    private int _round;

    public TimelineHosting(
        TimelineStore store, TimelineImages images, TimelineOptions options,
        LocalNode local, PeerManager peers, PeerConnector connector,
        RecordDirectory<NodeId, NodeRecord> nodes,
        RecordDirectory<UserId, UserRecord> users,
        HomeUsers homeUsers,
        TimeProvider time,
        ILogger<TimelineHosting> logger)
    {
        (_store, _images, _options, _local, _peers, _connector, _nodes, _users, _homeUsers, _time, _logger) = (store, images, options, local, peers, connector, nodes, users, homeUsers, time, logger);
    }

    private NodeId Me => _local.Identity.Id;

    /// <summary>The five nodes closest to the author. Computable by anyone, which is
    /// what makes placement without a directory of directories work.</summary>
    public IReadOnlyList<NodeId> ComputedHosts(UserId author)
        => TimelinePlacement.CandidatesFor(author, _nodes.All, TimelinePlacement.Target);

    /// <summary>Computed hosts and assigned homes alike — when my home computer is
    /// down, the computed hosts still speak for its followers.</summary>
    public IReadOnlyList<NodeId> HostsOf(UserId author)
        => ComputedHosts(author).Concat(_users.TryGet(author, out var user) ? user.HomeNodes : [])
                                  .Distinct().ToList();

    public bool IsHome(UserId author) => _homeUsers.Contains(author);

    /// <summary>Whether this node should be where an author's timeline is found: its
    /// home computer does by assignment, everyone else when placement puts them
    /// among the five.</summary>
    public bool IsHost(UserId author) => IsHome(author) || ComputedHosts(author).Contains(Me);

    public bool Keeps(UserId author)
        => IsHost(author)
        || _store.FollowCounts().ContainsKey(author)
        || _viewed.TryGetValue(author, out var t) && _time.GetUtcNow() - t < ViewedFor;

    /// <summary>Recent views keep the author around for <see cref="ViewedFor"/>, so
    /// what arrives for them is kept.</summary>
    public void Viewed(UserId author)
    {
        // When the map reaches MaxViewed, the 100 oldest views are dropped before the new one is
        // added, so the map stays near 1000 entries. Dropping a view can stop Keeps from holding
        // that author.
        if (_viewed.Count >= MaxViewed)
            foreach (var stale in _viewed.OrderBy(v => v.Value).Take(100))
                _viewed.TryRemove(stale.Key, out _);
        _viewed[author] = _time.GetUtcNow();
    }

    private readonly TimelineStore _store;
    private readonly TimelineImages _images;
    private readonly TimelineOptions _options;
    private readonly LocalNode _local;
    private readonly PeerManager _peers;
    private readonly PeerConnector _connector;
    private readonly RecordDirectory<NodeId, NodeRecord> _nodes;
    private readonly RecordDirectory<UserId, UserRecord> _users;
    private readonly HomeUsers _homeUsers;
    private readonly TimeProvider _time;
    private readonly ILogger<TimelineHosting> _logger;

    // ---------------------------------------------------------------- reaching peers

    /// <summary>The open connection if there is one, otherwise a dial kept going in
    /// the background: the frame itself is small enough that nothing else needs keeping.</summary>
    private void SendTo(NodeId node, Frame frame)
    {
        if (node == Me)
            return;
        if (_peers.TrySend(node, frame))
            return;
        // Dialing runs in the background, so a slow or unreachable peer never holds up the caller.
        // The frame is sent only if the connection comes up, and it is dropped otherwise.
        _ = Task.Run(async () =>
        {
            try
            {
                if (await _connector.EnsureConnectedAsync(node, CancellationToken.None))
                    _peers.TrySend(node, frame);
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    // ---------------------------------------------------------------- spreading

    // A home computer pushes an author's new entries to the author's hosts, a host
    // pushes them to the followers it knows, and a reply also goes to the hosts of
    // the author replied to. Nothing is sent back to the node it came from.

    public void Spread(TimelineEntry entry, NodeId? from = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var frame = new Frame(FrameType.TimelineItems, 0,
            TimelineMessages.Encode(new TimelineMessages.Items([entry], [])));

        HashSet<NodeId> targets = [];
        // Only an entry made here, with no from, goes to the author's hosts. An entry that came
        // from a peer is passed on only to followers, which keeps it from bouncing between hosts.
        if (IsHome(entry.Author) && from is null)
            targets.UnionWith(HostsOf(entry.Author));
        if (IsHost(entry.Author) && _followers.TryGetValue(entry.Author, out var people))
            lock (people) targets.UnionWith(people);
        // An edit carries no ReplyTo of its own, so the reply target is taken from the entry it
        // edits, if the store has that entry.
        var reply = entry.ReplyTo ?? (entry.Kind == TimelineEntryKind.Edit
            ? _store.Entry(entry.Target)?.ReplyTo : null);
        if (reply is not null && reply.Author != entry.Author && from is null)
            targets.UnionWith(HostsOf(reply.Author));

        targets.Remove(Me);
        if (from is not null)
            targets.Remove(from);
        foreach (var node in targets)
            SendTo(node, frame);
    }

    public void Spread(TimelineLike like)
    {
        ArgumentNullException.ThrowIfNull(like);
        var frame = new Frame(FrameType.TimelineItems, 0,
            TimelineMessages.Encode(new TimelineMessages.Items([], [like])));
        // A like is small and carries its own signature; send it where the readers of
        // the post will look.
        foreach (var node in HostsOf(like.Post.Author).Where(n => n != Me))
            SendTo(node, frame);
    }

    /// <summary>Brings an author's timeline here, from their hosts if need be, waiting
    /// up to <paramref name="wait"/> while they answer. Returns whether there is
    /// anything to show — absence of news within the wait is an empty result, not a failure.</summary>
    public async Task<bool> FetchAsync(UserId author, TimeSpan wait, CancellationToken cancellationToken)
    {
        Viewed(author);
        // A node that holds the author, or is one of their hosts, answers from what it already has
        // and never asks the network. For a host that holds nothing yet, this returns false right
        // away.
        if (_store.Holds(author) || IsHost(author))
            return _store.Holds(author);
        var now = _time.GetUtcNow();
        // Asks go out at most once per FetchAgainAfter for each author. Calls inside that window
        // only wait for items that may already be on their way.
        if (!_fetched.TryGetValue(author, out var last) || now - last >= FetchAgainAfter)
        {
            // When the map is full, only entries older than the window are pruned, so it can still
            // grow past MaxViewed while every entry is recent.
            if (_fetched.Count >= MaxViewed)
                foreach (var stale in _fetched.Where(f => now - f.Value >= FetchAgainAfter).Select(f => f.Key).ToList())
                    _fetched.TryRemove(stale, out _);
            _fetched[author] = now;
            var want = new Frame(FrameType.TimelineSummary, 0, TimelineMessages.Encode(_store.Summary(author)));
            // Sends this node's summary to at most two hosts. What they answer with is what this
            // node lacks.
            foreach (var node in HostsOf(author).Where(n => n != Me).Take(2))
                SendTo(node, want);
        }
        var until = _time.GetUtcNow() + wait;
        // Polls every 100 ms. Cancellation ends the wait with an OperationCanceledException, not a
        // false result.
        while (!_store.Holds(author) && _time.GetUtcNow() < until)
            await Task.Delay(100, cancellationToken);
        return _store.Holds(author);
    }

    /// <summary>Tells the author's hosts somebody is watching — so a push reaches this
    /// node, and so the host counts a follower it can name.</summary>
    public void Followed(UserId author)
    {
        if (IsHost(author) || _store.IsBlocked(author))
            return;
        var all = HostsOf(author).Where(n => n != Me).ToList();
        if (all is not { Count: > 0 })
            return;
        // A single host is picked at random, so followers spread across the hosts, not all landing
        // on the first one.
        var primary = all[Random.Shared.Next(all.Count)];
        SendTo(primary, new Frame(FrameType.TimelineFollow, 0,
            TimelineMessages.Encode(new TimelineMessages.Follow(author, true))));
        SendTo(primary, new Frame(FrameType.TimelineSummary, 0,
            TimelineMessages.Encode(_store.Summary(author))));
    }

    /// <summary>An image's bytes, asked of the author's hosts when not held here and
    /// waited for up to <paramref name="wait"/>; null when they did not arrive.</summary>
    public async Task<byte[]?> ImageAsync(UserId author, TimelineImageRef image,
                                          TimeSpan wait, CancellationToken cancellationToken)
    {
        if (_images.Get(image) is { } bytes)
            return bytes;
        WantImage(author, image, from: null);
        var until = _time.GetUtcNow() + wait;
        while (_time.GetUtcNow() < until)
        {
            await Task.Delay(100, cancellationToken);
            if (_images.Get(image) is { } fetched)
                return fetched;
        }
        return null;
    }

    private void WantImage(UserId author, TimelineImageRef image, NodeId? from)
    {
        var now = _time.GetUtcNow();
        // The same image is asked for at most once every 30 seconds, whichever path asks for it.
        if (_wantedImages.TryGetValue(image.Name, out var earlier) && now - earlier < TimeSpan.FromSeconds(30))
            return;
        _wantedImages[image.Name] = now;
        var frame = new Frame(FrameType.TimelineImageWant, 0,
            TimelineMessages.Encode(new TimelineMessages.ImageRequest(author, image)));
        // The peer that sent the entry is asked first, since it is likely to hold the image, then
        // the author's hosts, up to three nodes in all.
        var peers = (from is { } who ? new[] { who } : Array.Empty<NodeId>())
            .Concat(HostsOf(author));
        foreach (var node in peers.Where(n => n != Me).Distinct().Take(3))
            SendTo(node, frame);
    }

    // ---------------------------------------------------------------- peer frames

    /// <summary>True when the frame was ours. When timelines are off the frame is still
    /// consumed, so a presently-disabled host answers nobody rather than being treated
    /// as a broken peer.</summary>
    public bool HandlePeer(PeerSession session, Frame frame)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frame);
        // Even when timelines are off, every timeline frame type is still reported as handled, but
        // none is acted on.
        if (!_options.Enabled)
            return frame.Type is >= FrameType.TimelineSummary and <= FrameType.TimelineImageWant
                                  or FrameType.TimelineImageData;
        try
        {
            switch (frame.Type)
            {
                case FrameType.TimelineItems:
                    OnItems(session, TimelineMessages.DecodeItems(frame.Body));
                    return true;
                case FrameType.TimelineSummary:
                    // Summaries and wants cost one token per peer, at 120 a minute. Over the
                    // limit, the frame is consumed silently with no answer.
                    if (_peerAsks.TryTake(session.PeerId))
                        OnSummary(session, TimelineMessages.DecodeSummary(frame.Body));
                    return true;
                case FrameType.TimelineWant:
                    if (_peerAsks.TryTake(session.PeerId))
                    {
                        var want = TimelineMessages.DecodeWant(frame.Body);
                        Reply(session, _store.ItemsFor(want.Author, want.Ids, null));
                    }
                    return true;
                case FrameType.TimelineFollow:
                    OnFollow(session.PeerId, TimelineMessages.DecodeFollow(frame.Body));
                    return true;
                case FrameType.TimelineImageWant:
                    if (!_peerImageAsks.TryTake(session.PeerId))
                        return true;
                    var wanted = TimelineMessages.DecodeImageRequest(frame.Body);
                    if (_images.Get(wanted.Image) is { } have)
                        session.Send(new Frame(FrameType.TimelineImageData, 0,
                            TimelineMessages.EncodeImage(wanted.Image, have)));
                    return true;
                case FrameType.TimelineImageData:
                    OnImage(TimelineMessages.DecodeImage(frame.Body));
                    return true;
                default:
                    return false;
            }
        }
        catch (FormatException)
        {
            // A frame that fails to decode counts against the peer's session but is still reported
            // as handled.
            session.RecordInvalid();
            LogMalformed(session.PeerId, frame.Type);
            return true;
        }
    }

    /// <summary>Items and likes go out as one frame, and nothing goes out when there
    /// is nothing to send.</summary>
    private static void Reply(PeerSession session, TimelineMessages.Items items)
    {
        if (items.Entries.Count == 0 && items.Likes.Count == 0)
            return;
        session.Send(new Frame(FrameType.TimelineItems, 0,
            TimelineMessages.Encode(items)));
    }

    private void OnItems(PeerSession session, (TimelineMessages.Items Items, int Invalid) received)
    {
        // Each item that failed to decode counts against the sender once, while the valid ones are
        // still accepted.
        for (var i = 0; i < received.Invalid; i++)
            session.RecordInvalid();
        foreach (var entry in received.Items.Entries)
        {
            var kept = _store.Accept(entry, false);
            // Only entries stored for the first time are spread on, so a duplicate ends its spread
            // here.
            if (kept == TimelineAccept.Added)
            {
                Spread(entry, from: session.PeerId);
                if (entry.Image is { } image && !_images.Has(image))
                    WantImage(entry.Author, image, from: session.PeerId);
            }
        }

        foreach (var like in received.Items.Likes)
            _store.Accept(like);
    }

    private void OnSummary(PeerSession session, TimelineMessages.Summary theirs)
    {
        // A blocked author's summary gets no answer. For authors kept here, what is
        // missing is asked for; either way the peer gets what it lacks.
        if (_store.IsBlocked(theirs.Author))
            return;
        if (Keeps(theirs.Author))
        {
            var gaps = _store.Missing(theirs);
            if (gaps is { Count: > 0 })
                session.Send(new Frame(FrameType.TimelineWant, 0,
                    TimelineMessages.Encode(new TimelineMessages.Want(theirs.Author, gaps))));
        }
        // The peer gets what it lacks even when this node does not keep the author.
        Reply(session, _store.ItemsFor(theirs.Author, null, theirs));
    }

    /// <summary>Image bytes are taken only when they were asked for and belong to an
    /// image the store knows of. An answer nobody asked for is dropped.</summary>
    private void OnImage((byte[] Name, byte[] Bytes) image)
    {
        var name = Convert.ToHexString(image.Name).ToLowerInvariant();
        // Only names present in the pending index are taken. Removing the name also means a second
        // copy of the same image is ignored.
        if (!_wantedImages.TryRemove(name, out _))
            return;
        var known = _store.Images().FirstOrDefault(i => i.Image.Name == name);
        if (known.Image is { } reference)
            // Images of home users are kept for good; everyone else's count as cache.
            _images.Put(reference, image.Bytes, forOthers: !IsHome(known.Author));
    }

    private void OnFollow(NodeId node, TimelineMessages.Follow follow)
    {
        if (!follow.On)
        {
            if (_followers.TryGetValue(follow.Author, out var followers))
                lock (followers) followers.Remove(node);
            return;
        }
        // An unfollow is honored from any node. A follow is recorded only by a host of an author
        // who is not blocked, and only up to MaxFollowersPerTimeline, after which new followers
        // are dropped.
        if (!IsHost(follow.Author) || _store.IsBlocked(follow.Author))
            return;
        var people = _followers.GetOrAdd(follow.Author, _ => []);
        lock (people)
            if (people.Count < _options.MaxFollowersPerTimeline)
                people.Add(node);
    }

    // ---------------------------------------------------------------- the round

    public void Round()
    {
        // Sweeping runs before saving, so what gets written out is the store after the sweep.
        _store.Sweep();
        _images.Sweep(_store.Images(), IsHome);
        _store.Save();
        _round++;
        var sent = 0;
        var perPeer = new Dictionary<NodeId, int>();

        // Hosted authors, home users included, are compared with their other hosts,
        // starting at a different author each round.
        var authors = _store.Authors.Concat(_homeUsers.All).Distinct()
            .Where(a => IsHost(a) && !_store.IsBlocked(a)).ToList();
        // Rotates the start by the round number, so when the per-round caps cut the list short,
        // different authors go unsent each round. With 7 authors in round 9, the order starts at
        // index 2, then wraps round to 0 and 1. Math.Max keeps the modulo off zero when there are
        // no authors.
        foreach (var author in authors.Skip(_round % Math.Max(1, authors.Count))
                                      .Concat(authors.Take(_round % Math.Max(1, authors.Count))))
        {
            var ask = new Frame(FrameType.TimelineSummary, 0, TimelineMessages.Encode(_store.Summary(author)));
            foreach (var host in HostsOf(author).Where(n => n != Me && Quiet(n)))
            {
                SendTo(host, ask);
                Sent(host);
            }
        }

        // Followed authors are asked of one host, a different one each round.
        foreach (var author in _store.FollowCounts().Keys.Where(a => !IsHost(a) && !_store.IsBlocked(a)))
        {
            var pool = HostsOf(author).Where(n => n != Me).ToList();
            if (pool.Count == 0)
                continue;
            // With the same host list from round to round, the round number steps through it one
            // host at a time.
            var host = pool[_round % pool.Count];
            if (!Quiet(host))
                continue;
            // The follow is sent again every round, so a host that lost or never got the first one
            // still learns about this follower.
            SendTo(host, new Frame(FrameType.TimelineFollow, 0,
                TimelineMessages.Encode(new TimelineMessages.Follow(author, true))));
            SendTo(host, new Frame(FrameType.TimelineSummary, 0,
                TimelineMessages.Encode(_store.Summary(author))));
            Sent(host);
        }
        // An image that nobody sent and that was never delivered is given up on after
        // a few minutes, so the pending index cannot grow without bound on silence.
        foreach (var (name, when) in _wantedImages.Where(w => _time.GetUtcNow() - w.Value > TimeSpan.FromMinutes(5)).ToList())
            _wantedImages.TryRemove(name, out _);

        // A host counts as quiet while this round stays under 2000 summaries in all and under 60
        // to that host. Once the total cap is hit, every later author in the round is skipped.
        bool Quiet(NodeId node)
            => sent < MaxSummariesPerRound && perPeer.GetValueOrDefault(node) < PerPeerPerRound;

        void Sent(NodeId node)
        {
            perPeer[node] = perPeer.GetValueOrDefault(node) + 1;
            sent++;
        }
    }

    private const int MaxSummariesPerRound = 2000;
    private const int PerPeerPerRound = 60;

    // ---------------------------------------------------------------- logging

    [LoggerMessage(Level = LogLevel.Information, Message = "Timelines: malformed {Type} from {Peer}")]
    private partial void LogMalformed(NodeId peer, FrameType type);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Timelines: a round failed ({Error}); trying again next time")]
    private partial void LogRoundFailed(string error);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled)
            return;
        // The store's Keeps hook is set before Load, so whatever loading does with it already sees
        // this node's rule for which authors to keep.
        _store.Keeps = Keeps;
        _store.Load();
        var lastRound = DateTimeOffset.MinValue;
        // The timer ticks at SyncInterval or every 30 seconds, whichever is shorter, so the store
        // is saved at least that often even when SyncInterval is long. With a 5-minute interval, a
        // round runs about every tenth tick and the other nine only save.
        var tick = _options.SyncInterval < TimeSpan.FromSeconds(30) ? _options.SyncInterval : TimeSpan.FromSeconds(30);
        using var timer = new PeriodicTimer(tick, _time);
        do
        {
            try
            {
                // A round runs only once SyncInterval has passed since the last one; the ticks
                // between only save. lastRound starts at MinValue, so the first tick always runs a
                // round.
                if (_time.GetUtcNow() - lastRound >= _options.SyncInterval)
                {
                    lastRound = _time.GetUtcNow();
                    Round();
                }
                else
                {
                    _store.Save();
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                LogRoundFailed(exception.GetType().Name);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Saves once more after the loop stops, so changes since the last tick are written out.
        await base.StopAsync(cancellationToken);
        _store.Save();
    }
}
