namespace Jaw.Core.Protocol;

/// <summary>Where a node endpoint must be, so the wire between this client and it is protected (<see cref="SecureTransport"/>).</summary>
public static class TransportPolicy
{
    /// <summary>
    /// The line a refused endpoint is cited with, in every client: a ws:// node could have its commands and answers altered on
    /// the way in the clear, so an endpoint that is not wss:// or a .onion address (or this computer) is refused outright.
    /// </summary>
    public const string Refusal = "Jaw connects to nodes only over wss:// (or ws:// to a .onion address or this computer): a plain ws:// connection could be tampered with on the way.";

    /// <summary>
    /// Whether an endpoint is one Jaw may speak the protocol to: wss:// or https://, or ws:// or http:// to a .onion address
    /// or this computer — a LAN peer's cleartext address does not qualify (an
    /// attacker on the segment could rewrite its answers).
    /// </summary>
    public static bool IsProtected(Uri endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (endpoint.Scheme is "wss" or "https") return true;
        // Any other scheme, such as ftp, is refused before the host is looked at.
        if (endpoint.Scheme is not ("ws" or "http")) return false;
        // IdnHost gives the ASCII (punycode) form, so the host compared and parsed is the one
        // actually resolved.
        return OnionAddress.IsOnion(endpoint) || IsLiteralLoopback(endpoint.IdnHost);
    }

    /// <summary>Parses <paramref name="endpoint"/> and applies the same policy: false is an unparsable endpoint.</summary>
    public static bool IsProtected(string endpoint) => Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && IsProtected(uri);

    static bool IsLiteralLoopback(string host)
    {
        // IPv6 hosts arrive bracketed, as "[::1]", which IPAddress.TryParse would reject until the
        // brackets are trimmed.
        var literal = host.Trim('[', ']');
        return literal.Equals("localhost", StringComparison.OrdinalIgnoreCase) || (System.Net.IPAddress.TryParse(literal, out var ip) && System.Net.IPAddress.IsLoopback(ip));
    }
}
