using System.Net.WebSockets;

namespace Jaw.Server.Peers;

/// <summary>Opens a WebSocket to a node's endpoint over whatever carrier reaches it.</summary>
public interface IPeerDialer
{
    /// <summary>Connects to <paramref name="endpoint"/> (ws:// or wss://); throws WebSocketException, HttpRequestException
    /// or IOException when it can't, and OperationCanceledException when cancelled.</summary>
    Task<WebSocket> ConnectAsync(Uri endpoint, CancellationToken cancellationToken);
}
