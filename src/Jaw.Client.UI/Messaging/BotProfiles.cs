using System.Security.Cryptography;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Core.Bots;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;

namespace Jaw.Client.UI.Messaging;

/// <summary>
/// Every bot this client has fetched a profile for, keyed by user id. The client shows exactly
/// what <i>its own</i> home node serves (whitepaper §1, §11) — there is no second transport, and
/// no copy of a bot's description is ever trusted except one whose signature verifies.
/// </summary>
public sealed class BotProfiles
{
    private NodeConnection _connection;
    public static readonly TimeSpan Ttl = TimeSpan.FromMinutes(10);

    /// <summary>A remote origin can present unlimited fresh bot identities; never let that grow this.</summary>
    public const int MaxCached = 2000;

    /// <summary>
    /// A null Profile is a cached answer that this user has no bot profile. FetchedAt drives both
    /// the Ttl check and eviction.
    /// </summary>
    private readonly Dictionary<UserId, (BotProfile? Profile, DateTime FetchedAt)> _cache = new();
    /// <summary>
    /// This holds at most one in-flight fetch per user that was started from Get.
    /// </summary>
    private readonly HashSet<UserId> _fetching = [];
    private readonly Lock _lock = new();

    public BotProfiles(NodeConnection connection) => _connection = connection;

    /// <summary>
    /// A fetch changed what <see cref="Get"/> now returns — a profile that arrived, or a stale one
    /// replaced.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// The cached profile, or <c>null</c> when none has been fetched yet — in which case a fetch is
    /// started and <see cref="Changed"/> fires when it lands. We never block the caller on the wire.
    /// </summary>
    public BotProfile? Get(UserId user)
    {
        ArgumentNullException.ThrowIfNull(user);

        bool fetch;
        BotProfile? latest;
        lock (_lock)
        {
            var had = _cache.TryGetValue(user, out var hit);
            latest = had ? hit.Profile : null;
            // A fetch starts when the entry is missing or older than Ttl (10 minutes). Add returns
            // false while a fetch is already running, so concurrent calls start only one. A stale
            // entry is still returned in the meantime.
            fetch = (!had || DateTime.UtcNow - hit.FetchedAt > Ttl) && _fetching.Add(user);
        }

        // The task is not awaited. FetchAsync's finally clears _fetching even if the call throws,
        // so the next Get can try again.
        if (fetch) _ = FetchAsync(user);
        return latest;
    }

    /// <summary>True when the last successful fetch says this user is a bot. An unfetched profile is not a bot.</summary>
    public bool IsBot(UserId user) => Get(user) is not null;

    /// <summary>
    /// Fetches <paramref name="user"/>'s current signed profile (and caches it). Returns
    /// <c>null</c> when that node has none for them — which is the usual answer, and not an error.
    /// </summary>
    public async Task<BotProfile?> FetchAsync(UserId user)
    {
        ArgumentNullException.ThrowIfNull(user);

        BotProfile? profile = null;
        var answered = false;
        try
        {
            // Not Registered means no signed connection. Cache nothing; the next fetch while
            // Registered fills the cache.
            if (_connection.State == ConnectionState.Registered)
            {
                profile = await _connection.GetBotProfileAsync(user);
                answered = true;
            }
        }
        finally
        {
            bool changed;
            lock (_lock)
            {
                // The flag is cleared under the same lock as the cache write, so Get never sees it
                // cleared before the result is stored.
                _fetching.Remove(user);
                // Only an answered fetch settles what this user is. One that failed tells us nothing
                // new — the cache keeps its last answer rather than forgetting a bot over a dropped
                // connection or an expired session.
                var previous = _cache.TryGetValue(user, out var prior) ? prior.Profile : null;
                // When not Registered, answered stays false, so the cache is left as it was and
                // Changed does not fire.
                if (answered)
                {
                    // Bounded: a remote origin can present unlimited fresh bot identities. Evict the
                    // stalest entry rather than refusing — a refused insert is just a per-screen
                    // refetch storm, and an insert-dropping cap would stop caching when the busiest
                    // active entries were actually stale.
                    if (_cache.Count >= MaxCached && !_cache.ContainsKey(user))
                        _cache.Remove(_cache.MinBy(kv => kv.Value.FetchedAt).Key);
                    // A null profile is stored as well, so a "not a bot" answer is reused for Ttl.
                    _cache[user] = (profile, DateTime.UtcNow);
                }
                // Only a different answer is worth telling anyone about: this re-renders every screen
                // showing this bot.
                changed = answered && previous?.Sequence != profile?.Sequence;
            }
            // This is raised after the lock is released, so handlers run without holding it.
            if (changed) Changed?.Invoke();
        }
        return profile;
    }

    /// <summary>
    /// Takes a profile arriving alongside a message from a bot, rather than waiting for the next
    /// fetch. Only one whose signature verifies, and only a newer one than what's cached.
    /// </summary>
    public void Remember(BotProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // A profile that fails verification is dropped without notice.
        if (!profile.VerifySignature()) return;
        lock (_lock)
        {
            // An equal Sequence is ignored too, so a repeated profile does not raise Changed
            // again.
            if (_cache.TryGetValue(profile.Id, out var held) && held.Profile is { } have
                && have.Sequence >= profile.Sequence)
                return;
            // This uses the same eviction as FetchAsync: it scans for the oldest FetchedAt, over
            // at most MaxCached entries.
            if (_cache.Count >= MaxCached && !_cache.ContainsKey(profile.Id))
                _cache.Remove(_cache.MinBy(kv => kv.Value.FetchedAt).Key);
            _cache[profile.Id] = (profile, DateTime.UtcNow);
        }
        Changed?.Invoke();
    }

    /// <summary>Forget everything — a new identity is not the same person, nor the same bot.</summary>
    public void Clear()
    {
        lock (_lock) _cache.Clear();
    }
}
