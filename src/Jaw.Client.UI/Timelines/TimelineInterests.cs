/*
 * Picks up to ten words that recur across a set of post texts. Compute passes each text through
 * Words, which yields lowercased letter-only tokens. It counts how many texts contain each token
 * and drops any word seen in fewer than two texts or listed by the caller as removed. The
 * remaining words are ranked by that count.
 */
namespace Jaw.Client.UI.Timelines;

/// <summary>
/// The shared "interests" of a channel: the words that recur on its posts.
/// </summary>
public static class TimelineInterests
{
    public const int MaxWords = 10;

    /// <summary>
    /// A word counts once per text, however often it repeats there. For example, "Sailing boats",
    /// "sailing trips" and "Boats!" give sailing 2, boats 2 and trips 1, so the result is boats
    /// then sailing, with ties broken by ordinal order.
    /// </summary>
    public static IReadOnlyList<string> Compute(IEnumerable<string> texts, IReadOnlySet<string> removed)
    {
        ArgumentNullException.ThrowIfNull(texts);
        ArgumentNullException.ThrowIfNull(removed);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var text in texts)
        {
            foreach (var w in Words(text).Distinct())
            {
                counts[w] = counts.GetValueOrDefault(w) + 1;
            }
        }
        // Removed words are filtered out before Take, so removing one lets the next-ranked word
        // fill its slot.
        var ranked = counts
            .Where(c => c.Value >= 2 && !removed.Contains(c.Key))
            .OrderByDescending(c => c.Value)
            .ThenBy(c => c.Key, StringComparer.Ordinal)
            .Take(MaxWords)
            .Select(c => c.Key);
        // Materializes the lazy query once, so callers get a fixed list rather than a query that
        // re-runs on each enumeration.
        return [.. ranked];
    }

    // Lowercased letter-runs of 4 to 32 letters, leaving out the everyday words that
    // turn up in everyone's posts.
    static IEnumerable<string> Words(string text) =>
        text.ToLowerInvariant()
            .Split([' ', '\n', ',', '.', '!', '?', ':', ';', '"', '\'', '(', ')', '#', '@', '/', '-', '*'],
                StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length is > 3 and <= 32 && w.All(char.IsLetter) && !Everyday.Contains(w));

    /// <summary>
    /// Matching is ordinal against tokens that are already lowercased, so entries only take effect
    /// when written in lowercase.
    /// </summary>
    static readonly HashSet<string> Everyday = new(StringComparer.Ordinal)
    {
        "about", "after", "again", "also", "always", "another", "back", "because", "been",
        "before", "being", "best", "better", "both", "came", "come", "could", "didn", "does",
        "doing", "done", "down", "each", "even", "ever", "every", "feel", "find", "first",
        "from", "getting", "give", "going", "gone", "good", "great", "have", "having", "here",
        "home", "into", "just", "know", "last", "like", "little", "long", "look", "made", "make",
        "many", "maybe", "more", "most", "much", "must", "need", "never", "next", "nice",
        "only", "other", "over", "people", "really", "right", "same", "said", "should", "since",
        "some", "something", "soon", "still", "such", "sure", "take", "than", "thank", "thanks",
        "that", "their", "them", "then", "there", "these", "they", "thing", "things", "think",
        "this", "those", "though", "time", "today", "tomorrow", "very", "want", "well", "were",
        "what", "when", "where", "which", "while", "will", "with", "would", "yeah", "year",
        "years", "your", "yours", "yesterday", "work", "week", "night", "morning", "day", "days",
        "post", "posts", "hello", "lots"
    };
}
