using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net;

namespace Jaw.Client.UI.Links;

/// <summary>The title, description and one image of a page on the open internet — what a link
/// preview card needs and nothing else.
///
/// Deliberately not the dated Open Graph spec: the real world publishes <c>property</c>,
/// <c>name</c> and <c>itemprop</c> interchangeably, and a generator that looks only at the formally
/// correct spelling shows most sites as blank cards.</summary>
public sealed partial record PageMetadata(string SiteName, string Title, string Description, string ImageUrl)
{
    /// <summary>Large enough that a card shows a whole article, far short of what a hostile page
    /// would use to make us burn CPU. <c>&lt;head&gt;</c> precedes everything we read, so stopping
    /// there already keeps our own parse well under this cap.</summary>
    public const int MaxHtmlBytes = 512 * 1024;

    /// <summary>Read <c>&lt;head&gt;</c> into a bag of tag to content: a later tag of the same name
    /// is ignored, because the real <c>og:image</c> always comes before whatever a template might
    /// append.</summary>
    public static PageMetadata FromHtml(string html, Uri page)
    {
        ArgumentNullException.ThrowIfNull(html);
        ArgumentNullException.ThrowIfNull(page);
        // The cap counts characters of the string, so a </head> past it is never seen.
        var head = html.Length > MaxHtmlBytes ? html[..MaxHtmlBytes] : html;
        var end = head.IndexOf("</head", StringComparison.OrdinalIgnoreCase);
        // With no </head>, or one at index 0, the whole capped text is scanned.
        head = end > 0 ? head[..end] : head;

        // Keys compare case-insensitively, so OG:Title and og:title are one key and the first read
        // wins.
        var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (Match meta in MetaTags().Matches(head))
            {
                string? attribute = null, content = null;
                foreach (Match pair in Attributes().Matches(meta.Value))
                {
                    string attribute_name = pair.Groups["name"].Value.ToLowerInvariant();
                    string value = pair.Groups["dq"].Success ? pair.Groups["dq"].Value
                        : pair.Groups["sq"].Success ? pair.Groups["sq"].Value : pair.Groups["bare"].Value;
                    // Within one tag the first of property, name or itemprop names it, while a
                    // later content attribute replaces an earlier one.
                    if (attribute_name is "property" or "name" or "itemprop") attribute ??= value.Trim();
                    else if (attribute_name == "content") content = value;
                }
                // A tag with empty content still takes its key, and Pick then treats that key as
                // blank.
                if (attribute is { Length: > 0 } && content is not null)
                                    tags.TryAdd(attribute, WebUtility.HtmlDecode(content).Trim());
            }
        }
        catch (RegexMatchTimeoutException) { /* a hostile head never gets past the timeout; whatever
            was read before then still makes up a card */ }

        var title = Pick(tags, "og:title", "twitter:title");
        if (title.Length == 0)
        {
            try
            {
                // The title lives in THIS head, so the regex timeout only has to cover the head.
                var match = TitleTag().Match(head);
                // A title holding '<' or longer than 2000 characters does not match and stays
                // empty.
                title = match.Success ? WebUtility.HtmlDecode(match.Groups["t"].Value).Trim() : "";
            }
            catch (RegexMatchTimeoutException) { title = ""; }
        }
        // og:image:secure_url before og:image: it is the HTTPS address a preview card is actually
        // meant to show. The scheme allowlist below still vetoes any unsafe address, so this only
        // decides which one is tried first, never what may pass.
        var image = Pick(tags, "og:image:secure_url", "og:image", "og:image:url", "twitter:image", "twitter:image:src", "image");
        // ImageUrl is null when no candidate gives an http or https address.
        return new PageMetadata(
            Pick(tags, "og:site_name", "application-name"),
            title,
            Pick(tags, "og:description", "twitter:description", "description"),
            Resolve(page, image));
    }

    /// <summary>An oEmbed response, which many video hosts and news sites publish in place of
    /// Open Graph. Only the fields a card shows.</summary>
    public static PageMetadata? FromOEmbed(string json, Uri source)
    {
        ArgumentNullException.ThrowIfNull(source);
        try
        {
            // Nesting deeper than 16 levels throws JsonException and so yields null, like any
            // malformed reply.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
            // A missing or non-string property reads as "", so a numeric title never throws.
            string Text(string name) => doc.RootElement.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // author_name fills the description slot, and a relative thumbnail resolves against
            // source.
            return new PageMetadata(Text("provider_name"), Text("title"), Text("author_name"), Resolve(source, Text("thumbnail_url")));
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The address may arrive as a path, a protocol-relative one or an absolute foreign one:
    /// every one points at a third server, so reject anything but https (and http for the sites that
    /// still serve one). <c>javascript:</c> and <c>data:</c> never get through.</summary>
    private static string? Resolve(Uri page, string address)
    {
        if (address.Length <= 0 || !Uri.TryCreate(page, address, out var resolved) ||
            resolved.Scheme != Uri.UriSchemeHttps && resolved.Scheme != Uri.UriSchemeHttp) return null;
        return resolved.AbsoluteUri;
    }

    /// <summary>
    /// Capping a tag at 2000 characters bounds each attempt, and a longer tag is skipped.
    /// </summary>
    [GeneratedRegex(@"<meta\b[^>]{0,2000}>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex MetaTags();
    [GeneratedRegex(@"(?<name>[a-zA-Z_:-]+)\s*=\s*(?:""(?<dq>[^""]*)""|'(?<sq>[^']*)'|(?<bare>[^\s""'>]+))", RegexOptions.CultureInvariant, 500)]
    private static partial Regex Attributes();
    [GeneratedRegex(@"<title\b[^>]{0,200}>(?<t>[^<]{0,2000})</title>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex TitleTag();

    /// <summary>The first non-blank of the tags, in the order a card prefers them.</summary>
    private static string Pick(Dictionary<string, string> tags, params string[] keys) =>
        keys.Select(k => tags.GetValueOrDefault(k)).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
}
