using System.Formats.Cbor;
using Jaw.Core.Bots;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Protocol;

/// <summary>
/// jaw/bots/1. Searching the network for bots, and pinning some of them.
///
/// SEARCH. A request carries a query: a string, which is split on spaces,
/// commas, hashtag and slash signs, so "#fun, utility" is two words. A match
/// in the bot's name weighs in through the name score; a tag or a
/// description adds to it unless the query rests on the name alone. A bot
/// that misses any word is dropped. A response carries up to 20 profiles,
/// each one signed by its bot.
///
/// PIN. Bytes: array(2) [bot key bytes, featured bool].
/// </summary>
public static class BotMessages
{
    public const int MaxSearchResults = 20;
    public const int MaxQueryLength = 100;

    public const int MaxFeatured = 20;

    public static byte[] EncodeSearchResults(IReadOnlyCollection<BotProfile> profiles)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        // Senders and readers share the 20 limit; a longer page would be refused whole on the
        // other side.
        if (profiles.Count > MaxSearchResults)
            throw new ArgumentException("Too many results.", nameof(profiles));
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(profiles.Count);
        foreach (var profile in profiles)
            w.WriteByteString(profile.Encode());
        w.WriteEndArray();
        return w.Encode();
    }

    public static IReadOnlyList<BotProfile> DecodeSearchResults(byte[] body)
    {
        ArgumentNullException.ThrowIfNull(body);
        try
        {
            var r = RecordEncoding.NewReader(body);
            var count = RecordEncoding.ReadArrayLength(r);
            // The count is checked before the list is sized, so a hostile length cannot force a
            // large allocation.
            if (count > MaxSearchResults) throw new FormatException("Too many results.");
            var profiles = new List<BotProfile>(count);
            for (var i = 0; i < count; i++)
            {
                var encoded = r.ReadByteString();
                try
                {
                    var profile = BotProfile.Decode(encoded);
                    // Only profiles signed by their own bot reach the caller; a page may come back
                    // shorter than its count.
                    if (profile is not null && profile.VerifySignature()) profiles.Add(profile);
                    // a profile whose record will not verify is left out
                }
                catch (FormatException) { /* one bad profile does not spoil the page */ }
            }
            // The end of the array must still be read, so trailing items after the stated count
            // make the whole page malformed.
            r.ReadEndArray();
            return profiles;
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException
            or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed bot search results.", ex);
        }
    }

    /// <summary>
    /// The whole algorithm, so every caller ranks the same way. The profiles
    /// are the caller's. An empty query returns the newest profiles.
    /// </summary>
    public static IReadOnlyList<BotProfile> Search(
        IEnumerable<BotProfile> profiles, string query, int max = MaxSearchResults)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        var trimmed = (query ?? "").Trim();
        // A query over 100 characters is cut rather than refused, so words past the limit never
        // count.
        if (trimmed.Length > MaxQueryLength) trimmed = trimmed[..MaxQueryLength];
        var words = SearchMatch.Words(trimmed, ' ', ',', '#', '/');
        if (words.Length == 0)
            return [.. profiles.OrderByDescending(p => p.IssuedAt).Take(max)];
        // IsShort decides whether tags and the haystack may add to the score; when it holds, only
        // name matches count.
        var nameOnly = SearchMatch.IsShort(words);
        var scored = profiles.Select(p =>
        {
            // the haystack a word is looked for in: the description, who
            // built it, and every command (name and description alike)
            var rest = (p.Description + " " + p.Developer + " "
                        + string.Join(' ', p.Commands.Select(c => c.Name + " " + c.Description)))
                .ToLowerInvariant();
            var score = 0;
            foreach (var word in words)
            {
                // the name always counts; tags and the rest only when the
                // query does not rest on the name alone
                var h = SearchMatch.Name(p.Name, word);
                if (!nameOnly)
                    h += (p.Tags.Any(t => t == word) ? 3
                              : p.Tags.Any(t => t.Contains(word, StringComparison.Ordinal)) ? 2
                              : 0)
                         + (rest.Contains(word, StringComparison.Ordinal) ? 1 : 0);
                // Every word must hit somewhere: a single miss zeroes the profile, which the
                // filter below then drops.
                if (h == 0) return (profile: p, score: 0);
                score += h;
            }
            return (profile: p, score);
        }).Where(x => x.score > 0)
            .OrderByDescending(x => x.score)
            .ThenBy(x => x.profile.Name, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(x => x.profile.IssuedAt)
            .Take(max)
            .Select(x => x.profile);
        return [.. scored];
    }

    /// <summary>
    /// A pin: the bot's identity (its own user id) and whether it is featured.
    /// </summary>
    public sealed record Pin(UserId Bot, bool Featured);

    // array(2) [bot key bytes, featured bool]
    public static byte[] EncodePin(Pin pin)
    {
        ArgumentNullException.ThrowIfNull(pin);
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(2);
        w.WriteByteString(pin.Bot.Key.Bytes);
        w.WriteBoolean(pin.Featured);
        w.WriteEndArray();
        return w.Encode();
    }

    public static Pin DecodePin(byte[] body)
    {
        ArgumentNullException.ThrowIfNull(body);
        try
        {
            var r = RecordEncoding.NewReader(body);
            r.ReadStartArray();
            // A key of the wrong form surfaces as ArgumentException from PublicKey and is turned
            // into FormatException below.
            var bot = new UserId(new Crypto.PublicKey(r.ReadByteString()));
            var featured = r.ReadBoolean();
            r.ReadEndArray();
            return new Pin(bot, featured);
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException
            or InvalidOperationException or ArgumentException)
        { throw new FormatException("Malformed bot pin.", ex); }
    }
}
