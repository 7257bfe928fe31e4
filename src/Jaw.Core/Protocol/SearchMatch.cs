namespace Jaw.Core.Protocol;

/// <summary>
/// How well one search word matches a string (a product name or a node name): the rung is what search
/// results are ranked by.
/// </summary>
public static class SearchMatch
{
    /// <summary>
    /// These separators split names for the word-start rung; queries are split by the separators
    /// the caller passes to Words, which may differ.
    /// </summary>
    static readonly char[] NameSeparators = [' ', '-', '_', '.', '#', '/', ','];

    /// <summary>
    /// A one- or two-character word matches at a name word's start only: matching it anywhere (an editor's "edit") would
    /// pull in every product that merely contains those letters.
    /// </summary>
    public const int PrefixOnlyLength = 2;

    /// <summary>
    /// A search query's words: lower-cased and split like names are.
    /// </summary>
    public static string[] Words(string query, params char[] separators) => (query ?? "").ToLowerInvariant().Split(separators, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Whether a query's words come to two characters or fewer in all — short enough that every match is prefix-only: a lone "o" or "g" ranks everything, and draws no other words into the selection.
    /// </summary>
    public static bool IsShort(IReadOnlyList<string> words)
    {
        ArgumentNullException.ThrowIfNull(words);
        // Sums over all words, so "a b" (1 + 1 = 2) is short while "ab c" (3) is not; an empty
        // list sums to 0 and counts as short.
        return words.Sum(w => w.Length) <= 2;
    }

    /// <summary>
    /// How well <paramref name="word"/> matches <paramref name="name"/>:
    /// the name starts with it (8), a name word's own start (6), or anywhere in it for words longer than
    /// <see cref="PrefixOnlyLength"/> (4), 0 for no match.
    /// An empty word matches nothing: it would rank every product the same, useless as an order.
    /// </summary>
    public static int Name(string name, string word)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(word);
        // Without this guard StartsWith("") would be true and every name would score 8.
        if (word.Length == 0) return 0;
        // Only the name is lower-cased here; the word must already be lower-case (as Words returns
        // it) or upper-case letters never match.
        var lower = name.ToLowerInvariant();
        if (lower.StartsWith(word, StringComparison.Ordinal)) return 8;
        // Example: "Photo Editor" with "ed" misses the start rung but "editor" starts with it,
        // giving 6.
        if (lower.Split(NameSeparators, StringSplitOptions.RemoveEmptyEntries).Any(part => part.StartsWith(word, StringComparison.Ordinal))) return 6;
        // A three-letter word such as "dit" reaches 4 inside "editor"; "di" gets 0.
        return word.Length > PrefixOnlyLength && lower.Contains(word, StringComparison.Ordinal) ? 4 : 0;
    }
}
