using System.Text;
using System.Text.RegularExpressions;
using Jaw.Core.Identity;
using Jaw.Core.Messaging;

namespace Jaw.Client.UI.Shell;

/// <summary>A room member a mention can target: their id, and the name to show while composing.</summary>
public sealed record MentionCandidate(UserId User, string Name)
{
    public string Fingerprint => User.Key.Fingerprint();
}

/// <summary>
/// The `@name` being typed in the composer, and the mechanics of choosing and sending one.
/// <para>
/// A mention is visually a name, but on the wire it is the tag <see cref="T:Jaw.Core.Messaging.Mentions"/> produces —
/// so the composer keeps a map from the name it shows back to the identity it stands for, and
/// <see cref="Encode"/> turns the former into the latter only when the message is about to leave.
/// </para>
/// </summary>
public sealed partial class MentionDraft
{
    /// <summary>How many suggestions to show at once.</summary>
    public const int MaxSuggestions = 8;

    /// <summary>
    /// The text of a mention being typed at the end of the draft (without the `@`), or `null`.
    /// <para>"@" alone counts — the picker opens the moment you type it, not when you finish a name.</para>
    /// </summary>
    public static string? Typing(string draft) => Trailing().Match(draft ?? "") is { Success: true } m ? m.Groups[1].Value : null;

    /// <summary>
    /// The people to offer for the mention being typed: by name — case-insensitive, a prefix of the name or of one of its
    /// words. An empty query offers everyone. Names starting with the query come first, then alphabetical order.
    /// </summary>
    public static IReadOnlyList<MentionCandidate> Suggest(string draft, IEnumerable<MentionCandidate> people, UserId me)
    {
        var typed = Typing(draft);
        // No "@" being typed means no suggestion list at all, not an empty query.
        if (typed is null) return Array.Empty<MentionCandidate>();

        return people
            .Where(p => p.User != me && p.Name.Length > 0 && Matches(p.Name, typed))
            .OrderBy(p => p.Name.StartsWith(typed, StringComparison.OrdinalIgnoreCase) ? 0 : 1)   // a name that starts with what you typed comes first
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Take(MaxSuggestions)
            .ToList();
    }

    /// <summary>
    /// The draft with the mention being typed replaced by the chosen person's name (and a trailing space),
    /// recording what that name stands for so <see cref="Encode"/> can turn it into a real mention on send.
    /// </summary>
    public string Pick(string draft, MentionCandidate person)
    {
        ArgumentNullException.ThrowIfNull(person);
        // A null draft is read as empty; then the prefix is "@" alone.
        var m = Trailing().Match(draft ?? "");
        // With no "@" being typed, a space is added only when the draft ends in a non-space, so
        // the mention starts a new word and Typing would match it.
        var prefix = m.Success ? draft![..m.Groups[1].Index] : draft + (draft is { Length: > 0 } d && !char.IsWhiteSpace(d[^1]) ? " @" : "@");
        return prefix + Remember(person) + " ";
    }

    /// <summary>
    /// The composer text with every recorded "@name" turned back into what it stands for: the mention tag
    /// <see cref="T:Jaw.Core.Messaging.Mentions"/> makes for that person.
    /// <para>
    /// A name with nobody recorded behind it — one typed by hand, say — goes out as the plain text it is.
    /// </para>
    /// </summary>
    public string Encode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Ordinal keys are tried longest first: with "ann" and "ann marie" both recorded, "@ann
        // marie" must be replaced whole before "@ann" eats its start.
        foreach (var (name, user) in _picked.OrderByDescending(p => p.Key.Length))   // longest first, so "ann marie" wins over "ann"
            text = ReplaceWhole(text, "@" + name, Mentions.Tag(user));
        return text;
    }

    /// <summary>
    /// A message's text with its mentions made editable again: each mention becomes "@" and its name,
    /// recorded as already made (so any re-send encodes them back the same way).
    /// </summary>
    /// <param name="nameOf">The name to show for a user the message names, or <see langword="null"/> to use their fingerprint.</param>
    public string Decode(string text, Func<UserId, string?> nameOf)
    {
        ArgumentNullException.ThrowIfNull(nameOf);
        var sb = new StringBuilder();
        foreach (var part in Mentions.Split(text))
        {
            if (part.User is { } user)
            {
                // Remember under exactly what the editor will show for it, so re-sending this draft yields the same mention back.
                sb.Append('@').Append(Remember(new MentionCandidate(user, nameOf(user) ?? "")));
            }
            else sb.Append(part.Text);
        }
        return sb.ToString();
    }

    /// <summary>Forgets what the names stand for — a fresh draft, or the send it was for.</summary>
    public void Clear() => _picked.Clear();

    /// <summary>
    /// Records what "@name" stands for and returns the name to use in its place. A person with no name goes by their
    /// fingerprint; when two people share a name, the fingerprint is added to keep them apart.
    /// </summary>
    private string Remember(MentionCandidate person)
    {
        var name = person.Name.Length > 0 ? person.Name : person.Fingerprint;
        // A second person with a name already taken is keyed "name (fingerprint)"; re-picking the
        // same person reuses the plain name instead of adding a suffix.
        var key = _picked.TryGetValue(name, out var other) && other != person.User ? $"{name} ({person.Fingerprint})" : name;
        _picked[key] = person.User;
        return key;
    }

    /// <summary>
    /// Whether a name matches a query: an empty query matches everyone; otherwise any
    /// whole word of the name starts with the query, or the name starts with it — case-insensitive.
    /// </summary>
    private static bool Matches(string name, string typed) =>
        typed.Length == 0 || name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(w => w.StartsWith(typed, StringComparison.OrdinalIgnoreCase)) ||
        name.StartsWith(typed, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// <paramref name="text"/> with every whole-word occurrence of <paramref name="find"/> (case-sensitive) replaced by
    /// <paramref name="with"/> — "@ann" inside "@annex" doesn't count; that's read as the mention "@annex" it may be.
    /// </summary>
    private static string ReplaceWhole(string text, string find, string with)
    {
        int i = 0;
        var sb = new StringBuilder();
        while (true)
        {
            var hit = text.IndexOf(find, i, StringComparison.Ordinal);
            if (hit < 0) break;
            var after = hit + find.Length;
            // The hit counts only when followed by the end or by a character that is not a letter,
            // digit or underscore; "@ann" in "@ann." still counts.
            var whole = after == text.Length || !(char.IsLetterOrDigit(text[after]) || text[after] == '_');
            // A partial hit is copied through unchanged and the search resumes past it, so each
            // character is scanned once and replacement text is never searched again.
            sb.Append(text, i, hit - i).Append(whole ? with : find);
            i = after;
        }
        return sb.Append(text, i, text.Length - i).ToString();
    }

    /// <summary>The in-progress `@…` at the end of the draft: the "@" preceded by start-or-space, then at most 32 characters with no spaces, angle brackets or @.</summary>
    [GeneratedRegex(@"(?:^|\s)@([^\s@<>]{0,32})$", RegexOptions.CultureInvariant)]
    private static partial Regex Trailing();

    /// <summary>
    /// Ordinal, so "Ann" and "ann" are separate keys, matching the case-sensitive search in
    /// ReplaceWhole.
    /// </summary>
    private readonly Dictionary<string, UserId> _picked = new(StringComparer.Ordinal);
}
