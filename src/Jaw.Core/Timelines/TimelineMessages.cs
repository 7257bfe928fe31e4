using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Timelines;

/// <summary>
/// How everything on a timeline travels between relatives.
/// </summary>
/// <remarks>
/// <para>
/// Posts carry their own signatures, so a timeline needs no session. The
/// exchange is a summary of what one side holds for an author, a want, and
/// the items the other side lacks.
/// </para>
/// <para>
/// Every list that comes off the wire is checked against its limit, and a
/// post or like that does not open or does not verify is dropped rather than
/// made an error.
/// </para>
/// </remarks>
public static class TimelineMessages
{
    /// <summary>The most posts one answer carries.</summary>
    public const int MaxPostsPerAnswer = 100;

    /// <summary>The most accounts a timeline serves to follow.</summary>
    public const int MaxFollows = 500;

    /// <summary>The most words one search is sent as.</summary>
    public const int MaxWords = 10;

    /// <summary>The longest a searched word may be.</summary>
    public const int MaxWordLength = 32;

    /// <summary>The most accounts one answer offers to follow from.</summary>
    public const int MaxPeople = 50;

    /// <summary>The most accounts one post's likes are shown as.</summary>
    public const int MaxLikers = 50;

    /// <summary>The most posts or accounts one list carries.</summary>
    public const int MaxListed = 200;

    /// <summary>The most entries one summary or one want holds.</summary>
    public const int MaxSummary = 1000;

    /// <summary>The most entries one answer carries.</summary>
    public const int MaxItems = 400;

