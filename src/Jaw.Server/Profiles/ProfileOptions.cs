using Microsoft.Extensions.Configuration;

namespace Jaw.Server.Profiles;

/// <summary>
/// Limits on the local profile: how much it may hold and how aggressively unused
/// pictures are removed.
/// </summary>
public sealed class ProfileOptions
{
    public int MaxUserProfiles { get; init; } = 200_000;

    /// <summary>Space kept for pictures.</summary>
    public long PictureCacheBytes { get; init; } = 64 * 1_024 * 1_024;

    /// <summary>How long an unused upload is kept before it may be removed.</summary>
    public TimeSpan UnusedUploadLifetime { get; init; } = TimeSpan.FromHours(1);

    /// <summary>How many unused uploads one user may keep at a time.</summary>
    public int MaxUnusedUploadsPerUser { get; init; } = 8;

    /// <summary>How long to wait for a requested picture before giving up on this round trip.</summary>
    public TimeSpan PictureFetchTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>How long a reported presence is believed without another report.</summary>
    public TimeSpan PresenceTtl { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan PresenceInterest { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>Reads the configuration of the <c>Jaw:Profiles</c> section.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="configuration"/> is null.</exception>
    public static ProfileOptions From(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // A missing section reads as empty, so every value below then falls back to its default.
        var section = configuration.GetSection("Jaw:Profiles");
        // Defaults come from a fresh instance, so the property initializers stay the only place
        // they are written.
        var defaults = new ProfileOptions();
        // Only PictureCacheBytes is clamped. A negative value becomes 0, which leaves PictureStore
        // no room for any unused picture, so each enforcement removes all of them.
        return new ProfileOptions
        {
            MaxUserProfiles = section.GetValue(nameof(MaxUserProfiles), defaults.MaxUserProfiles),
            PictureCacheBytes = Math.Max(0, section.GetValue(nameof(PictureCacheBytes), defaults.PictureCacheBytes)),
            UnusedUploadLifetime = section.GetValue(nameof(UnusedUploadLifetime), defaults.UnusedUploadLifetime),
            MaxUnusedUploadsPerUser = section.GetValue(nameof(MaxUnusedUploadsPerUser), defaults.MaxUnusedUploadsPerUser),
            PictureFetchTimeout = section.GetValue(nameof(PictureFetchTimeout), defaults.PictureFetchTimeout),
            PresenceTtl = section.GetValue(nameof(PresenceTtl), defaults.PresenceTtl),
            PresenceInterest = section.GetValue(nameof(PresenceInterest), defaults.PresenceInterest),
        };
    }
}
