using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Server.Peers;
using Jaw.Server.Rooms;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;


namespace Jaw.Server.Objects;


/// <summary>
/// Re-aligns the objects this node knows about with their rooms. A node that was
/// unreachable could not forward an object's holders what it learned, so every so
/// often each of its rooms compares histories with a few co-hosts — the missing
/// replies and pieces travel both ways — and, less often, candidates are asked in
/// to fill a room that has lost holders.
///
/// Rounds are deliberately small: a few rooms at a time, a few co-hosts per room.
/// A fleet of nodes each running this against everyone would be exactly the
/// chatter a room is meant to avoid, so an idle room costs only its idle
/// heartbeat, counted in one integer per room.
/// </summary>
public sealed partial class ObjectSyncLoop(
    ObjectStore store,
    RoomForwarder forwarder,
    RoomOptions options,
    Jaw.Core.Records.RecordDirectory<NodeId, Jaw.Core.Records.NodeRecord> nodes,
    LocalNode local,
    ILogger<ObjectSyncLoop> logger
    ) : BackgroundService
{
    /// <summary>How many possible hosts one round asks a room to consider pulling.</summary>
    public const int AsksPerRound       = 32;

    /// <summary>How many rooms one round catches up with — the fleet-wide budget.</summary>
    public const int RoomsPerRound      = 64;

    /// <summary>How many of a room's co-hosts one round reconciles with.</summary>
    public const int HostsPerRoom       = 3;

    /// <summary>How many known candidates one round weighs for the rooms still under target.</summary>
    public const int CandidatesPerRound = 32;


    /// <inheritdoc/>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The interval is read once at start; a change to options.SyncInterval takes effect only
        // after a restart.
        using var timer = new PeriodicTimer(options.SyncInterval);

        try
        {
            // Ticks missed while a round runs are coalesced, so rounds never overlap and a slow
            // round delays the next instead of queuing several.
            while (await timer.WaitForNextTickAsync(stoppingToken))
                Round();
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // normal shutdown
        }
    }


    /// <summary>Run one round: freshen rooms, re-ask under-filled ones.</summary>
    public void Round()
    {
        // Expiry runs before picking rooms, so a co-host dropped here is not chosen for
        // reconciliation in the same round.
        var expired = store.ExpireHosts(); // forget co-hosts that never answered

        if (expired > 0)
            LogExpired(expired);

        // Rooms silent too long, or empty here and watched by nobody, are kept no longer, and their
        // hosts hear so.
        foreach (var (room, hosts) in store.ExpireRooms())
            forwarder.AnnounceDropped(room, hosts);

        // At most RoomsPerRound rooms with up to HostsPerRoom co-hosts each, so one round makes at
        // most 64 × 3 = 192 reconcile calls from this step.
        var rooms   = store.DueForSync(RoomsPerRound, HostsPerRoom);

        foreach (var (sealedId, host) in rooms)
            forwarder.Reconcile(sealedId, host); // pull a few co-hosts' views toward ours

        // Fresh, nearest-first candidates for the rooms this node is already in.
        var fresh   = store.TakeCandidates(CandidatesPerRound);

        foreach (var (sealedId, host) in fresh)
            forwarder.Reconcile(sealedId, host);

        var asked   = AskComputedHosts(); // and recompute who should hold what we still lack

        // An idle round with nothing reconciled or asked logs nothing, keeping the debug log
        // quiet.
        if (rooms.Count + fresh.Count + asked > 0)
            LogRound(rooms.Count, fresh.Count + asked);
    }


    /// <summary>
    /// Ask a few of the hosts computed for each under-filled known object. Walking
    /// the list nearest-first means the first live candidates win; the per-round
    /// cap keeps a total outage from becoming a query storm.
    /// </summary>
    private int AskComputedHosts()
    {
        var self        = local.Identity.Id;
        // Our own record is appended after filtering, so it appears exactly once even if the
        // directory also lists this node.
        var placements  = nodes.All
            .Where(n => n.Id != self) // this node asks; nobody asks itself
            .Append(local.Record)     // the metric is relative — weigh our own position too
            .ToList();

        var asked       = 0;

        foreach (var (sealedId, have) in store.UnderTarget(RoomsPerRound))
        {
            // Four is the target holder count; a room with 1 holder wants 3 more, and one with 4
            // or more skips its candidates.
            var wanted  = 4 - have.Count;

            // Passing the full count ranks every known node, so enough remain after skipping
            // holders, ourselves and pending asks.
            foreach (var target in ObjectPlacement.CandidatesFor(sealedId, placements, placements.Count))
            {
                if (wanted <= 0) break;
                // The cap is fleet-wide across rooms, so later rooms in the list may get no asks
                // this round.
                if (asked >= AsksPerRound) break;
                if (target == self || have.Contains(target)) continue;

                if (store.IsAskPending(sealedId, target))
                {
                    // An ask is already out: count it toward what the room still wants.
                    wanted--;
                    continue;
                }

                // A false return means the ask could not be recorded, so no request is sent and
                // nothing counts toward wanted or asked.
                if (!store.MarkAsked(sealedId, target)) continue;

                forwarder.AskToHost(sealedId, target);
                asked++;
                wanted--;
            }
        }

        return asked;
    }


    [LoggerMessage(
        Level = LogLevel.Debug,
        Message = "Room catch-up: reconciled with {Due} co-host(s), asked {Asked} possible host(s)")]
    private partial void LogRound(int due, int asked);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Forgot {Count} room co-host(s) not heard from in a while")]
    private partial void LogExpired(int count);
}
