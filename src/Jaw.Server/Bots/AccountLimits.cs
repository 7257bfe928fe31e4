using Jaw.Core.Identity;
using Microsoft.Extensions.Configuration;

namespace Jaw.Server.Bots;

/// <summary>
/// The exceptions a node's operator applies to single accounts — a bot that posts more than people do — over the
/// node-wide limits. Read from Jaw:Bots:Limits, a list of { User, PostsPerMinute }; an account not listed has none.
/// </summary>
public sealed class AccountLimits
{
    private readonly Dictionary<UserId, int> _postsPerMinute = new();

    public AccountLimits(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        foreach (var entry in configuration.GetSection("Jaw:Bots:Limits").GetChildren())
        {
            // An entry that names no readable account or no rate is no exception; the rate is taken as configured.
            if (entry["User"] is not { } user || entry.GetValue<int?>("PostsPerMinute") is not { } rate) continue;
            try { _postsPerMinute[UserId.Parse(user)] = rate; }
            catch (Exception e) when (e is FormatException or ArgumentException) { }
        }
    }

    /// <summary>The account's own posting rate, or null when the node's applies.</summary>
    public int? PostsPerMinuteFor(UserId user) => _postsPerMinute.TryGetValue(user, out var rate) ? rate : null;
}
