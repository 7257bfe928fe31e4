namespace Jaw.Client.UI.Links;

/// <summary>
/// Sites whose pages are players, recognised by address: their oEmbed endpoint gives the
/// title, and for YouTube the thumbnail is at a fixed address.
/// </summary>
public static class KnownEmbeds
{
    /// <summary>A recognised link: its kind, where its oEmbed answer is, the site's name and,
    /// when known from the address alone, its thumbnail.</summary>
    public sealed record Embed(EmbedKind Kind, string InfoUrl, string SiteName, string? ThumbnailUrl);

    private static readonly string[] SpotifyKinds = ["track", "album", "playlist", "episode", "show", "artist"];

    /// <summary>The embed for a link, or null when it isn't a player page of a known site.</summary>
    public static Embed? Recognise(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http")) return null;
        var host = uri.Host.ToLowerInvariant();
        var path = uri.AbsolutePath.Trim('/').Split('/');
        var escaped = Uri.EscapeDataString(url);
        switch (host)
        {
            case "youtu.be":
                return YouTube(path[0], escaped);
            case "youtube.com" or "www.youtube.com" or "m.youtube.com":
                var id = path[0] == "watch" ? Query(uri, "v") : path is [("shorts" or "embed" or "live"), var rest, ..] ? rest : null;
                return YouTube(id, escaped);
            case "vimeo.com" or "www.vimeo.com":
                return path.Length >= 1 && path[^1].Length > 0 && path[^1].All(char.IsAsciiDigit)
                    ? new Embed(EmbedKind.Vimeo, "https://vimeo.com/api/oembed.json?url=" + escaped, "Vimeo", null)
                    : null;
            case "open.spotify.com":
                return path is [var kind, { Length: > 0 }, ..] && SpotifyKinds.Contains(kind)
                    ? new Embed(EmbedKind.Spotify, "https://open.spotify.com/oembed?url=" + escaped, "Spotify", null)
                    : null;
            default:
                return null;
        }
    }

    private static Embed? YouTube(string? id, string escaped) =>
        // Video ids are 11 characters of letters, digits, '-' and '_'.
        id is { Length: 11 } && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            ? new Embed(EmbedKind.YouTube, "https://www.youtube.com/oembed?format=json&url=" + escaped, "YouTube",
                $"https://i.ytimg.com/vi/{id}/hqdefault.jpg")
            : null;

    private static string? Query(Uri uri, string name)
    {
        foreach (var pair in uri.Query.TrimStart('?').Split('&'))
        {
            var at = pair.IndexOf('=');
            if (at > 0 && pair[..at] == name) return Uri.UnescapeDataString(pair[(at + 1)..]);
        }
        return null;
    }
}
