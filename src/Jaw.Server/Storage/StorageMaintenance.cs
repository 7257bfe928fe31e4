using Jaw.Server.Peers;
using Microsoft.Extensions.Hosting;

namespace Jaw.Server.Storage;

/// <summary>
/// Every <see cref="StorageOptions.ChallengeInterval"/>: a replication round for the storages this node is the root of
/// (<see cref="ChunkReplication.Round"/>), and the hosted storages their roots stopped challenging let go
/// (<see cref="ChunkStore.Sweep"/>).
/// </summary>
public sealed class StorageMaintenance(ChunkStore store, ChunkReplication replication, PeerManager peers,
    StorageOptions options) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(options.ChallengeInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                replication.Round(peers);
                store.Sweep();
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Stopping.
        }
    }
}
