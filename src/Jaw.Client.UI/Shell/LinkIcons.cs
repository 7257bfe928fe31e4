namespace Jaw.Client.UI.Shell;

/// <summary>
/// The 24×24 glyph a profile link is shown with, by what kind of site it points at: video,
/// code, music or mail. Any other address gets no path (the globe) and its host as its name.
/// </summary>
public static class LinkIcons
{
    /// <summary>An SVG path filled with the text colour, and the name read out for it.</summary>
    public sealed record Icon(string Path, string Name);

    // A play mark cut out of a rounded screen.
    private const string Video = "M4 5h16a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V7a2 2 0 0 1 2-2zM10 9v6l5-3z";
    // Angle brackets.
    private const string Code = "M8.6 6.6 3.2 12l5.4 5.4 1.4-1.4L6 12l4-4zM15.4 6.6 14 8l4 4-4 4 1.4 1.4 5.4-5.4z";
    // Two joined notes.
    private const string Music = "M9 5.5 20 3v12.5a3 3 0 1 1-2-2.83V6.4l-7 1.4v9.7a3 3 0 1 1-2-2.83z";
    // An envelope with its flap.
    private const string Mail = "M3 5h18a1 1 0 0 1 1 1v12a1 1 0 0 1-1 1H3a1 1 0 0 1-1-1V6a1 1 0 0 1 1-1zm1 3.2V17h16V8.2l-8 5.3z";

    private static readonly Dictionary<string, Icon> Sites = new(StringComparer.OrdinalIgnoreCase)
    {
        ["youtube.com"] = new(Video, "YouTube"),
        ["youtu.be"] = new(Video, "YouTube"),
        ["vimeo.com"] = new(Video, "Vimeo"),
        ["twitch.tv"] = new(Video, "Twitch"),
        ["github.com"] = new(Code, "GitHub"),
        ["gitlab.com"] = new(Code, "GitLab"),
        ["codeberg.org"] = new(Code, "Codeberg"),
        ["open.spotify.com"] = new(Music, "Spotify"),
        ["soundcloud.com"] = new(Music, "SoundCloud"),
        ["bandcamp.com"] = new(Music, "Bandcamp"),
    };

    public static Icon For(string? url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)) return new("", "Link");
        if (uri.Scheme == Uri.UriSchemeMailto) return new(Mail, "Email");
        var host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
        // A subdomain of a known site (someone.bandcamp.com) is that site.
        foreach (var (site, icon) in Sites)
            if (host.Equals(site, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + site, StringComparison.OrdinalIgnoreCase))
                return icon;
        return new("", host.Length > 0 ? host : "Link");
    }
}
