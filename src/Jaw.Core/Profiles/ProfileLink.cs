using System.Linq;
using Jaw.Core.Objects;

namespace Jaw.Core.Profiles;

/// <summary>
/// One external https link on a profile.
/// </summary>
public sealed record ProfileLink(string Label, string Url)
{
    public const int MaxLabelLength = 32;
    public const int MaxUrlLength = 200;

    /// <summary>The host the link goes to, for showing next to its label.</summary>
    public string Host => Uri.TryCreate(Url, UriKind.Absolute, out Uri? uri) ? uri.IdnHost : "";

    /// <summary>Why a label and url can't be a link, or null when they can.</summary>
    public static string? Problem(string label, string url)
    {
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(url);

        // An empty label is refused here because the line check alone would let it through.
        if (label.Length == 0 || !UserProfile.IsPlainLine(label, MaxLabelLength))
            return $"A link's label is one line of 1-{MaxLabelLength} characters.";
        // Control and whitespace characters are refused before parsing, since Uri.TryCreate may
        // trim or escape them and the stored text would no longer match what was checked.
        if (url.Length > MaxUrlLength ||
            url.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)) ||
            !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            uri.UserInfo.Length > 0 ||
            uri.Host.Length == 0)
            return $"A link is an https:// address of at most {MaxUrlLength} characters.";
        return null;
    }
}
