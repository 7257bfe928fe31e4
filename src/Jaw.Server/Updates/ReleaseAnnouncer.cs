using Jaw.Server.Peers;
using Microsoft.Extensions.Hosting;

namespace Jaw.Server.Updates;

/// <summary>
/// Tells every peer which releases this node holds: at once when a release's last file is stored here, so a new release
/// moves on through the mesh, and again every <see cref="UpdateOptions.AnnounceInterval"/>, so a peer that missed an
/// announcement still learns of it.
/// </summary>
public sealed class ReleaseAnnouncer(
    ReleaseSync sync,
    ReleaseStore releases,
    PeerManager peers,
    UpdateOptions options,
    TimeProvider time) : BackgroundService
{
    private readonly SemaphoreSlim _completed = new(0);

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        void OnCompleted(Jaw.Core.Updates.ReleaseBundle _) => _completed.Release();
        releases.Completed += OnCompleted;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                using var due = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                using var timer = time.CreateTimer(_ => due.Cancel(), null, options.AnnounceInterval, Timeout.InfiniteTimeSpan);
                try
                {
                    await _completed.WaitAsync(due.Token);
                    // One announcement covers every release completed meanwhile.
                    while (_completed.Wait(0))
                    {
                    }
                }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                {
                    // The interval is up.
                }
                sync.Announce(peers);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            releases.Completed -= OnCompleted;
        }
    }
}
