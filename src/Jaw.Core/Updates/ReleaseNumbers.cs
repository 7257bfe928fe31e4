namespace Jaw.Core.Updates;

/// <summary>
/// Encodes a semantic version as one ordered number — the catalog's `sequence`. Supports version parts
/// up to 999 (e.g. 1.23.6 -> 1023006).
/// </summary>
public static class ReleaseNumbers
{
    public static ulong FromVersion(Version version)
    {
        ArgumentNullException.ThrowIfNull(version);
        // Version.Build is -1 when only major and minor are given; clamping treats 1.2 as 1.2.0.
        var build = Math.Max(0, version.Build);
        // Each part must fit three decimal digits, or neighbouring parts would overlap and break
        // ordering, e.g. 1.1000.0 would equal 2.0.0.
        if (version.Major is < 0 or >= 1000 || version.Minor is < 0 or >= 1000 || build >= 1000)
        {
            throw new ArgumentException("Version parts must be 0-999.", nameof(version));
        }

        return (ulong)version.Major * 1_000_000UL + (ulong)version.Minor * 1_000UL + (ulong)build;
    }

    /// <summary>The running assembly's own version, encoded.</summary>
    public static ulong Current => FromVersion(typeof(ReleaseNumbers).Assembly.GetName().Version ?? new Version(0, 0, 0));
}
