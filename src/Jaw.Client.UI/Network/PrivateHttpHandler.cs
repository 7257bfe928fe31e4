using System.Net;
using System.Threading;

namespace Jaw.Client.UI.Network;

/// <summary>
/// An <see cref="HttpMessageHandler"/> that sends each request by the rule
/// <see cref="NetworkPrivacy"/> decides — through Tor where it insists, direct
/// otherwise — with one handler per route, created on demand.
/// </summary>
/// <remarks>
/// <c>_lock</c> guards the invoker fields and the swap-and-dispose of the Tor
/// route.
/// </remarks>
public sealed class PrivateHttpHandler : HttpMessageHandler
{
    private readonly NetworkPrivacy _privacy;
    private readonly Func<IWebProxy?, HttpMessageHandler> _make;
    private readonly Lock _lock = new();
    private HttpMessageInvoker? _direct;
    private (Uri Proxy, HttpMessageInvoker Invoker)? _tor;

    /// <param name="make">builds the underlying handler for a route: the
    /// default <see cref="DefaultHandler"/>, or a stand-in handler in tests.</param>
    public PrivateHttpHandler(NetworkPrivacy privacy, Func<IWebProxy?, HttpMessageHandler> make)
    {
        _privacy = privacy;
        _make = make;
    }

    /// <summary>The real transport for a route — <see cref="SocketsHttpHandler"/>
    /// anywhere, where its Proxy switch is what decides the route; the
    /// browser's own handler in the browser, which has no such switch.</summary>
    public static HttpMessageHandler DefaultHandler(IWebProxy? proxy)
        => OperatingSystem.IsBrowser() ? new HttpClientHandler()
            : proxy is null ? new SocketsHttpHandler()
            : new SocketsHttpHandler { Proxy = proxy, UseProxy = true };

    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A relative request — which a caller should never build on a private
        // client — goes direct.
        var proxy = request.RequestUri is { } uri
            ? await _privacy.ProxyForAsync(uri, cancellationToken)
            : null;
        // The lock covers only choosing or creating the invoker. The send itself runs outside it.
        HttpMessageInvoker invoker;
        lock (_lock)
            if (proxy is null)
            {
                // The direct route is built once and reused for every direct request.
                invoker = _direct ??= new HttpMessageInvoker(_make(null));
            }
            else
            {
                // A different proxy URI replaces the Tor route. The previous invoker is disposed
                // before the new one is stored.
                if (_tor?.Proxy != proxy)
                {
                    _tor?.Invoker.Dispose();
                    _tor = (proxy, new HttpMessageInvoker(_make(new WebProxy(proxy))));
                }
                invoker = _tor.Value.Invoker;
            }
        return await invoker.SendAsync(request, cancellationToken);
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Both routes are owned here and released with the handler.
            _direct?.Dispose();
            _tor?.Invoker.Dispose();
        }
        base.Dispose(disposing);
    }
}
