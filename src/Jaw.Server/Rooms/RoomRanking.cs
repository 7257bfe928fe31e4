namespace Jaw.Server.Rooms;

/// The shape traversal finds things with (A.19): rooms that are catchy. Catchiness is
/// log-scaled so a room at a thousand members doesn't drown the rest.
///
/// Activity is how recently the room was last active; the bonus decays, and a room never
/// heard from gets exactly what its size alone is worth.
public static class RoomRanking
{
    public const double HourBonus = 4.0;
    public const double DayBonus = 3.0;
    public const double WeekBonus = 1.5;

    public static double Score(int members, DateTimeOffset lastActive, DateTimeOffset now)
    {
        // Negative counts clamp to zero; e.g. 0 members scores 0, 1 scores 1, 1023 scores 10.
        var score = Math.Log2(Math.Max(0, members) + 1);
        // An unset or future last-active time earns no bonus, only the size score.
        if (lastActive == default || lastActive > now) return score;
        var idle = now - lastActive;
        // Bands are inclusive at their upper edge: exactly one hour idle still earns 4.0.
        return score + (idle <= TimeSpan.FromHours(1) ? HourBonus
            : idle <= TimeSpan.FromDays(1) ? DayBonus
            : idle <= TimeSpan.FromDays(7) ? WeekBonus : 0.0);
    }
}
