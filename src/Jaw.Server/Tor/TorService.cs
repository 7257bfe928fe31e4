using System.Net;
using Jaw.Server.Persistence;
using Jaw.Server.Peers;
using Jaw.Tor;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Tor
{
    /// <summary>
    /// Optional tor integration for the node. A direct connection cannot reach onion addresses, so some nodes
    /// may be unreachable without tor.
    ///
    /// <para>
    /// Launches tor and — depending on <see cref="OnionOptions.Mode"/> — publishes an onion service that
    /// forwards the node's loopback HTTP port, so peers can connect to this node *through* tor
    /// (<see cref="OnionMode.Onion"/> and <see cref="OnionMode.Both"/>). Outbound connections of the node
    /// can be routed through that tor instance's SOCKS listener
    /// (<see cref="OnionOptions.EverythingThroughTor"/>), and peers are reached by their <c>.onion</c>
    /// address through the same instance.
    /// </para>
    /// </summary>
    public sealed partial class TorService : BackgroundService, ITorProxy
    {
        /// <summary>
        /// Completing this is the one-way signal that tor is wanted; TrySetResult makes repeated
        /// requests harmless, and asynchronous continuations keep the caller of GetSocksProxyAsync
        /// from running the startup path inline.
        /// </summary>
        private readonly TaskCompletionSource _startRequested = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly OnionOptions _options;
        private readonly LocalNode _localNode;
        private readonly IServer _server;
        private readonly IHostApplicationLifetime _lifetime;
        private readonly ILogger<TorService> _logger;
        private readonly TorRunner _runner;

        /// <summary>Builds the service on top of the node's data paths and hosting services.</summary>
        public TorService(OnionOptions options, NodeDataPaths paths, LocalNode localNode, IServer server,
            IHostApplicationLifetime lifetime, ILogger<TorService> logger)
        {
            ArgumentNullException.ThrowIfNull(options);
            ArgumentNullException.ThrowIfNull(paths);

            _options = options;
            _localNode = localNode;
            _server = server;
            _lifetime = lifetime;
            _logger = logger;
            _runner = new TorRunner(Path.Combine(paths.DataDirectory, "tor"), options.StartTimeout, logger);
        }

        /// <summary>
        /// Marks tor as needed, starts it if necessary, and waits for its SOCKS proxy to be usable. Outbound
        /// connections call this the first time they are about to cross the onion domain.
        /// </summary>
        public Task<Uri> GetSocksProxyAsync(CancellationToken cancellationToken)
        {
            // Set before asking the runner so a clearnet node that is waiting in ExecuteAsync
            // actually starts tor for this first onion connection.
            _startRequested.TrySetResult();

            return _runner.GetSocksProxyAsync(cancellationToken);
        }

        /// <inheritdoc />
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // Hosting nodes need tor from the start to publish their address; others wait
                // until a connection asks for it.
                if (_options.Hosts)
                {
                    _startRequested.TrySetResult();
                }

                // A clearnet node that never meets an onion address stays here until shutdown, and
                // never looks for a tor binary.
                await _startRequested.Task.WaitAsync(stoppingToken);

                // ExecuteAsync runs during host startup, before ApplicationStarted: Kestrel's real
                // listening port is not known yet, so wait for that event first.
                await WaitForStartAsync(stoppingToken);

                (string Binary, string Source)? binary = TorBinary.Find(_options.TorPath,
                    AppContext.BaseDirectory, Path.Combine(_runner.TorDirectory, "bin"));

                // With no binary the runner is told why, so waiting and later proxy requests fail
                // with that reason rather than hanging until the timeout.
                if (binary is not (var path, var source))
                {
                    _runner.MarkUnavailable(_options.TorPath == null
                        ? "Tor isn't installed: no bundled tor and none on the PATH."
                        : "Jaw:Tor:Path doesn't point at a file.");

                    LogNoOnion(_options.Mode);
                    return;
                }

                LogFound(source, path);

                // An explicit LocalPort wins; otherwise the listener addresses are inspected,
                // which is only meaningful after ApplicationStarted.
                int? localPort = _options.Hosts ? _options.LocalPort ?? FindLocalPort() : null;

                // Tor still runs for outbound SOCKS use even when there is nothing to forward an
                // onion service to.
                if (_options.Hosts && localPort is null)
                {
                    LogNoLocalPort();
                }

                await _runner.RunAsync(path, localPort, OnOnionHost, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Shutting down.
            }
        }

        private void OnOnionHost(string host)
        {
            // Logged only when SetOnionHost reports a change, so a repeated callback with the same
            // host stays quiet.
            if (_localNode.SetOnionHost(host))
            {
                LogOnionAddress(host);
            }
        }

        private async Task WaitForStartAsync(CancellationToken stoppingToken)
        {
            // The registration is disposed once this method returns; if the application has
            // already started, Register runs the callback at once, so this does not wait forever.
            TaskCompletionSource started = new(TaskCreationOptions.RunContinuationsAsynchronously);

            using CancellationTokenRegistration registration = _lifetime.ApplicationStarted.Register(() => started.TrySetResult());

            await started.Task.WaitAsync(stoppingToken);
        }

        /// <summary>
        /// The HTTP port to forward onion traffic to — the first plain HTTP address the node is listening on
        /// that is loopback or a wildcard.
        /// </summary>
        private int? FindLocalPort()
        {
            // An explicit Urls=http://*:8080 is the usual shape, so treat the wildcard hosts as reachable from loopback.
            ICollection<string> addresses = _server.Features.Get<IServerAddressesFeature>()?.Addresses
                ?? new List<string>();

            foreach (string address in addresses)
            {
                if (Uri.TryCreate(address.Replace("://+", "://0.0.0.0", StringComparison.Ordinal)
                        .Replace("://*", "://0.0.0.0", StringComparison.Ordinal), UriKind.Absolute, out Uri? uri) &&
                    uri.Scheme == "http" && uri.Port > 0)
                {
                    // IPv6 hosts come back bracketed, as in "[::1]", which IPAddress.TryParse
                    // would not accept.
                    string host = uri.Host.Trim('[', ']');

                    // Only loopback or wildcard binds are reachable from the local tor process; a
                    // listener bound to a specific external address is skipped.
                    if (host == "localhost" || IPAddress.TryParse(host, out IPAddress? ip)
                        && (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)))
                    {
                        return uri.Port;
                    }
                }
            }

            return null;
        }

        #region Log lines

        [LoggerMessage(Level = LogLevel.Information, Message = "Using {Source} tor at {Path}")]
        private partial void LogFound(string source, string path);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Onion mode {Mode}: onion peers can't be reached and no onion address is offered")]
        private partial void LogNoOnion(OnionMode mode);

        [LoggerMessage(Level = LogLevel.Warning, Message = "No onion service: the node has no plain HTTP listener on loopback for tor to forward to. Set Jaw:Onion:LocalPort or listen on http://127.0.0.1")]
        private partial void LogNoLocalPort();

        [LoggerMessage(Level = LogLevel.Information, Message = "This node's onion address is {Host}")]
        private partial void LogOnionAddress(string host);

        #endregion
    }
}
