using Microsoft.Extensions.Configuration;

namespace Jaw.Server.Storage;

/// <summary>
/// How this node takes part in the chunk storage network (<see cref="ChunkStore"/>, <see cref="ChunkReplication"/>): the
/// space it gives to chunks, how many hosts it keeps for each storage it is the root of, how often it challenges them,
/// and how long it keeps a storage its root stopped asking about. Keys are Jaw:Storage:Chunks:* in config.json.
/// </summary>
public sealed class StorageOptions
{
    /// <summary>Most bytes of chunks this node holds; 0 for no limit.</summary>
    public long Bytes { get; init; } = 10L * 1024 * 1024 * 1024;

    /// <summary>How many other nodes hold a copy of each storage this node is the root of.</summary>
    public int Replicas { get; init; } = 3;

    /// <summary>How often the root asks each host to prove it still holds the chunks.</summary>
    public TimeSpan ChallengeInterval { get; init; } = TimeSpan.FromHours(1);

    /// <summary>How long a host keeps a storage whose root hasn't challenged it.</summary>
    public TimeSpan HostTtl { get; init; } = TimeSpan.FromDays(7);

    /// <summary>Takes the configured values; missing or out-of-range ones keep the defaults above.</summary>
    public static StorageOptions From(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var section = configuration.GetSection("Jaw:Storage:Chunks");
        var defaults = new StorageOptions();
        return new StorageOptions
        {
            Bytes = Math.Max(0, section.GetValue(nameof(Bytes), defaults.Bytes)),
            Replicas = Math.Max(0, section.GetValue(nameof(Replicas), defaults.Replicas)),
            ChallengeInterval = section.GetValue(nameof(ChallengeInterval), defaults.ChallengeInterval) is var every
                                && every > TimeSpan.Zero ? every : defaults.ChallengeInterval,
            HostTtl = section.GetValue(nameof(HostTtl), defaults.HostTtl) is var ttl && ttl > TimeSpan.Zero ? ttl : defaults.HostTtl,
        };
    }
}
