namespace Jaw.Core.Rooms;

/// <summary>Normalization of user-chosen room tags (topics), for open discovery.</summary>
public static class RoomTags
{
    public const int MaxTags = 8;
    public const int MaxTagLength = 24;
    public const int MaxDescriptionLength = 1000;

    /// <summary>
    /// Splits an input string (commas/semicolons/newlines/'#') into clean tags:
    /// lowercase, spaces folded to '-', ASCII alnum and '-' only, deduplicated,
    /// at most <see cref="MaxTags"/>.
    /// </summary>
    public static IReadOnlyList<string> Parse(string text)
    {
        // A null input is treated as empty, so the result is an empty list rather than an
        // exception.
        var parts = (text ?? "").Split([',', '#', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var result = new List<string>();
        foreach (var part in parts.Select(Normalize))
        {
            if (part.Length == 0) continue;
            // Truncating can leave a trailing '-'; AreValid still accepts it, since '-' is allowed
            // anywhere.
            var tag = part.Length > MaxTagLength ? part[..MaxTagLength] : part;
            // Duplicates are checked after truncation, so two long tags that share their first 24
            // characters count as one.
            if (result.Contains(tag)) continue;
            result.Add(tag);
            // Input beyond the eighth distinct tag is ignored.
            if (result.Count == MaxTags) break;
        }
        return result;
    }

    private static string Normalize(string input)
    {
        // Spaces become '-' before filtering, so "Rust Lang" yields "rust-lang" instead of
        // "rustlang".
        var chars = input.ToLowerInvariant().Replace(' ', '-')
            .Where(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-');
        // Trimming after filtering also removes dashes left at the edges once other characters are
        // dropped, e.g. "#-c++-" gives "c".
        return new string(chars.ToArray()).Trim('-');
    }

    /// <summary>True when the tags are distinct, within the count and length limits, and use only allowed characters.</summary>
    public static bool AreValid(IReadOnlyList<string> tags)
        => tags.Count <= MaxTags && tags.Distinct().Count() == tags.Count &&
           tags.All(t => t.Length is > 0 and <= MaxTagLength &&
                         t.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-'));
}
