using Jaw.Core.Protocol;
using Jaw.Tor;

namespace Jaw.Server.Tor
{
    /// <summary>
    /// The node's single outbound-connection policy: given where a peer lives, does the connection go through
    /// tor, and through which proxy?
    /// </summary>
    public sealed class OnionRouting
    {
        private readonly OnionOptions _options;
        private readonly ITorProxy _tor;

        /// <summary>Builds the routing policy.</summary>
        public OnionRouting(OnionOptions options, ITorProxy tor)
        {
            _options = options;
            _tor = tor;
        }

        /// <summary>
        /// Whether a connection to <paramref name="endpoint"/> must go through tor, given the node's mode.
        /// Pure, so it can be unit tested without a running tor process.
        /// </summary>
        public static bool NeedsTor(Uri endpoint, OnionMode mode)
        {
            ArgumentNullException.ThrowIfNull(endpoint);

            // Onion mode sends every endpoint through tor; in clearnet and both only .onion hosts
            // do, since a direct connection cannot reach them.
            return mode == OnionMode.Onion || OnionAddress.IsOnion(endpoint);
        }

        /// <summary>Whether a connection to <paramref name="endpoint"/> must go through tor with this node's
        /// configured mode.</summary>
        public bool NeedsTor(Uri endpoint) => NeedsTor(endpoint, _options.Mode);

        /// <summary>
        /// The SOCKS5 proxy to use for a connection to <paramref name="endpoint"/> — the node's own tor
        /// instance's SOCKS listener — or null for a direct connection. Waits for tor to be ready when the
        /// endpoint needs it.
        /// </summary>
        public async Task<Uri?> ProxyForAsync(Uri endpoint, CancellationToken cancellationToken)
        {
            // Asking the proxy is what makes tor start on demand, so clearnet-only peers never
            // launch it.
            return this.NeedsTor(endpoint) ? await _tor.GetSocksProxyAsync(cancellationToken) : null;
        }
    }
}