    /// <summary>
    /// Packs a publish.
    /// </summary>
    public static byte[] Encode(Publish publish)
    {
        ArgumentNullException.ThrowIfNull(publish);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(2);
        writer.WriteByteString(publish.Entry.Encode());
        WriteOptionalBytes(writer, publish.Image);
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// Opens a publish.
    /// </summary>
    public static Publish DecodePublish(byte[] body) => Read(body, static reader =>
    {
        Expect(reader, 2);
        // The entry in a publish is opened but not verified here, unlike the entries in pages,
        // threads and items.
        var entry = TimelineEntry.Decode(reader.ReadByteString());
        // A picture with a publish may be absent or up to 1 MiB. Anything larger fails the whole
        // publish.
        var image = ReadOptionalBytes(reader, TimelineImage.MaxBytes);
        reader.ReadEndArray();
        return new Publish(entry, image);
    });

    /// <summary>
    /// Packs a query.
    /// </summary>
    public static byte[] Encode(Query query)
    {
        ArgumentNullException.ThrowIfNull(query);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(3);
        WriteOptionalUser(writer, query.Author);
        writer.WriteInt64(query.Before);
        // Limit is clamped on both sides. A limit of 0 or less is sent as 1, and 500 is sent as
        // MaxPostsPerAnswer, 100.
        writer.WriteInt32(Math.Clamp(query.Limit, 1, MaxPostsPerAnswer));
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// Opens a query.
    /// </summary>
    public static Query DecodeQuery(byte[] body) => Read(body, static reader =>
    {
        Expect(reader, 3);
        var author = ReadOptionalUser(reader);
        var before = reader.ReadInt64();
        var limit = reader.ReadInt32();
        reader.ReadEndArray();
        // Clamping again on receipt means a peer's limit never exceeds MaxPostsPerAnswer, whatever
        // it sent.
        return new Query(author, before, Math.Clamp(limit, 1, MaxPostsPerAnswer));
    });

    /// <summary>
    /// Packs posts for an answer, keeping what fits.
    /// </summary>
    public static byte[] EncodePage(IReadOnlyList<PostView> posts)
    {
        ArgumentNullException.ThrowIfNull(posts);
        var writer = RecordEncoding.NewWriter();
        // Posts beyond MaxPostsPerAnswer are silently cut when encoding, so the reader's limit is
        // never exceeded by this side.
        WriteViews(writer, [.. posts.Take(MaxPostsPerAnswer)]);
        return writer.Encode();
    }

    /// <summary>
    /// Opens an answer to a query.
    /// </summary>
    public static IReadOnlyList<PostView> DecodePage(byte[] body) => Read(
        body,
        static reader => ReadViews(reader, MaxPostsPerAnswer));

    /// <summary>
    /// Packs a reference to one post.
    /// </summary>
    public static byte[] Encode(TimelineRef post)
    {
        ArgumentNullException.ThrowIfNull(post);
        var writer = RecordEncoding.NewWriter();
        post.Write(writer);
        return writer.Encode();
    }

    /// <summary>
    /// Opens a reference to one post.
    /// </summary>
    public static TimelineRef DecodeRef(byte[] body) => Read(body, static reader =>
        TimelineRef.ReadOptional(reader) ?? throw new FormatException("A post is needed."));

    /// <summary>
    /// Packs a thread for the relative it was opened on.
    /// </summary>
    /// <remarks>
    /// The post, its replies, the hidden replies and who liked it ride the one
    /// answer.
    /// </remarks>
    public static byte[] Encode(Thread thread)
    {
        ArgumentNullException.ThrowIfNull(thread);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(4);
        // The single post goes out as a one-element list, so it shares the views format that
        // DecodeThread reads with a limit of 1.
        WriteViews(writer, [thread.Post]);
        WriteViews(writer, [.. thread.Replies.Take(MaxListed)]);
        WriteViews(writer, [.. thread.Hidden.Take(MaxListed)]);
        // Likers are capped at MaxLikers, 50, so the list shows at most 50 of the accounts that
        // liked the post, not all of them.
        WriteUsers(writer, [.. thread.Likers.Take(MaxLikers)]);
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// Opens a thread, or <c>null</c> when its post is not in it to hold.
    /// </summary>
    public static Thread? DecodeThread(byte[] body) => Read(body, static reader =>
    {
        Expect(reader, 4);
        // A max of 1 means a thread carrying two top posts is malformed, not trimmed.
        var posts = ReadViews(reader, 1);
        var replies = ReadViews(reader, MaxListed);
        var hidden = ReadViews(reader, MaxListed);
        var likers = ReadUsers(reader, MaxLikers);
        reader.ReadEndArray();
        // If the post itself was dropped for failing to open or verify, the list is empty and the
        // whole thread becomes null. Replies and likers are not returned without their post.
        if (posts == null || posts.Count != 1)
        {
            return null;
        }
        // Only direct replies to the post are kept.
        var post = posts[0];
        return new Thread(
            post,
            [.. replies.Where(view => view.Entry.Kind == TimelineEntryKind.Reply && view.Entry.ReplyTo == post.Entry.Ref)],
            [.. hidden.Where(view => view.Entry.Kind == TimelineEntryKind.Reply && view.Entry.ReplyTo == post.Entry.Ref)],
            likers);
    });

    /// <summary>
    /// Packs a request for one author's picture, with its size as the author
    /// declared it.
    /// </summary>
    public static byte[] Encode(ImageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(3);
        writer.WriteByteString(request.Author.Key.Bytes);
        writer.WriteByteString(request.Image.Hash);
        writer.WriteInt32(request.Image.Length);
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// Opens a request for one author's picture.
    /// </summary>
    public static ImageRequest DecodeImageRequest(byte[] body) => Read(body, static reader =>
    {
        Expect(reader, 3);
        var author = new UserId(new PublicKey(reader.ReadByteString()));
        byte[] hash = reader.ReadByteString();
        int length = reader.ReadInt32();
        reader.ReadEndArray();
        // The hash must be 32 bytes, and the declared length must be from 1 byte to 1 MiB
        // (1048576), the same ceiling DecodePublish and DecodeImage apply to picture bytes.
        if (hash.Length != 32 || length <= 0 || length > TimelineImage.MaxBytes)
        {
            throw new FormatException("Bad image request.");
        }
        return new ImageRequest(author, new TimelineImageRef(hash, length));
    });

    /// <summary>
    /// Packs an answer about search.
    /// </summary>
    public static byte[] Encode(Suggest suggest)
    {
        ArgumentNullException.ThrowIfNull(suggest);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(2);
        // Words longer than MaxWordLength are cut to 32 characters and only the first 10 are kept.
        // The decoder rejects outright anything beyond these limits, so the encoder must trim
        // first.
        var words = suggest.Words.Select(static x => x.Length > MaxWordLength ? x[..(char.IsHighSurrogate(x[MaxWordLength - 1]) ? MaxWordLength - 1 : MaxWordLength)] : x).Take(MaxWords).ToList();
        writer.WriteStartArray(words.Count);
        foreach (string word in words)
        {
            writer.WriteTextString(word);
        }
        writer.WriteEndArray();
        WriteUsers(writer, [.. suggest.People.Take(MaxPeople)]);
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// Opens an answer about search.
    /// </summary>
    public static Suggest DecodeSuggest(byte[] body) => Read(body, static reader =>
    {
        Expect(reader, 2);
        int count = RecordEncoding.ReadArrayLength(reader);
        if (count > MaxWords)
        {
            throw new FormatException("Too many words.");
        }
        var words = new List<string>(count);
        for (int i = 0; i < count; i++)
        {
            var word = reader.ReadTextString();
            // Length is measured in UTF-16 code units, the same measure the encoder trims by.
            if (word.Length > MaxWordLength)
            {
                throw new FormatException("Word too long.");
            }
            words.Add(word);
        }
        reader.ReadEndArray();
        var people = ReadUsers(reader, MaxPeople);
        reader.ReadEndArray();
        return new Suggest(words, people);
    });

    /// <summary>
    /// Packs a list of accounts — a timeline's drawer, its blocked list.
    /// </summary>
    public static byte[] EncodeUsers(IReadOnlyList<UserId> users)
    {
        ArgumentNullException.ThrowIfNull(users);
        // Unlike the other encoders, this one refuses an oversized list instead of trimming it.
        // Callers must keep a list within MaxFollows, 500.
        if (users.Count > MaxFollows)
        {
            throw new FormatException("Too many accounts.");
        }
        var writer = RecordEncoding.NewWriter();
        WriteUsers(writer, users);
        return writer.Encode();
    }

    /// <summary>
    /// Opens a list of accounts.
    /// </summary>
    public static IReadOnlyList<UserId> DecodeUsers(byte[] body) => Read(
        body,
        static reader => ReadUsers(reader, MaxFollows));

    /// <summary>
    /// Packs a switch — an account and what to set, for the owner's own
    /// timeline: follow or unfollow, feature or unfeature, block or unblock.
    /// </summary>
    public static byte[] EncodeSwitch(UserId user, bool on)
    {
        ArgumentNullException.ThrowIfNull(user);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(2);
        writer.WriteByteString(user.Key.Bytes);
        writer.WriteBoolean(on);
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// Opens a switch.
    /// </summary>
    public static (UserId User, bool On) DecodeSwitch(byte[] body) => Read(body, static reader =>
    {
        Expect(reader, 2);
        var user = new UserId(new PublicKey(reader.ReadByteString()));
        bool on = reader.ReadBoolean();
        reader.ReadEndArray();
        return (user, on);
    });

    /// <summary>
    /// Packs the settings drawn for whoever opened a timeline: whether they
    /// own it, and its featured and blocked accounts.
    /// </summary>
    public static byte[] Encode(Settings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(3);
        writer.WriteBoolean(settings.YouAreOwner);
        // Featured and blocked lists are each trimmed to MaxListed, 200, which matches the limit
        // used on decoding.
        WriteUsers(writer, [.. settings.Featured.Take(MaxListed)]);
        WriteUsers(writer, [.. settings.Blocked.Take(MaxListed)]);
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// Opens what the timeline was drawn by.
    /// </summary>
    public static Settings DecodeSettings(byte[] body) => Read(body, static reader =>
    {
        Expect(reader, 3);
        bool youAreOwner = reader.ReadBoolean();
        var featured = ReadUsers(reader, MaxListed);
        var blocked = ReadUsers(reader, MaxListed);
        reader.ReadEndArray();
        return new Settings(youAreOwner, featured, blocked);
    });

    /// <summary>
    /// Packs a summary — what the sender holds for one author.
    /// </summary>
    public static byte[] Encode(Summary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(2);
        writer.WriteByteString(summary.Author.Key.Bytes);
        // Entries beyond MaxSummary are silently left out, so the receiver sees at most 1000 and
        // may treat the rest as not held.
        var entries = summary.Entries.Take(MaxSummary).ToList();
        writer.WriteStartArray(entries.Count);
        foreach ((byte[] id, long orderKey) in entries)
        {
            writer.WriteStartArray(2);
            writer.WriteByteString(id);
            writer.WriteInt64(orderKey);
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// Opens a summary.
    /// </summary>
    public static Summary DecodeSummary(byte[] body) => Read(body, static reader =>
    {
        Expect(reader, 2);
        var author = new UserId(new PublicKey(reader.ReadByteString()));
        int count = RecordEncoding.ReadArrayLength(reader);
        if (count > MaxSummary)
        {
            throw new FormatException("Summary too long.");
        }
        var entries = new List<(byte[], long)>(count);
        for (int i = 0; i < count; i++)
        {
            // Each summary entry is a two-element array of id and order key. Any other shape is
            // malformed.
            Expect(reader, 2);
            var id = reader.ReadByteString();
            var orderKey = reader.ReadInt64();
            reader.ReadEndArray();
            // Entry ids are exactly 16 bytes. A single wrong id fails the whole summary, unlike
            // bad posts, which are only dropped.
            if (id.Length != TimelineEntry.IdLength)
            {
                throw new FormatException("Bad entry id.");
            }
            entries.Add((id, orderKey));
        }
        reader.ReadEndArray();
        reader.ReadEndArray();
        return new Summary(author, entries);
    });

    /// <summary>
    /// Packs a want — the ids of the posts to send.
    /// </summary>
    public static byte[] Encode(Want want)
    {
        ArgumentNullException.ThrowIfNull(want);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(2);
        writer.WriteByteString(want.Author.Key.Bytes);
        // Ids beyond MaxSummary, 1000, are dropped when packing, which keeps the want within the
        // decoder's limit.
        var ids = want.Ids.Take(MaxSummary).ToList();
        writer.WriteStartArray(ids.Count);
        foreach (byte[] id in ids)
        {
            writer.WriteByteString(id);
        }
        writer.WriteEndArray();
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// Opens a want. An id of the wrong width makes the whole want malformed.
    /// </summary>
    public static Want DecodeWant(byte[] body) => Read(body, static reader =>
    {
        Expect(reader, 2);
        var author = new UserId(new PublicKey(reader.ReadByteString()));
        int count = RecordEncoding.ReadArrayLength(reader);
        if (count > MaxSummary)
        {
            throw new FormatException("Want too long.");
        }
        var ids = new List<byte[]>(count);
        for (int i = 0; i < count; i++)
        {
            var id = reader.ReadByteString();
            if (id.Length != TimelineEntry.IdLength)
            {
                throw new FormatException("Bad entry id.");
            }
            ids.Add(id);
        }
        reader.ReadEndArray();
        reader.ReadEndArray();
        return new Want(author, ids);
    });

    /// <summary>
    /// Packs an answer to a want: posts and likes, each its own shape.
    /// </summary>
    public static byte[] Encode(Items items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(2);
        // Entries and likes are each capped at MaxItems, 400, separately, so one answer can carry
        // up to 800 items.
        var entries = items.Entries.Take(MaxItems).ToList();
        writer.WriteStartArray(entries.Count);
        foreach (TimelineEntry entry in entries)
        {
            writer.WriteByteString(entry.Encode());
        }
        writer.WriteEndArray();
        var likes = items.Likes.Take(MaxItems).ToList();
        writer.WriteStartArray(likes.Count);
        foreach (TimelineLike like in likes)
        {
            writer.WriteByteString(like.Encode());
        }
        writer.WriteEndArray();
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// Opens an answer to a want, dropping anything that does not verify and
    /// counting what was dropped.
    /// </summary>
    public static (Items Items, int Dropped) DecodeItems(byte[] body) => Read(body, static reader =>
    {
        Expect(reader, 2);
        int dropped = 0;
        int count = RecordEncoding.ReadArrayLength(reader);
        // The count limit is enforced before anything is allocated. An oversized list fails the
        // whole answer instead of being trimmed, unlike single bad items, which are only dropped.
        if (count > MaxItems)
        {
            throw new FormatException("Too many entries.");
        }
        var entries = new List<TimelineEntry>(count);
        for (int i = 0; i < count; i++)
        {
            var encoded = reader.ReadByteString();
            // Only FormatException from opening an item is caught here. Other exceptions leave the
            // loop and reach Read, which turns the whole answer into an error.
            try
            {
                var entry = TimelineEntry.Decode(encoded);
                if (entry.VerifySignature())
                {
                    entries.Add(entry);
                    continue;
                }
            }
            catch (FormatException)
            {
            }
            dropped++;
        }
        reader.ReadEndArray();
        // The likes list is read with the same rules as the entries list and follows it in the
        // same outer array.
        count = RecordEncoding.ReadArrayLength(reader);
        if (count > MaxItems)
        {
            throw new FormatException("Too many likes.");
        }
        var likes = new List<TimelineLike>(count);
        for (int i = 0; i < count; i++)
        {
            var encoded = reader.ReadByteString();
            try
            {
                var like = TimelineLike.Decode(encoded);
                if (like.VerifySignature())
                {
                    likes.Add(like);
                    continue;
                }
            }
            catch (FormatException)
            {
            }
            dropped++;
        }
        reader.ReadEndArray();
        reader.ReadEndArray();
        return (new Items(entries, likes), dropped);
    });

    /// <summary>
    /// Packs a follow request.
    /// </summary>
    public static byte[] Encode(Follow follow)
    {
        ArgumentNullException.ThrowIfNull(follow);
        // A follow shares the switch format on the wire, so a follow body and a switch body cannot
        // be told apart by their bytes.
        return EncodeSwitch(follow.Author, follow.On);
    }

    /// <summary>
    /// Opens a follow request for an account.
    /// </summary>
    public static Follow DecodeFollow(byte[] body)
    {
        var (author, on) = DecodeSwitch(body);
        return new Follow(author, on);
    }

    /// <summary>
    /// Packs a timeline's picture: its reference and its bytes, for the copy
    /// that asked.
    /// </summary>
    public static byte[] EncodeImage(TimelineImageRef image, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(data);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(2);
        writer.WriteByteString(image.Hash);
        writer.WriteByteString(data);
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// Opens a picture, checking its shape.
    /// </summary>
    public static (byte[] Hash, byte[] Data) DecodeImage(byte[] body) => Read(body, static reader =>
    {
        Expect(reader, 2);
        byte[] hash = reader.ReadByteString();
        byte[] data = reader.ReadByteString();
        reader.ReadEndArray();
        // An empty data array passes this check, because only the upper bound of 1 MiB is
        // enforced. Whether the data matches the hash is not checked here.
        if (hash.Length != 32 || data.Length > TimelineImage.MaxBytes)
        {
            throw new FormatException("Bad image.");
        }
        return (hash, data);
    });

    /// <summary>
    /// Each view is a four-element array of the encoded entry, the like count, whether the viewer
    /// liked it, and the reply count, in this order, matching ReadViews.
    /// </summary>
    private static void WriteViews(CborWriter w, List<PostView> views)
    {
        // Entry, likes, liked-by-me, replies.
        w.WriteStartArray(views.Count);
        foreach (PostView view in views)
        {
            w.WriteStartArray(4);
            w.WriteByteString(view.Entry.Encode());
            w.WriteInt32(view.Likes);
            w.WriteBoolean(view.LikedByMe);
            w.WriteInt32(view.Replies);
            w.WriteEndArray();
        }
        w.WriteEndArray();
    }

    /// <summary>
    /// A list larger than max fails the whole message. A single item that does not open, is not a
    /// post, or fails its signature is skipped without comment, so the returned list can be shorter
    /// than the count on the wire.
    /// </summary>
    private static List<PostView> ReadViews(CborReader r, int max)
    {
        int count = RecordEncoding.ReadArrayLength(r);
        if (count > max)
        {
            throw new FormatException("Too many posts.");
        }
        var views = new List<PostView>(count);
        for (int i = 0; i < count; i++)
        {
            // The four-field wrapper is read completely before the entry is opened. A bad entry is
            // then skipped without losing the reader's place for the next item.
            Expect(r, 4);
            byte[] encoded = r.ReadByteString();
            int likes = r.ReadInt32();
            bool liked = r.ReadBoolean();
            int replies = r.ReadInt32();
            r.ReadEndArray();
            try
            {
                var entry = TimelineEntry.Decode(encoded);
                if (entry.IsPost && entry.VerifySignature())
                {
                    // Negative counts from the wire are raised to zero. A sender giving -5 likes
                    // shows as 0.
                    views.Add(new PostView(entry, Math.Max(0, likes), liked, Math.Max(0, replies)));
                }
            }
            catch (FormatException)
            {
                // A post that does not open is skipped.
            }
        }
        r.ReadEndArray();
        return views;
    }

    private static void WriteUsers(CborWriter w, IReadOnlyList<UserId> users)
    {
        w.WriteStartArray(users.Count);
        foreach (UserId user in users)
        {
            w.WriteByteString(user.Key.Bytes);
        }
        w.WriteEndArray();
    }

    private static List<UserId> ReadUsers(CborReader r, int max)
    {
        // Keys are wrapped as read, with no width check here, and any failure from PublicKey
        // surfaces through Read.
        int count = RecordEncoding.ReadArrayLength(r);
        if (count > max)
        {
            throw new FormatException("Too many accounts.");
        }
        var users = new List<UserId>(count);
        for (int i = 0; i < count; i++)
        {
            users.Add(new UserId(new PublicKey(r.ReadByteString())));
        }
        r.ReadEndArray();
        return users;
    }

    private static void WriteOptionalUser(CborWriter w, UserId? user)
    {
        if (user is null)
        {
            w.WriteNull();
            return;
        }
        w.WriteByteString(user.Key.Bytes);
    }

    private static UserId? ReadOptionalUser(CborReader r)
    {
        // A CBOR null means no author, that is, a query over everyone. Any other item must be a
        // byte string key.
        if (r.PeekState() == CborReaderState.Null)
        {
            r.ReadNull();
            return null;
        }
        return new UserId(new PublicKey(r.ReadByteString()));
    }

    private static void WriteOptionalBytes(CborWriter w, byte[]? data)
    {
        if (data == null)
        {
            w.WriteNull();
            return;
        }
        w.WriteByteString(data);
    }

    /// <summary>
    /// Null stands for an absent value. A present but oversized byte string fails, rather than
    /// being treated as absent.
    /// </summary>
    private static byte[]? ReadOptionalBytes(CborReader r, int max)
    {
        if (r.PeekState() == CborReaderState.Null)
        {
            r.ReadNull();
            return null;
        }
        byte[] data = r.ReadByteString();
        if (data.Length > max)
        {
            throw new FormatException("Too large.");
        }
        return data;
    }

    /// <summary>
    /// This consumes the array header. Each caller must later call ReadEndArray, and a definite
    /// count different from the expected one is malformed.
    /// </summary>
    private static void Expect(CborReader r, int count)
    {
        if (RecordEncoding.ReadArrayLength(r) != count)
        {
            throw new FormatException("Unexpected shape.");
        }
    }

    /// <summary>
    /// Every decoder runs through here so that a body must hold exactly one message. Any reader,
    /// overflow or argument error raised while reading is rethrown as FormatException, so a caller
    /// only has to catch that one type for a malformed body.
    /// </summary>
    private static T Read<T>(byte[] body, Func<CborReader, T> read)
    {
        ArgumentNullException.ThrowIfNull(body);
        try
        {
            var reader = RecordEncoding.NewReader(body);
            T result = read(reader);
            // Leftover bytes after a complete message make the whole body malformed, even if the
            // message itself read cleanly.
            if (reader.BytesRemaining != 0)
            {
                throw new FormatException("Trailing bytes.");
            }
            return result;
        }
        catch (Exception ex) when (ex is CborContentException or InvalidOperationException or OverflowException or ArgumentException)
        {
            throw new FormatException("Malformed message.", ex);
        }
    }

    /// <summary>A new post, with the picture it carries if any.</summary>
    public sealed record Publish(TimelineEntry Entry, byte[]? Image);

    /// <summary>A request for posts, by one author or by everyone, before a point.</summary>
    public sealed record Query(UserId? Author, long Before, int Limit);

    /// <summary>A post as it is shown, with its counts.</summary>
    public sealed record PostView(TimelineEntry Entry, int Likes, bool LikedByMe, int Replies);

    /// <summary>A post with its replies, its hidden replies and who liked it.</summary>
    public sealed record Thread(
        PostView Post,
        IReadOnlyList<PostView> Replies,
        IReadOnlyList<PostView> Hidden,
        IReadOnlyList<UserId> Likers);

    /// <summary>A request for one author's picture.</summary>
    public sealed record ImageRequest(UserId Author, TimelineImageRef Image);

    /// <summary>An answer about search: words and accounts.</summary>
    public sealed record Suggest(IReadOnlyList<string> Words, IReadOnlyList<UserId> People);

    /// <summary>What a timeline is drawn by for whoever opened it.</summary>
    public sealed record Settings(bool YouAreOwner, IReadOnlyList<UserId> Featured, IReadOnlyList<UserId> Blocked);

    /// <summary>What the sender holds for one author: entry ids and their order keys.</summary>
    public sealed record Summary(UserId Author, IReadOnlyList<(byte[], long)> Entries);

    /// <summary>The ids of the posts to send for one author.</summary>
    public sealed record Want(UserId Author, IReadOnlyList<byte[]> Ids);

    /// <summary>An answer to a want: entries and likes.</summary>
    public sealed record Items(IReadOnlyList<TimelineEntry> Entries, IReadOnlyList<TimelineLike> Likes);

    /// <summary>A request to follow or unfollow an account.</summary>
    public sealed record Follow(UserId Author, bool On);
}
