using System.Net;
using System.Net.Sockets;

using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Tor;

namespace Jaw.Server.Peers;

/// <summary>
/// Classifies node endpoints as private or public, derives the record filter — private endpoints
/// are accepted by default only when nothing here is public — and picks the endpoint to dial.
/// Self-advertised endpoints are untrusted, so all of this is a guess, but a useful one.
/// </summary>
public static class EndpointScope
{
    /// <summary>
    /// True when the endpoint points where only the local network could dial it: loopback, the
    /// unspecified address, RFC 1918, link-local, CGN (RFC 6598), site-local, ULA or link-local
    /// IPv6, or a name under a private suffix. Invalid endpoints count as private. A name that won't
    /// parse as a literal — a hostname — counts as public: it gets resolved at dial time.
    /// </summary>
    public static bool IsPrivate(string endpoint)
    {
        // A relative or hostless string cannot be dialed meaningfully, so it is treated as private
        // rather than public.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
        {
            return true;
        }

        // Lowercased and trailing dot removed so "Host.LAN." matches the suffix checks below.
        var host = uri.DnsSafeHost.TrimEnd('.').ToLowerInvariant();
        if (host is "localhost" || host.EndsWith(".localhost", StringComparison.Ordinal)
            || host.EndsWith(".local", StringComparison.Ordinal) || host.EndsWith(".internal", StringComparison.Ordinal)
            || host.EndsWith(".lan", StringComparison.Ordinal))
        {
            return true;
        }

        // A hostname is left for dial-time resolution and counted public.
        if (!IPAddress.TryParse(host, out var address))
        {
            return false;
        }

        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
        {
            return true;
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var o = address.GetAddressBytes();
            return o[0] == 10
                || (o[0] == 172 && o[1] is >= 16 and <= 31)
                || (o[0] == 192 && o[1] == 168)
                || (o[0] == 169 && o[1] == 254)
                || (o[0] == 100 && o[1] is >= 64 and <= 127);
        }

        return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal;
    }

    /// <summary>
    /// True when the endpoints include at least one that isn't private.
    /// </summary>
    public static bool IsPublic(IEnumerable<string> endpoints) => endpoints.Any(e => !IsPrivate(e));

    /// <summary>
    /// Filter keeping only node records with a public endpoint: a node's private endpoints describe
    /// its LAN and would send peers dialing through this index into their own. Null when this node
    /// accepts private endpoints — by configuration, or by default when it has no public endpoint
    /// and hosts no onion service.
    /// </summary>
    public static Func<NodeRecord, bool>? RecordFilter(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // An absent section yields an empty list, which counts as no public endpoint.
        var configured = configuration.GetSection("Jaw:PublicEndpoints").Get<string[]>() ?? [];

        // Onion hosting is a public surface by definition.
        var anyPublic = IsPublic(configured) || OnionOptions.From(configuration).Hosts;
        // An explicit setting wins in either direction; only when unset does the default follow
        // anyPublic.
        var acceptPrivate = configuration.GetValue<bool?>("Jaw:Peers:AcceptPrivateEndpoints") ?? !anyPublic;
        if (acceptPrivate)
        {
            return null;
        }

        // A record passes if any one endpoint is public, even if others are private.
        return record => IsPublic(record.Endpoints);
    }

    /// <summary>
    /// The endpoint to dial for a node, or null when none is supported: websocket scheme, protected
    /// transport per TransportPolicy unless allowInsecure, and private candidates refused when
    /// publicOnly. preferOnion picks the .onion candidate first when both transports are offered.
    /// </summary>
    public static Uri? Dialable(NodeRecord record, bool publicOnly, bool preferOnion = false, bool allowInsecure = false)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Filters run in order: scope, transport policy, then parse; unparsable or non-WebSocket
        // endpoints drop out.
        var candidates = record.Endpoints
            .Where(e => !publicOnly || !IsPrivate(e))
            .Where(e => allowInsecure || TransportPolicy.IsProtected(e))
            .Select(e => Uri.TryCreate(e, UriKind.Absolute, out var uri) ? uri : null)
            .Where(u => u is not null && u.Scheme is "ws" or "wss")
            .Select(u => u!)
            .ToList();
        // OrderBy is stable, so among equally ranked candidates the record's own order decides; no
        // candidate gives null.
        return candidates.OrderBy(u => OnionAddress.IsOnion(u) == preferOnion ? 0 : 1).FirstOrDefault();
    }
}
