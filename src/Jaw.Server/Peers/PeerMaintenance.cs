using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Server.Peers;

/// <summary>
/// Keeps the node in the mesh once it is in: each round it re-signs its own node record before peers would drop it as
/// old, drops the node records that aged out, offers every peer each record gossip's summary (so a record a push missed
/// still arrives), and dials known nodes while fewer than <see cref="TargetPeers"/> sessions are up. A change of the
/// node's advertised endpoints (its onion address coming up) goes out to the peers at once.
/// </summary>
public sealed partial class PeerMaintenance(
    PeerManager peers,
    PeerConnector connector,
    RecordDirectory<NodeId, NodeRecord> nodes,
    LocalNode local,
    NodeGossip nodeGossip,
    IEnumerable<IRecordGossip> gossips,
    PeerOptions options,
    TimeProvider time,
    ILogger<PeerMaintenance> logger) : BackgroundService
{
    /// <summary>How often a round runs.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(2);

    /// <summary>How many peers the node dials toward; sessions peers open to it count too, and aren't capped here.</summary>
    public const int TargetPeers = 8;

    private readonly IReadOnlyList<IRecordGossip> _gossips = [.. gossips];
    private readonly ILogger _logger = logger;

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        local.EndpointsChanged += PublishOwnRecord;
        try
        {
            using var timer = new PeriodicTimer(Every, time);
            do
            {
                await RoundAsync(stoppingToken);
            } while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        finally
        {
            local.EndpointsChanged -= PublishOwnRecord;
        }
    }

    /// <summary>Runs one round; returns once the dials it started have ended.</summary>
    public async Task RoundAsync(CancellationToken cancellationToken)
    {
        // Half the lifetime leaves every peer a fresh copy long before the old one ages out.
        if (time.GetUtcNow().ToUnixTimeSeconds() - local.Record.IssuedAt > options.NodeRecordTtl.TotalSeconds / 2)
            nodeGossip.Publish([local.Refresh()], peers);
        var expired = nodes.RemoveExpired();

        foreach (var session in peers.ConnectedPeers)
        {
            foreach (var gossip in _gossips)
                gossip.SendSummary(session);
        }

        var wanted = TargetPeers - peers.ConnectedPeers.Count;
        if (wanted <= 0)
        {
            LogRound(peers.ConnectedPeers.Count, 0, expired);
            return;
        }
        // A random pick, so nodes that know the same map don't all dial the same few.
        var candidates = nodes.All
            .Where(r => r.Id != local.Identity.Id && !peers.IsConnected(r.Id))
            .Select(r => r.Id)
            .OrderBy(_ => Random.Shared.Next())
            .Take(wanted)
            .ToList();
        await Task.WhenAll(candidates.Select(id => connector.EnsureConnectedAsync(id, cancellationToken)));
        LogRound(peers.ConnectedPeers.Count, candidates.Count, expired);
    }

    private void PublishOwnRecord() => nodeGossip.Publish([local.Record], peers);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Peer round: {Peers} peers up after {Dialed} dials; {Expired} node records expired")]
    private partial void LogRound(int peers, int dialed, int expired);
}
