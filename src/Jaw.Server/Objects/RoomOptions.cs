using Microsoft.Extensions.Configuration;

namespace Jaw.Server.Objects;

/// <summary>
/// Limits on how the server holds onto a published room.
/// </summary>
public sealed class RoomOptions
{
    /// <summary>Most items that will be held for one room.</summary>
    public int MaxItemsPerRoom { get; init; } = 20_000;

    /// <summary>How long one post is kept for someone who was not in the room when it was sent.</summary>
    public TimeSpan WantedFor { get; init; } = TimeSpan.FromDays(30);

    /// <summary>
    /// These two counts are taken exactly as configured, with no floor, so a zero or negative value
    /// passes through unchanged.
    /// </summary>
    public int MaxPostsPerMinute { get; init; } = 120;
    public int MaxPins { get; init; } = 50;

    /// <summary>How often a room is checked with its members while it is open.</summary>
    public TimeSpan SyncInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long a host that reports in is treated as open without being asked.</summary>
    public TimeSpan HostTtl { get; init; } = TimeSpan.FromDays(14);

    /// <summary>How many host checks are answered per minute.</summary>
    public int MaxHostAsksPerMinute { get; init; } = 60;

    /// <summary>How many rooms one group can advertise on a node.</summary>
    public int MaxRoomsForOthersPerGroup { get; init; } = 100;

    /// <summary>How long a room can see nothing of its host before it is treated as inactive.</summary>
    public TimeSpan InactiveAfter { get; init; } = TimeSpan.FromDays(30);

    /// <summary>How long a room stays on a node with nobody left in it.</summary>
    public TimeSpan EmptyForOthersAfter { get; init; } = TimeSpan.FromHours(6);

    /// <summary>
    /// Takes the configured values, falling back to the defaults above for durations that
    /// are missing or not positive.
    /// </summary>
    public static RoomOptions From(IConfiguration configuration)
    {
        // Every key is optional, and a missing key falls back to the default.
        var section = configuration.GetSection("Jaw:Rooms");
        // A fresh instance supplies the fallbacks, so they always match the property initializers.
        var defaults = new RoomOptions();
        // Durations that are zero or negative are replaced by their default. MaxHostAsksPerMinute
        // and MaxRoomsForOthersPerGroup are clamped at zero instead, so -5 becomes 0, not the
        // default. MaxItemsPerRoom is taken as configured, like the two counts above.
        return new RoomOptions
        {
            MaxItemsPerRoom = section.GetValue("MaxItemsPerRoom", defaults.MaxItemsPerRoom),
            WantedFor = section.GetValue("WantedFor", defaults.WantedFor) is { } wantedFor && wantedFor > TimeSpan.Zero ? wantedFor : defaults.WantedFor,
            MaxPostsPerMinute = section.GetValue("MaxPostsPerMinute", defaults.MaxPostsPerMinute),
            MaxPins = section.GetValue("MaxPins", defaults.MaxPins),
            SyncInterval = section.GetValue("SyncInterval", defaults.SyncInterval) is { } syncInterval && syncInterval > TimeSpan.Zero ? syncInterval : defaults.SyncInterval,
            HostTtl = section.GetValue("HostTtl", defaults.HostTtl) is { } hostTtl && hostTtl > TimeSpan.Zero ? hostTtl : defaults.HostTtl,
            MaxHostAsksPerMinute = Math.Max(0, section.GetValue("MaxHostAsksPerMinute", defaults.MaxHostAsksPerMinute)),
            MaxRoomsForOthersPerGroup = Math.Max(0, section.GetValue("MaxRoomsForOthersPerGroup", defaults.MaxRoomsForOthersPerGroup)),
            InactiveAfter = section.GetValue("InactiveAfter", defaults.InactiveAfter) is { } inactiveAfter && inactiveAfter > TimeSpan.Zero ? inactiveAfter : defaults.InactiveAfter,
            EmptyForOthersAfter = section.GetValue("EmptyForOthersAfter", defaults.EmptyForOthersAfter) is { } emptyForOthersAfter && emptyForOthersAfter > TimeSpan.Zero ? emptyForOthersAfter : defaults.EmptyForOthersAfter,
        };
    }
}
