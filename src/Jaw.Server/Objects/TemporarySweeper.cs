using Jaw.Core.Objects;
using Microsoft.Extensions.Hosting;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jaw.Server.Objects {
    /// <summary>
    /// Keeps what has expired leaving: sweeps once a minute, and saves once more on the way out, so
    /// what happened since the last save is not what a restart takes away.
    /// </summary>
    public sealed class TemporarySweeper : BackgroundService {
        private readonly TemporaryStore Store;

        public TemporarySweeper(TemporaryStore store) {
            Store = store;
        }

        /// <summary>How often expired entries are swept.</summary>
        public static readonly TimeSpan Every = TimeSpan.FromMinutes(1);

        /// <summary>How often the load is saved, so a pickup or a signed-in entry is not lost to a crash.</summary>
        public static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(5);

        /// <inheritdoc />
        protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
            using PeriodicTimer timer = new(SaveEvery);
            try {
                // The sweep is timed on the wall clock, while saves follow the five-second timer,
                // so a sweep runs on the first tick at least a minute after the last one.
                DateTimeOffset lastSweep = DateTimeOffset.UtcNow;
                while(await timer.WaitForNextTickAsync(stoppingToken)) {
                    if(DateTimeOffset.UtcNow - lastSweep >= Every) {
                        lastSweep = DateTimeOffset.UtcNow;
                        Store.SweepAll();
                    }
                    // A save follows every tick, including the ticks that swept, so expired
                    // entries also leave the saved copy.
                    Store.Flush();
                }
            } catch(OperationCanceledException) when(stoppingToken.IsCancellationRequested) {
                // Stopping.
            } finally {
                // This save also runs when the loop ends by an error, keeping anything accepted
                // since the last tick.
                Store.Flush();
            }
        }
    }
}
