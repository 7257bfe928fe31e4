using System.Net;
using System.Net.WebSockets;
using Jaw.Core.Protocol;
using Jaw.Server.Tor;

namespace Jaw.Server.Peers;

/// <summary>
/// Dials each endpoint over the carrier that reaches it: a plain WebSocket for an open endpoint, the same through tor's
/// SOCKS proxy for an onion one (or for every endpoint on an onion-only node), as <see cref="OnionRouting"/> decides.
/// </summary>
public sealed class WebSocketPeerDialer : IPeerDialer
{
    private readonly OnionRouting _routing;
    private readonly bool _dialOthers;
    private readonly bool _tolerateCleartext;

    /// <param name="routing">Which endpoints go through tor.</param>
    /// <param name="dialOthers">Set on a node that keeps only public node records: it dials other networks only, never
    /// an endpoint that points into a private one (its own LAN, this computer).</param>
    /// <param name="tolerateCleartext">Whether plain ws:// to an open host is dialed (a development mesh); otherwise
    /// only wss://, or ws:// to a .onion address or this computer.</param>
    public WebSocketPeerDialer(OnionRouting routing, bool dialOthers, bool tolerateCleartext)
    {
        ArgumentNullException.ThrowIfNull(routing);
        _routing = routing;
        _dialOthers = dialOthers;
        _tolerateCleartext = tolerateCleartext;
    }

    public async Task<WebSocket> ConnectAsync(Uri endpoint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (endpoint.Scheme is not ("ws" or "wss"))
            throw new WebSocketException($"Not a WebSocket endpoint: {endpoint.Scheme}.");
        if (!_tolerateCleartext && !TransportPolicy.IsProtected(endpoint))
            throw new WebSocketException(TransportPolicy.Refusal);
        if (_dialOthers && EndpointScope.IsPrivate(endpoint.ToString()))
            throw new WebSocketException("This node doesn't dial private addresses.");

        var proxy = await _routing.ProxyForAsync(endpoint, cancellationToken);
        var socket = new ClientWebSocket();
        // An explicit null keeps a direct dial direct, whatever proxy the environment names.
        socket.Options.Proxy = proxy is null ? null : new WebProxy(proxy);
        try
        {
            await socket.ConnectAsync(endpoint, cancellationToken);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
