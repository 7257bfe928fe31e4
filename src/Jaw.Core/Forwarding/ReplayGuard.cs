using Jaw.Core.Objects;

namespace Jaw.Core.Forwarding;

/// <summary>
/// Remembers layer nonces until they expire, so a captured forwarding layer cannot be sent again.
///
/// A forwarding layer carries no counter and so cannot be ordered against later ones; replay
/// is bounded by lifetime.
/// </summary>
public sealed class ReplayGuard
{
    /// <summary>
    /// A layer may not live longer than this, whatever it claims.
    /// </summary>
    public static readonly TimeSpan MaxLifetime = TimeSpan.FromMinutes(10);

    /// <summary>Default number of nonces remembered at once.</summary>
    public const int DefaultMax = 100_000;

    readonly Dictionary<string, long> _seen;

    public ReplayGuard(int maxRemembered = DefaultMax)
    {
        _seen = new Dictionary<string, long>(StringComparer.Ordinal);
        MaxRemembered = maxRemembered;
    }

    public int MaxRemembered { get; }
    public int Count => _seen.Count;

    /// <summary>
    /// False when this layer has been seen, or when accepting it would exceed the bound.
    /// </summary>
    public bool TryAccept(ForwardLayer layer, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(layer);

        var nowMs = now.ToUnixTimeMilliseconds();
        // Expired layers are refused before the nonce lookup, and that is why expired entries can
        // be dropped safely.
        if (layer.ExpiresAt <= nowMs)
            return false;
        // A layer claiming more than MaxLifetime ahead is refused, otherwise its nonce could be
        // held for an unbounded time.
        if (layer.ExpiresAt > nowMs + (long)MaxLifetime.TotalMilliseconds)
            return false;

        // Expired nonces are removed only when the guard is full, so with room to spare the map
        // may still hold them.
        if (_seen.Count >= MaxRemembered)
        {
            // Expired entries carry no information: a replayed layer past its expiry is
            // rejected by the lifetime check before it reaches the guard.
            foreach (var stale in _seen.Where(s => s.Value <= nowMs).Select(s => s.Key).ToList())
                _seen.Remove(stale);
            if (_seen.Count >= MaxRemembered)
                return false;
        }

        // The hex string gives an ordinal key, and TryAdd fails on a repeated nonce, which is how
        // a replay is caught.
        return _seen.TryAdd(Convert.ToHexString(layer.Nonce), layer.ExpiresAt);
    }
}
