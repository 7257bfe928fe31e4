using System.Text.RegularExpressions;
using Jaw.Core.Identity;

namespace Jaw.Core.Messaging;

/// <summary>
/// What an inline mention looks like inside message text. A user is still a long key, so the
/// tag is the key itself behind a sigil that cannot occur in one.
/// </summary>
public static partial class Mentions
{
    /// <summary>How many mentions one message may carry.</summary>
    public const int MaxPerMessage = 20;

    /// <summary>
    /// The tag spells the key exactly as UserId prints it, so Split can match it again character
    /// for character.
    /// </summary>
    public static string Tag(UserId user)
    {
        ArgumentNullException.ThrowIfNull(user);
        return $"<@{user}>";
    }

    /// <summary>Who the text names, first mention first, each once. Anyone may print a tag.</summary>
    public static IReadOnlyList<UserId> Find(string text)
    {
        // A list keeps first-mention order; with at most MaxPerMessage users the linear Contains
        // check stays cheap.
        var found = new List<UserId>();
        foreach (var part in Split(text))
            if (part.User is { } user && !found.Contains(user)) found.Add(user);
        return found;
    }

    /// <summary>True if the text names this user. This is what a message highlights.</summary>
    public static bool Includes(string text, UserId user)
        => Find(text).Contains(user);

    /// <summary>
    /// The text in order: plain text and mentions taken apart, so a client can draw each one.
    /// Only a mention that names a user is broken out; a key that names no one stays text, and
    /// so does any mention past <see cref="MaxPerMessage"/>.
    /// </summary>
    public static IReadOnlyList<MentionPart> Split(string text)
    {
        // Null is treated as empty text, which yields no parts at all.
        text ??= "";
        var parts = new List<MentionPart>();
        var plain = 0;
        var mentioned = 0;
        foreach (Match match in Tags().Matches(text))
        {
            // Only mentions that name a user count toward the limit, so a run of bad keys cannot
            // push a real mention past it.
            if (mentioned == MaxPerMessage) break;
            // A well-shaped tag whose key fails to parse is skipped here and ends up inside the
            // next plain part.
            if (!TryParse(match.Groups[1].Value, out var user)) continue;

            // A tag at the very start or right after another tag adds no empty plain part between
            // them.
            if (match.Index > plain)
                parts.Add(new MentionPart(text[plain..match.Index], null));
            parts.Add(new MentionPart(match.Value, user));
            mentioned++;
            // Plain text resumes after this tag, so the parts joined in order give back the whole
            // text.
            plain = match.Index + match.Length;
        }
        // Text after the last mention, or all of it when nothing matched, becomes the final part.
        if (plain < text.Length)
            parts.Add(new MentionPart(text[plain..], null));
        return parts;
    }

    private static bool TryParse(string text, out UserId user)
    {
        try
        {
            // A key that parses but prints differently is rejected by the check below.
            user = UserId.Parse(text);
            // One spelling means one key, so a tag and its key match and never both show up.
            return user.ToString() == text;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            user = null!;
            return false;
        }
    }

    /// <summary>
    /// Fifty-two characters of lowercase a to z and 2 to 7; uppercase or other lengths never match
    /// and stay plain text.
    /// </summary>
    [GeneratedRegex("<@([a-z2-7]{52})>", RegexOptions.CultureInvariant)]
    private static partial Regex Tags();
}
