using System.Formats.Cbor;
using Jaw.Core.Records;

namespace Jaw.Core.Links;

/// <summary>
/// The web link in a message, shown the way a chat app shows one: the site, its title, its
/// first words, and its image.
/// </summary>
/// <param name="Url">The link itself, exactly as it appeared in the message.</param>
/// <param name="SiteName">The name of the site.</param>
/// <param name="Title">The title of the page.</param>
/// <param name="Description">The first words of the page.</param>
/// <param name="Thumbnail">An image for the page. Empty if there is none.</param>
/// <param name="Width">The width of the image, in pixels; zero if not given.</param>
/// <param name="Height">The height of the image, in pixels; zero if not given.</param>
public sealed record LinkPreview(
    string Url,
    string SiteName,
    string Title,
    string Description,
    byte[] Thumbnail,
    int Width,
    int Height)
{
    /// <summary>The longest link a preview will accept; a longer one is not a link, it is a
    /// payload somebody chose.</summary>
    public const int MaxUrlLength = 1000;

    /// <summary>How much of a site's name is kept.</summary>
    public const int MaxSiteNameLength = 100;

    /// <summary>How much of a page's title is kept.</summary>
    public const int MaxTitleLength = 200;

    /// <summary>How much of a page's description is kept.</summary>
    public const int MaxDescriptionLength = 300;

    /// <summary>The most thumbnail a preview may carry. It rides in every copy of the message,
    /// so it stays small.</summary>
    public const int MaxThumbnailBytes = 8 * 1024;

    /// <summary>How many previews one message may carry.</summary>
    public const int MaxPerMessage = 3;

    /// <summary>
    /// True when this is something a receiver may show: a web link within the limits, carrying
    /// a title, a description or a thumbnail. A preview with nothing to say has no business in
    /// a message.
    /// </summary>
    public bool IsValid => Url is { Length: > 0 and <= MaxUrlLength } url
        && IsWebLink(url)
        && SiteName.Length <= MaxSiteNameLength
        && Title.Length <= MaxTitleLength
        && Description.Length <= MaxDescriptionLength
        && Thumbnail.Length <= MaxThumbnailBytes
        && Width is >= 0 and <= ThumbnailMax
        && Height is >= 0 and <= ThumbnailMax
        && (Title.Length > 0 || Description.Length > 0 || Thumbnail.Length > 0);

    /// <summary>
    /// Caps the stated image size in pixels, which is separate from the byte limit on the thumbnail
    /// itself.
    /// </summary>
    private const int ThumbnailMax = 10_000;

    /// <summary>
    /// The count limit comes first, so a list that is too long is refused before any preview is
    /// checked; the same link twice fails too.
    /// </summary>
    public static bool AreValid(IReadOnlyList<LinkPreview> previews)
        => previews.Count <= MaxPerMessage
           && previews.All(p => p.IsValid)
           && previews.Select(p => p.Url).Distinct(StringComparer.Ordinal).Count() == previews.Count;

    /// <summary>True if every preview's link appears in the message text itself, so one can
    /// never be attached to something else.</summary>
    public static bool AllAppearIn(IReadOnlyList<LinkPreview> previews, string text)
        => previews.All(p => text.Contains(p.Url, StringComparison.Ordinal));

    /// <summary>True for an absolute http or https address with a host, so a message cannot
    /// point the app at a file or any other kind of address.</summary>
    public static bool IsWebLink(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
           && uri.Host.Length > 0;

    /// <summary>Puts text on one line clipped at a character limit, without splitting a
    /// character.</summary>
    public static string Clip(string text, int max)
    {
        // Splitting on null splits on every whitespace character, so line breaks and runs of
        // spaces fold into single spaces.
        var flat = string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (flat.Length <= max) return flat;
        // One character is kept back for the ellipsis, so with max 10 the result is 9 characters
        // plus the ellipsis.
        var cut = max - 1;
        // Dropping a lone high surrogate keeps a pair from being cut in half.
        if (char.IsHighSurrogate(flat[cut - 1])) cut--;
        return flat[..cut] + "…";
    }

    /// <summary>
    /// Writes seven fields per preview, in the exact order ReadList reads them back.
    /// </summary>
    public static void WriteList(CborWriter w, IReadOnlyList<LinkPreview> previews)
    {
        ArgumentNullException.ThrowIfNull(w);
        w.WriteStartArray(previews.Count);
        foreach (var p in previews)
        {
            w.WriteStartArray(7);
            w.WriteTextString(p.Url);
            w.WriteTextString(p.SiteName);
            w.WriteTextString(p.Title);
            w.WriteTextString(p.Description);
            w.WriteByteString(p.Thumbnail);
            w.WriteInt32(p.Width);
            w.WriteInt32(p.Height);
            w.WriteEndArray();
        }
        w.WriteEndArray();
    }

    public static IReadOnlyList<LinkPreview> ReadList(CborReader r)
    {
        ArgumentNullException.ThrowIfNull(r);
        var count = RecordEncoding.ReadArrayLength(r);
        // The count is refused before the array is allocated, so a forged length cannot make a
        // large allocation.
        if (count > MaxPerMessage) throw new FormatException("Too many link previews.");
        var previews = new LinkPreview[count];
        for (int i = 0; i < count; i++)
        {
            r.ReadStartArray();
            // Only the shape is read here; limits and the web-link rule are left to IsValid and
            // AreValid.
            previews[i] = new LinkPreview(
                r.ReadTextString(),
                r.ReadTextString(),
                r.ReadTextString(),
                r.ReadTextString(),
                r.ReadByteString(),
                r.ReadInt32(),
                r.ReadInt32());
            r.ReadEndArray();
        }
        r.ReadEndArray();
        return previews;
    }
}
