/*
 * Encodes and decodes the CBOR bodies of directory messages, and ranks adverts against a free-text
 * query. The messages are a search query, lists of adverts, lists of node keys, listing changes,
 * feature changes and featured lists. Each encoder writes through a RecordEncoding writer and caps
 * list lengths. Each decoder runs inside Read, which rejects trailing bytes and turns CBOR,
 * overflow, invalid-operation and argument errors into FormatException. The featured list nests a
 * complete advert-list encoding as one CBOR value, so DecodeFeatured reuses DecodeAdverts on that
 * value.
 */
using System.Collections.Generic;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;

namespace Jaw.Core.NodeApps;

/// <summary>Directory messages: queries, advert lists, node lists, listing and featured changes.</summary>
public static class AdvertMessages
{
    /// <summary>
    /// Caps shared by both sides: encoders silently cut a longer query or list to these sizes,
    /// while decoders reject a longer one with FormatException.
    /// </summary>
    public const int MaxQueryLength = 100;
    public const int MaxResults = 50;
    public const int MaxForwarders = 64;
    public const int MaxFeatured = 50;

    public static byte[] EncodeQuery(string query)
    {
        ArgumentNullException.ThrowIfNull(query);
        var writer = RecordEncoding.NewWriter();
        // A query over 100 UTF-16 units is cut to 100, or to 99 when unit 100 is a high surrogate,
        // so a surrogate pair is never split; a 150-unit query whose 100th unit starts an emoji
        // becomes 99 units.
        writer.WriteTextString(query.Length <= MaxQueryLength ? query : query[..(char.IsHighSurrogate(query[MaxQueryLength - 1]) ? MaxQueryLength - 1 : MaxQueryLength)]);
        return writer.Encode();
    }
    public static string DecodeQuery(byte[] body) => Read(body, r =>
    {
        var text = r.ReadTextString();
        // The decoder does not truncate: anything over the cap fails the whole message.
        if (text.Length > MaxQueryLength) throw new FormatException("Query too long.");
        return text;
    });

