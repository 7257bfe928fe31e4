/*
 * Adapts a TorClient, built from the given directories, logger and optional executable path, to
 * the client's Tor transport: proxy requests return its SOCKS proxy address, and disposing the
 * transport disposes the client.
 */
using Jaw.Client.UI.Network;
using Jaw.Tor;
using Microsoft.Extensions.Logging;

namespace Jaw.Client.Native;

/// <summary>
/// The native Tor transport, backed by the shared TorClient.
/// </summary>
public sealed class ProcessTorTransport : ITorTransport
{
    /// <summary>
    /// Created by the constructor and owned by this transport, so Dispose releases it.
    /// </summary>
    private readonly TorClient _tor;

    public ProcessTorTransport(string torDirectory, string appDirectory, ILogger? logger = null, string? torPath = null)
        => _tor = new TorClient(torDirectory, appDirectory, logger, torPath);

    public Task<Uri> GetProxyAsync(CancellationToken cancellationToken)
        => _tor.GetSocksProxyAsync(cancellationToken);

    public void Dispose() => _tor.Dispose();
}
