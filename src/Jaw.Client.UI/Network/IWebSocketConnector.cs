using System.Net.WebSockets;

namespace Jaw.Client.UI.Network;

/// <summary>
/// Opens a WebSocket — the transport seam that keeps NodeConnection pure and unit-testable.
/// </summary>
public interface IWebSocketConnector
{
    Task<WebSocket> ConnectAsync(Uri endpoint, CancellationToken cancellationToken);
    /// <summary>
    /// Defaults to NodeConnection.RequestTimeout; implementations may override it per endpoint.
    /// </summary>
    TimeSpan ConnectTimeout(Uri endpoint) => NodeConnection.RequestTimeout;
}
