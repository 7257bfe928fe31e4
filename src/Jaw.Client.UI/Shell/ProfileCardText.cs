
namespace Jaw.Client.UI.Shell;

/// <summary>
/// The profile card's text formatting, kept browser-free so the rules are unit-testable.
/// </summary>
public static class ProfileCardText
{
    /// <summary>
    /// A status timestamp as plain, accessible text:
    /// "just now" (under 2 min, also anything in the future) / "N minutes ago" (under an hour) /
    /// "N hours ago" (under 12 h) / "today at 09:05" / "yesterday at 18:42" /
    /// "Friday at 18:42" (under a week) / "25 Apr 2026" (anything older).
    /// </summary>
    public static string LastSeen(long unixMs, DateTimeOffset now)
    {
        // Negative ages (future stamps) fall under the two-minute check, so clock skew reads as
        // "just now".
        var stamp = DateTimeOffset.FromUnixTimeMilliseconds(unixMs);
        var age = now - stamp;
        if (age < TimeSpan.FromMinutes(2)) return "Last seen just now";
        // Truncates, so 119 minutes never reaches here; 59 min 59 s reads "59 minutes ago".
        if (age < TimeSpan.FromHours(1)) return $"Last seen {(int)age.TotalMinutes} minutes ago";
        if (age < TimeSpan.FromHours(12))
        {
            var h = (int)age.TotalHours;
            return $"Last seen {h} {(h == 1 ? "hour" : "hours")} ago";
        }

        // Compared in the viewer's offset so "today" and "yesterday" follow their calendar, not
        // UTC.
        var local = stamp.ToOffset(now.Offset);
        if (local.Date == now.Date) return $"Last seen today at {local:HH:mm}";
        if (local.Date == now.Date.AddDays(-1)) return $"Last seen yesterday at {local:HH:mm}";
        // Under 12 hours but on an earlier date already returned above; e.g. 14 hours across
        // midnight reads "yesterday at".
        return age < TimeSpan.FromDays(7)
            ? $"Last seen {local:dddd} at {local:HH:mm}" // older than a week keeps the date
            : $"Last seen on {local:d MMM yyyy}";
    }

    /// <summary>
    /// The full key in 4-character groups — "E500 DD00 0806 625F …". NOT
    /// <see cref="KeyId.Short"/>, and not one hex blob.
    /// </summary>
    public static string Grouped(string key) =>
        string.Join(' ', Enumerable.Range(0, (key.Length + 3) / 4)
            .Select(i => key.Substring(i * 4, Math.Min(4, key.Length - i * 4))));
}
