using System.Net;
using System.Net.WebSockets;
using Jaw.Core.Protocol;

namespace Jaw.Client.UI.Network;

/// <summary>
/// Connects to nodes with <see cref="ClientWebSocket"/> — the same code in the
/// browser and in the native apps. Where Tor is required the native clients
/// route the connection through its proxy. A browser may be unable to reach
/// onion addresses at all; there, if forwarding is allowed, the connection is
/// carried by a relay instead.
/// </summary>
public sealed class ClientWebSocketConnector(
    NetworkPrivacy? privacy = null,
    OnionForwarding? forwarding = null,
    bool allowPlainWebSockets = false) : IWebSocketConnector
{
    /// <summary>How long a direct .onion attempt gets before assuming the
    /// browser can't route to onion addresses.</summary>
    public static readonly TimeSpan DirectOnionTimeout = TimeSpan.FromSeconds(10);

    /// <summary>How long a connection that is already routed through Tor gets:
    /// a circuit has to be built first, so the general connect timeout is not
    /// a fair bound for one.</summary>
    public static readonly TimeSpan TorConnectTimeout = TimeSpan.FromSeconds(90);

    /// <inheritdoc />
    public TimeSpan ConnectTimeout(Uri endpoint)
        => privacy?.NeedsTor(endpoint) == true ? TorConnectTimeout : NodeConnection.RequestTimeout;

    /// <inheritdoc />
    public async Task<WebSocket> ConnectAsync(Uri endpoint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // The transport rule is checked before the proxy lookup, so a refused address never waits
        // on Tor.
        if (!allowPlainWebSockets && !TransportPolicy.IsProtected(endpoint))
            throw new WebSocketException(
                "Jaw connects to nodes only over wss:// (or ws:// to a .onion address or this computer): a plain ws:// connection could be tampered with on the way.");
        var proxy = privacy is null
            ? null
            : await privacy.ProxyForAsync(endpoint, cancellationToken);

        // With no Tor proxy, an onion address the forwarder may carry goes
        // through the relay.
        if (proxy is null && forwarding is not null && OnionAddress.IsOnion(endpoint)
            && await forwarding.IsAllowedAsync(endpoint))
            return await ConnectForwardedAsync(endpoint, forwarding, cancellationToken);

        // Reached with a Tor proxy, with a direct connection, or when forwarding is not allowed
        // for this onion address.
        var socket = new ClientWebSocket();
        if (proxy is not null && !OperatingSystem.IsBrowser())
            // The browser's own WebSocket has no proxy to speak of; native
            // clients route through the shared Tor client.
            socket.Options.Proxy = new WebProxy(proxy);
        // This is true only when a privacy object exists and the build has no Tor. Without a
        // privacy object it is always false.
        var directOnion = proxy is null
            && privacy is { TorAvailable: false } && OnionAddress.IsOnion(endpoint);
        // The linked source applies the 10-second cap while still honouring the caller's
        // cancellation.
        var attempt = directOnion
            ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken) : null;
        try
        {
            attempt?.CancelAfter(DirectOnionTimeout);
            // The first catch takes any failure of the direct onion attempt, including its own
            // timeout. Cancellation by the caller skips it and is rethrown by the second catch.
            try
            {
                await socket.ConnectAsync(endpoint, attempt?.Token ?? cancellationToken);
                // Only the client endpoint is recorded as the current node.
                if (endpoint.AbsolutePath == "/ws/client")
                    privacy?.NoteNode(endpoint);
                return socket;
            }
            catch (Exception e) when (directOnion
                && (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested))
            {
                // A direct attempt at an onion address failed. Where there is a
                // forwarder, ask it to carry the connection.
                socket.Dispose();
                // Forwarding is requested, yet this attempt still fails with the forwarding
                // message.
                if (forwarding is not null)
                {
                    forwarding.Request(endpoint);
                    throw new TorRequiredException(ForwardingMessage, e);
                }
                throw new TorRequiredException(BrowserOnionMessage, e);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
        finally
        {
            attempt?.Dispose();
        }
    }

    private async Task<WebSocket> ConnectForwardedAsync(
        Uri endpoint, OnionForwarding relay, CancellationToken cancellationToken)
    {
        var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(relay.ForwardEndpoint(endpoint), cancellationToken);
            // This records the onion endpoint, not the relay's address, and marks it forwarded so
            // OnTor stays false for it.
            privacy?.NoteNode(endpoint, forwarded: true);
            return socket;
        }
        catch
        {
            // The socket is disposed on failure and the error propagates unchanged.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>What the user is told when a direct onion connection fails in
    /// a browser and there is no forwarder.</summary>
    public const string BrowserOnionMessage =
        "That's an onion address. Open Jaw in Tor Browser, or use the Jaw app for " +
        "Windows or Android, which connect through Tor themselves.";

    /// <summary>What the user is told when a direct onion connection fails in
    /// a browser and forwarding has been requested.</summary>
    public const string ForwardingMessage =
        "This browser can't reach onion addresses itself.";

}
