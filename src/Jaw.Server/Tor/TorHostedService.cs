using Jaw.Tor;
using Microsoft.Extensions.Hosting;

namespace Jaw.Server.Tor
{
    /// <summary>
    /// Lets the application lifetime drive the embedded tor instance by passing start and stop on to the
    /// <see cref="ITorProxy"/> when it is itself a hosted service.
    /// </summary>
    public sealed class TorHostedService : IHostedService
    {
        private readonly ITorProxy _proxy;

        /// <summary>Creates the lifetime adapter around the node's embedded tor proxy.</summary>
        public TorHostedService(ITorProxy proxy) => _proxy = proxy;

        /// <summary>The host's start lifecycle — delegates when the proxy is a hosted service,
        /// otherwise succeeds.</summary>
        public Task StartAsync(CancellationToken cancellationToken) =>
            _proxy is IHostedService hostedService
                ? hostedService.StartAsync(cancellationToken)
                : Task.CompletedTask;

        /// <summary>The host's shutdown lifecycle — mirrors <see cref="StartAsync"/>.</summary>
        public Task StopAsync(CancellationToken cancellationToken) =>
            _proxy is IHostedService hostedService
                ? hostedService.StopAsync(cancellationToken)
                : Task.CompletedTask;
    }
}
