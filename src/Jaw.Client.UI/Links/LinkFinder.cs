using Jaw.Core.Links;

namespace Jaw.Client.UI.Links;

/// <summary>
/// The web links in a message's text that get preview cards: whitespace-separated words that
/// start with http:// or https://, less the punctuation a sentence puts after a link, in the
/// order they're written, each once, at most <see cref="LinkPreview.MaxPerMessage"/>.
/// </summary>
public static class LinkFinder
{
    // Closing punctuation around a link belongs to the sentence, not the address.
    private static readonly char[] Trailing = ['.', ',', ';', ':', '!', '?', ')', ']', '}', '>', '"', '\''];
    private static readonly char[] Leading = ['(', '[', '{', '<', '"', '\''];

    public static IReadOnlyList<string> ForPreview(string? text)
    {
        if (string.IsNullOrEmpty(text)) return [];
        var links = new List<string>();
        foreach (var word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var url = word.TrimStart(Leading).TrimEnd(Trailing);
            // Every link found is a piece of the text itself, so a card is never tied to
            // something the text doesn't say (LinkPreview.AllAppearIn).
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) continue;
            if (url.Length > LinkPreview.MaxUrlLength || !LinkPreview.IsWebLink(url) || links.Contains(url)) continue;
            links.Add(url);
            if (links.Count == LinkPreview.MaxPerMessage) break;
        }
        return links;
    }
}
