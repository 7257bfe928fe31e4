/*
 * Builds timeline limits from configuration, falling back to each property's initializer value
 * when a key is missing and clamping out-of-range values.
 */
using Microsoft.Extensions.Configuration;

namespace Jaw.Server.Timelines;

/// <summary>Limits and intervals for timelines, read from the <c>Jaw:Timelines</c> configuration section.</summary>
public sealed class TimelineOptions
{
    public static TimelineOptions From(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var section = configuration.GetSection("Jaw:Timelines");
        // A fresh instance supplies every fallback, so these initializers are the defaults for
        // missing keys and for a non-positive interval.
        var defaults = new TimelineOptions();
        var interval = section.GetValue("SyncInterval", defaults.SyncInterval);
        // Per-day limits are clamped to at least 1, so a configured 0 becomes 1; the for-others
        // caps are clamped to at least 0.
        return new()
        {
            Enabled = section.GetValue("Enabled", defaults.Enabled),
            MaxPostsPerDay = Math.Max(1, section.GetValue("MaxPostsPerDay", defaults.MaxPostsPerDay)),
            MaxRemovalsPerDay = Math.Max(1, section.GetValue("MaxRemovalsPerDay", defaults.MaxRemovalsPerDay)),
            MaxLikesPerDay = Math.Max(1, section.GetValue("MaxLikesPerDay", defaults.MaxLikesPerDay)),
            MaxEntriesForOthers = Math.Max(0, section.GetValue("MaxEntriesForOthers", defaults.MaxEntriesForOthers)),
            MaxImageBytesForOthers = Math.Max(0, section.GetValue("MaxImageBytesForOthers", defaults.MaxImageBytesForOthers)),
            SyncInterval = interval > TimeSpan.Zero ? interval : defaults.SyncInterval,
        };
    }

    public bool Enabled { get; init; } = true;
    public int MaxPostsPerDay { get; init; } = 10;
    public int MaxRemovalsPerDay { get; init; } = 50;
    public int MaxLikesPerDay { get; init; } = 200;
    /// <summary>
    /// From never reads these reply, liker, skew and follower limits, so they keep these values.
    /// </summary>
    public int MaxRepliesPerPost { get; init; } = 200;
    public int MaxRepliesPerReplierPerPost { get; init; } = 5;
    public int MaxLikersShown { get; init; } = 50;
    public TimeSpan ClockSkew { get; init; } = TimeSpan.FromMinutes(10);
    public int MaxEntriesForOthers { get; init; } = 20_000;
    /// <summary>
    /// 300 × 1024 × 1024 = 314,572,800 bytes.
    /// </summary>
    public long MaxImageBytesForOthers { get; init; } = 300L * 1024 * 1024;
    public int MaxFollowersPerTimeline { get; init; } = 1_000;
    public TimeSpan SyncInterval { get; init; } = TimeSpan.FromMinutes(5);
}
