namespace Jaw.Server.Peers;

/// <summary>
/// Fixed-window counter backing the server's rate limits. A fixed window admits a burst straddling
/// two minutes, which the limits are loose enough to absorb and which keeps the check two integer
/// comparisons — cheaper than any per-entry structure, and enough to stop a peer feeding the node
/// unboundedly.
/// </summary>
public sealed class MinuteRate(int perMinute, Func<long>? ticks = null)
{
    private readonly Lock _lock = new();
    private readonly Func<long> _ticks = ticks ?? (() => Environment.TickCount64);
    private long _minute = long.MinValue;
    private int _count;

    /// <summary>
    /// Counts an action against the current minute. False once the window is spent; the window
    /// rolls with the tick count.
    /// </summary>
    public bool TryTake()
    {
        // The minute is computed outside the lock; a caller delayed past the boundary may count
        // toward the newer window.
        var minute = _ticks() / 60_000;
        using (_lock.EnterScope())
        {
            // Starting at long.MinValue forces a reset on the first call. Any change of minute,
            // even backward from a custom tick source, starts a new window.
            if (minute != _minute)
            {
                _minute = minute;
                _count = 0;
            }

            // The counter keeps growing while refused; with perMinute 3 the fourth and later calls
            // in the same minute return false.
            return ++_count <= perMinute;
        }
    }
}
