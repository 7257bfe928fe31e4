using Microsoft.Extensions.Configuration;

namespace Jaw.Server.Storage.History;

/// <summary>
/// How much room history a node keeps, for how long, and how it is shared out: the budget in bytes, the part of it
/// rooms held for others may fill, the part protected state may fill, and the clock tolerance items are dated with.
/// Keys are Jaw:Storage:History:* in config.json.
/// </summary>
public sealed class HistoryOptions
{
    /// <summary>Most bytes of room history this node stores, across every room.</summary>
    public long Bytes { get; init; } = 4L * 1024 * 1024 * 1024;

    /// <summary>How far a sender's clock may be off from this node's before its items are refused.</summary>
    public TimeSpan ClockSkew { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>How long a room's file stays open after its last use.</summary>
    public TimeSpan IdleAfter { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>History this recent should survive trimming; dropping it is warned about.</summary>
    public TimeSpan KeepRecent { get; init; } = TimeSpan.FromDays(30);

    /// <summary>The oldest a message may be and still be kept.</summary>
    public TimeSpan MaxAge { get; init; } = TimeSpan.FromDays(365);

    /// <summary>How many ids of messages trimmed to fit the budget each room remembers.</summary>
    public int MaxDroppedPerRoom { get; init; } = 10_000;

    /// <summary>The share of <see cref="Bytes"/> rooms this node wasn't asked to host may fill, 0 to 1.</summary>
    public double OthersShareOfBudget { get; init; } = 0.25;

    /// <summary>Protected state one account may store in one room per hour; 0 for no limit.</summary>
    public long StateBytesPerAccountPerHour { get; init; } = 1024 * 1024;

    /// <summary>Protected state a room may store unless it has agreed an allowance of its own; 0 for no limit.</summary>
    public long StateBytesPerRoom { get; init; } = 8 * 1024 * 1024;

    /// <summary>The share of <see cref="Bytes"/> protected state may fill across every room, 0 to 1.</summary>
    public double StateShareOfBudget { get; init; } = 0.5;

    /// <summary>
    /// Takes the configured values, falling back to the defaults above for sizes and durations that are missing or not
    /// positive; the shares are clamped to 0..1 and the two state limits at zero, where 0 means no limit.
    /// </summary>
    public static HistoryOptions From(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var section = configuration.GetSection("Jaw:Storage:History");
        var defaults = new HistoryOptions();
        return new HistoryOptions
        {
            Bytes = section.GetValue("Bytes", defaults.Bytes) is var bytes && bytes > 0 ? bytes : defaults.Bytes,
            ClockSkew = section.GetValue("ClockSkew", defaults.ClockSkew) is var skew && skew > TimeSpan.Zero ? skew : defaults.ClockSkew,
            IdleAfter = section.GetValue("IdleAfter", defaults.IdleAfter) is var idle && idle > TimeSpan.Zero ? idle : defaults.IdleAfter,
            KeepRecent = section.GetValue("KeepRecent", defaults.KeepRecent) is var recent && recent > TimeSpan.Zero ? recent : defaults.KeepRecent,
            MaxAge = section.GetValue("MaxAge", defaults.MaxAge) is var age && age > TimeSpan.Zero ? age : defaults.MaxAge,
            MaxDroppedPerRoom = Math.Max(0, section.GetValue("MaxDroppedPerRoom", defaults.MaxDroppedPerRoom)),
            OthersShareOfBudget = Math.Clamp(section.GetValue("OthersShareOfBudget", defaults.OthersShareOfBudget), 0, 1),
            StateBytesPerAccountPerHour = Math.Max(0, section.GetValue("StateBytesPerAccountPerHour", defaults.StateBytesPerAccountPerHour)),
            StateBytesPerRoom = Math.Max(0, section.GetValue("StateBytesPerRoom", defaults.StateBytesPerRoom)),
            StateShareOfBudget = Math.Clamp(section.GetValue("StateShareOfBudget", defaults.StateShareOfBudget), 0, 1),
        };
    }
}
