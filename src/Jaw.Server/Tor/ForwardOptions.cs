/*
 * Describes the connection forwarding limits and builds them from the Jaw:Onion configuration
 * section, using the property defaults for any missing keys.
 */
using Microsoft.Extensions.Configuration;

namespace Jaw.Server.Tor;

public sealed record ForwardOptions
{
    public bool Enabled { get; init; } = true;
    public int MaxConnections { get; init; } = 64;
    public int MaxBytesPerSecond { get; init; } = 256 * 1024;
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromMinutes(10);

    public static ForwardOptions From(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        ForwardOptions defaults = new();
        IConfigurationSection section = configuration.GetSection("Jaw:Onion");
        // Configured values are bounded: MaxConnections is clamped to 1 through 4096, so 0 becomes
        // 1 and 10000 becomes 4096, while MaxBytesPerSecond has a floor of 16384, so 1000 becomes
        // 16384; IdleTimeout is used as given.
        return new ForwardOptions
        {
            Enabled = section.GetValue("Forward", defaults.Enabled),
            MaxConnections = Math.Clamp(section.GetValue("ForwardMaxConnections", defaults.MaxConnections), 1, 4096),
            MaxBytesPerSecond = Math.Max(16 * 1024, section.GetValue("ForwardMaxBytesPerSecond", defaults.MaxBytesPerSecond)),
            IdleTimeout = section.GetValue("ForwardIdleTimeout", defaults.IdleTimeout)
        };
    }
}
