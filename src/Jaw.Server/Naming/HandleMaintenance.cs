using Jaw.Core.Naming;
using Jaw.Server.Peers;
using Microsoft.Extensions.Hosting;

namespace Jaw.Server.Naming;

/// <summary>
/// Looks over a name family's registry every <see cref="HandleOptions.MaintenanceInterval"/>: expired claims and the
/// statements no current claim carries go, and a key this node has come to witness (the witness set moves as nodes come
/// and go) gets its statement for the claim it backs.
/// </summary>
public sealed class HandleMaintenance(
    HandleRegistry registry,
    HandleWitness witness,
    WitnessGossip statements,
    PeerManager peers,
    HandleOptions options,
    TimeProvider time) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(options.MaintenanceInterval, time);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
                Round();
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>One round; returns how many statements this node made.</summary>
    public int Round()
    {
        registry.Prune();
        var made = registry.ClaimedKeys().Select(witness.Witness).OfType<WitnessStatement>().ToList();
        if (made.Count > 0)
            statements.Publish(made, peers);
        return made.Count;
    }
}
