/*
 * Classifies hosts and endpoints as Tor onion services. The IsOnion overloads reduce an endpoint
 * to its host and defer to a case-insensitive suffix check, while IsV3 applies a stricter shape
 * check of its own.
 */
namespace Jaw.Core.Protocol;

/// <summary>
/// Recognising Tor onion services.
/// </summary>
public static class OnionAddress
{
    public const int V3Length = 56;
    const string Suffix = ".onion";

    public static bool IsOnionHost(string host)
    {
        if (string.IsNullOrEmpty(host)) return false;
        // Trailing dots are dropped first, so a fully qualified host such as x.onion. still
        // counts.
        var h = host.TrimEnd('.');
        return h.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsOnion(Uri endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        return endpoint.IsAbsoluteUri && IsOnionHost(endpoint.Host);
    }

    public static bool IsOnion(string endpoint) =>
        Uri.TryCreate(endpoint, UriKind.Absolute, out var u) && IsOnion(u);

    /// <summary>A v3 service address: 56 base32 characters and the .onion suffix.</summary>
    public static bool IsV3(string host)
    {
        // Requires exactly 62 characters, 56 plus the six of the suffix; no trailing dot is
        // trimmed here.
        if (host is null || host.Length != V3Length + Suffix.Length) return false;
        if (!host.EndsWith(Suffix, StringComparison.Ordinal)) return false;
        for (int i = 0; i < V3Length; i++)
        {
            char c = host[i];
            // Only lowercase letters and the digits 2 to 7 pass, so an uppercase address fails
            // here even though IsOnionHost accepts it.
            bool base32 = c is >= 'a' and <= 'z' or >= '2' and <= '7';
            if (!base32) return false;
        }
        return true;
    }
}