    public static byte[] EncodeAdverts(IReadOnlyList<NodeAppAdvert> adverts)
    {
        ArgumentNullException.ThrowIfNull(adverts);
        var writer = RecordEncoding.NewWriter();
        // Only the first MaxResults adverts in list order are sent; the rest are dropped without
        // error.
        var send = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(adverts, MaxResults));
        writer.WriteStartArray(send.Count);
        // Each advert travels as its own byte string, so the decoder can discard a bad one without
        // losing its place in the array.
        foreach (var advert in send) writer.WriteByteString(advert.Encode());
        writer.WriteEndArray();
        return writer.Encode();
    }
    public static IReadOnlyList<NodeAppAdvert> DecodeAdverts(byte[] body) => Read(body, r =>
    {
        var count = RecordEncoding.ReadArrayLength(r);
        // The count is checked before it sizes the list, so a huge declared length cannot force a
        // large allocation.
        if (count > MaxResults) throw new FormatException("Too many adverts.");
        var found = new List<NodeAppAdvert>(count);
        for (var i = 0; i < count; i++)
        {
            var bytes = r.ReadByteString();
            // The byte string is already consumed before decoding, so a malformed advert is
            // skipped and the reader stays aligned on the next element.
            try
            {
                var advert = NodeAppAdvert.Decode(bytes);
                // Adverts that decode to null or fail verification are left out, so the returned
                // list can be shorter than the declared count.
                if (advert is not null && advert.VerifySignature()) found.Add(advert);
            }
            catch (FormatException) { }
        }
        r.ReadEndArray();
        return found;
    });

    public static byte[] EncodeNodes(IReadOnlyList<NodeId> nodes)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        var writer = RecordEncoding.NewWriter();
        var send = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(nodes, MaxForwarders));
        writer.WriteStartArray(send.Count);
        foreach (var node in send) writer.WriteByteString(node.Key.Bytes);
        writer.WriteEndArray();
        return writer.Encode();
    }
    public static IReadOnlyList<NodeId> DecodeNodes(byte[] body) => Read(body, r =>
    {
        var count = RecordEncoding.ReadArrayLength(r);
        if (count > MaxForwarders) throw new FormatException("Too many nodes.");
        var found = new List<NodeId>(count);
        // Unlike adverts, entries here are not caught one by one, so an error on any key fails the
        // whole message through Read.
        for (var i = 0; i < count; i++) found.Add(new NodeId(new PublicKey(r.ReadByteString())));
        r.ReadEndArray();
        return found;
    });

    /// <summary>A listing change for an app, with its handle when it has one.</summary>
    public static byte[] EncodeListed(PublicKey app, bool listed, string? appId = null)
    {
        ArgumentNullException.ThrowIfNull(app);
        // An empty handle is treated as absent: the change is sent as a two-element array and
        // decodes with a null AppId.
        var hasAppId = !string.IsNullOrEmpty(appId);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(hasAppId ? 3 : 2);
        writer.WriteByteString(app.Bytes);
        writer.WriteBoolean(listed);
        if (hasAppId) writer.WriteTextString(appId!);
        writer.WriteEndArray();
        return writer.Encode();
    }

    public static (PublicKey App, bool Listed, string? AppId) DecodeListed(byte[] body) => Read(body, r =>
    {
        var count = RecordEncoding.ReadArrayLength(r);
        if (count is not (2 or 3)) throw new FormatException("Bad listing change.");
        var app = new PublicKey(r.ReadByteString());
        var listed = r.ReadBoolean();
        var appId = count == 3 ? r.ReadTextString() : null;
        // This 128-character cap on the handle is applied only when decoding.
        if (appId is not null && appId.Length > 128) throw new FormatException("AppID too long.");
        r.ReadEndArray();
        return (app, listed, appId);
    });

    /// <summary>Search for a free text: every word must match the name or handle,
    /// or (unless the words are short) the description. Best matches first, then
    /// newest adverts.</summary>
    public static IReadOnlyList<NodeAppAdvert> Search(IEnumerable<NodeAppAdvert> adverts, string query, int max = MaxResults)
    {
        ArgumentNullException.ThrowIfNull(adverts);
        // A null or blank query yields no words and so an empty result.
        var text = (query ?? "").Trim();
        if (text.Length > MaxQueryLength) text = text[..MaxQueryLength];
        text = text.Replace("nodeapp://", "", StringComparison.OrdinalIgnoreCase).TrimStart('@');
        var words = SearchMatch.Words(text, ' ', ',', '/');
        if (words.Length == 0) return [];
        // When SearchMatch.IsShort judges the words short, descriptions are ignored and only name
        // and handle can match.
        var nameOnly = SearchMatch.IsShort(words);
        return [.. System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(System.Linq.Enumerable.ThenByDescending(System.Linq.Enumerable.OrderByDescending(
            System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(adverts,
                a =>
                {
                    // The description is lowercased and compared ordinally, so its matching is
                    // case-insensitive only as far as the words from SearchMatch.Words are
                    // lower-case.
                    var description = a.Description.ToLowerInvariant();
                    var total = 0;
                    foreach (var word in words)
                    {
                        // Each word scores its best name or handle match, plus one if it occurs in
                        // the description; a word scoring zero rejects the advert, so all words
                        // must match. Word scores of 3 and 1 give a total of 4.
                        var score = Math.Max(SearchMatch.Name(a.Name, word),
                            a.AppId.Length > 0 ? SearchMatch.Name(a.AppId, word) : 0);
                        if (!nameOnly && description.Contains(word, StringComparison.Ordinal)) score++;
                        if (score == 0) return (Advert: a, Score: 0);
                        total += score;
                    }
                    return (Advert: a, Score: total);
                }),
                r => r.Score > 0),
            r => r.Score), r => r.Advert.IssuedAt), max), r => r.Advert)];
    }

    public static byte[] EncodeFeature(PublicKey app, bool featured)
    {
        ArgumentNullException.ThrowIfNull(app);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(2);
        writer.WriteByteString(app.Bytes);
        writer.WriteBoolean(featured);
        writer.WriteEndArray();
        return writer.Encode();
    }
    public static (PublicKey App, bool Featured) DecodeFeature(byte[] body) => Read(body, r =>
    {
        if (RecordEncoding.ReadArrayLength(r) != 2) throw new FormatException("Bad feature change.");
        var app = new PublicKey(r.ReadByteString());
        var featured = r.ReadBoolean();
        r.ReadEndArray();
        return (app, featured);
    });

    public static byte[] EncodeFeatured(bool youAreOwner, IReadOnlyList<NodeAppAdvert> adverts)
    {
        ArgumentNullException.ThrowIfNull(adverts);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(2);
        writer.WriteBoolean(youAreOwner);
        // The advert list is embedded as a raw CBOR item, not wrapped in a byte string, and is
        // read back with ReadEncodedValue.
        writer.WriteEncodedValue(EncodeAdverts(adverts));
        writer.WriteEndArray();
        return writer.Encode();
    }
    public static (bool YouAreOwner, IReadOnlyList<NodeAppAdvert> Adverts) DecodeFeatured(byte[] body) => Read(body, r =>
    {
        if (RecordEncoding.ReadArrayLength(r) != 2) throw new FormatException("Bad featured list.");
        var youAreOwner = r.ReadBoolean();
        var adverts = DecodeAdverts(r.ReadEncodedValue().ToArray());
        r.ReadEndArray();
        return (youAreOwner, adverts);
    });

    private static T Read<T>(byte[] body, System.Func<System.Formats.Cbor.CborReader, T> read)
    {
        ArgumentNullException.ThrowIfNull(body);
        try
        {
            var reader = RecordEncoding.NewReader(body);
            var value = read(reader);
            // Extra bytes after the expected value make the message invalid rather than being
            // ignored.
            if (reader.BytesRemaining != 0) throw new FormatException("Trailing bytes.");
            return value;
        }
        catch (Exception exception) when (exception is System.Formats.Cbor.CborContentException
            or InvalidOperationException or OverflowException or ArgumentException)
        {
            throw new FormatException("Malformed message.", exception);
        }
    }
}
