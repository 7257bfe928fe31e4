namespace Jaw.Client.UI.Shell;

/// <summary>
/// Pure rules behind the Browse screen: the stack is ranked by
/// <see cref="CrossSpaceRanker"/>'s Long windows, and we show only a
/// small sample of that ranking — every load, so two visits to Browse
/// show different posts. The scroll position
/// still sits where the user put it; only what's IN the list changes.
/// </summary>
public static class BrowseRules
{
    /// <summary>
    /// Must stay above AlwaysShown: Sample fills the rest with SampleSize - AlwaysShown random
    /// picks, which is 3 with these values.
    /// </summary>
    public const int SampleSize = 6;

    /// <summary>
    /// The few top-ranked posts always included when the ranking is
    /// big enough to sample. Randomness belongs BELOW
    /// the best content — random mid items surfaced noise (a low-score
    /// video) while the clearly-best (a 5 fav) never appeared.
    /// </summary>
    public const int AlwaysShown = 3;

    /// <summary>How deep into the ranking the random picks may come
    /// from, so re-loads vary WITHOUT demoting good posts (a random
    /// item from the deep 80 can be genuinely bad).</summary>
    public const int Pool = 15;

    /// <summary>Sample this load's display set. At most the stack's own
    /// size; an injected <paramref name="random"/> keeps tests
    /// deterministic.</summary>
    public static IReadOnlyList<T> Sample<T>(IReadOnlyList<T> ranked,
                                             Random random)
    {
        ArgumentNullException.ThrowIfNull(ranked);
        ArgumentNullException.ThrowIfNull(random);

        // With six or fewer posts, the same list instance comes back unsampled, so every visit
        // shows it identically.
        if (ranked.Count <= SampleSize)
            return ranked;               // small stack: present it all

        // the top few always; the rest are RANDOM picks from just below
        // (mid items were poor value and the clearly-best
        // never appeared)
        int pool = Math.Min(Pool, ranked.Count);
        // This query is lazy, so random.Next runs only when the AddRange below enumerates it,
        // once. With 40 posts it shuffles indices 3..14 and keeps 3; with 7 posts it shuffles 3..6
        // and drops one.
        IEnumerable<int> randomPicks = Enumerable.Range(AlwaysShown,
                pool - AlwaysShown)
            .OrderBy(_ => random.Next())
            .Take(SampleSize - AlwaysShown)
            .Order();                    // then back in ranking order
        // Every pick is an index at or above AlwaysShown, so none repeats a top post.
        var shown = new List<T>(ranked.Take(AlwaysShown));
        shown.AddRange(randomPicks.Select(i => ranked[i]));
        return shown;
    }

    /// <summary>The composer's autocomplete waits this long after the
    /// last keystroke before searching — long enough that a finished
    /// word short-circuits the search, short enough to feel live.</summary>
    public static readonly TimeSpan TypingPause = TimeSpan.FromMilliseconds(250);
}
