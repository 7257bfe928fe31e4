using System.Net;
using System.Net.Sockets;
using Jaw.Core.Protocol;

namespace Jaw.Core.Records;

/// <summary>
/// The bucket a network observer credits for an endpoint.
///
/// The internet is a quilt of operators, not a grid of addresses: a Sybil who owns ONE
/// connection can hold many addresses there, and group limits that treat each of
/// those addresses as its own operator are no defence at all. Grouping endpoints by
/// network lets such limits count one operator per group, whatever addresses it announces.
///
/// The bucket is a /16 of IPv4 and a /32 of IPv6 for IP endpoints, "onion" for onion
/// services, and the last two labels for hostnames, which are not resolved. An address
/// and its own IPv4 in IPv6 form are one operator, so they count as one.
/// </summary>
public static class NetworkGroup
{
    /// <summary>
    /// The group of an endpoint, or null when there is none to charge (an empty or
    /// unparseable endpoint).
    /// </summary>
    public static string? For(string endpoint)
    {
        // A relative or host-less string such as a bare path yields no group, so callers must
        // treat null as nothing to charge rather than a group of its own.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            return null;

        if (uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6
            && IPAddress.TryParse(uri.DnsSafeHost, out var address))
        {
            // ::ffff:1.2.3.4 and 1.2.3.4 are ONE operator on a dual stack: a classifier
            // that treated them as two IPs would double an attacker's footprint for free.
            if (address.IsIPv4MappedToIPv6)
                address = address.MapToIPv4();

            // After unmapping, an IPv4 address gives 4 bytes and IPv6 gives 16, so both index
            // ranges below are always in bounds.
            var bytes = address.GetAddressBytes();
            // A /16 is the first 2 octets of IPv4; a /32 is the first 4 bytes of IPv6.
            return address.AddressFamily == AddressFamily.InterNetwork
                ? $"v4:{bytes[0]}.{bytes[1]}"
                : $"v6:{Convert.ToHexStringLower(bytes, 0, 4)}";
        }

        // Every onion service shares one bucket, since its address says nothing about the network
        // it runs on.
        if (OnionAddress.IsOnion(uri))
        {
            return "onion";
        }

        // A hostname charges its last two labels. There is no honest offline way to
        // ask where a name lives — every answer costs a lookup the peer controls — so
        // name shape stands in.
        var labels = uri.Host.TrimEnd('.').ToLowerInvariant().Split('.');
        // For "a.b.example.org." the trailing dot is dropped and the group is "dns:example.org"; a
        // single-label host keeps just that label.
        return "dns:" + string.Join('.', labels.Skip(Math.Max(0, labels.Length - 2)));
    }
}
