using System.Text;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Timelines;

namespace Jaw.Client.UI.Timelines;

/// <summary>Timelines on this device: the people the device follows, which it keeps in its own settings and tells
/// the node, and posting, replying, liking and following.</summary>
public sealed class TimelineService : IDisposable
{
    public const string FollowsSetting = "timeline-follows";
    private const string RemovedWordsKey = "timeline-removed-words";

    private readonly NodeConnection _connection;
    private readonly IdentityService _identity;
    private readonly RoomService _rooms;
    private readonly ILocalStore _store;
    private readonly Dictionary<string, string> _images = new(StringComparer.Ordinal);
    private readonly Queue<string> _imageOrder = new();
    private const int MaxCachedImages = 64;
    /// <summary>
    /// The encoded follow list the node last accepted. Null until the first success, so the first
    /// call always sends.
    /// </summary>
    private byte[]? _toldNode;
    private bool _loaded;
    private HashSet<string> _removedWords = new(StringComparer.Ordinal);

    public TimelineService(NodeConnection connection, IdentityService identity, RoomService rooms, ILocalStore store)
    {
        _connection = connection; _identity = identity; _rooms = rooms; _store = store;
        _rooms.Changed += OnRoomsChanged;
    }

    public event Action? Changed;

    public bool Available => _connection.Supports("timelines");

    public UserId? Me => _identity.UserId;

    /// <summary>The people this device follows.</summary>
    public IReadOnlyList<UserId> Follows
    {
        get
        {
            // The follow list lives in the room settings, so a missing or undecodable setting
            // reads as following nobody instead of throwing.
            var bytes = _rooms.Setting(FollowsSetting);
            if (bytes is null) return [];
            try { return TimelineMessages.DecodeUsers(bytes); } catch (FormatException) { return []; }
        }
    }

    public bool IsFollowing(UserId user) => Follows.Contains(user);

    /// <summary>Follows or stops following. Returns a problem, or null on success. Stored in this device's settings
    /// and told to the node so it can serve the feed.</summary>
    public async Task<string?> FollowAsync(UserId user, bool follow)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Removing the user first makes following twice a no-op and lets unfollowing reuse the
        // same path.
        var list = Follows.Where(u => u != user).ToList();
        if (follow)
        {
            // The cap is only checked when adding, so a list already at 500 can still shrink, and
            // re-following someone already in it is refused once the cap is reached.
            if (list.Count >= 500)
                return "You can follow at most 500 people.";
            list.Add(user);
        }

        // The setting is saved before the node is told; if saving fails the node is left untouched
        // and the problem is returned.
        var problem = await _rooms.SetSettingAsync(FollowsSetting, TimelineMessages.EncodeUsers(list));
        if (problem is not null) return problem;
        await TellNodeAsync();
        Changed?.Invoke();
        return null;
    }

    /// <summary>Gives the node what it needs to serve the feed. Cheap to repeat: nothing is sent when the node was
    /// already told the same list.</summary>
    public async Task TellNodeAsync()
    {
        if (!Available) return;
        var bytes = TimelineMessages.EncodeUsers(Follows);
        // Comparing encoded bytes skips the round trip when nothing changed, which matters because
        // every room change calls this.
        if (_toldNode is not null && _toldNode.AsSpan().SequenceEqual(bytes)) return;
        // The list is remembered only when the node accepts it, so a failed send is retried on the
        // next call.
        if ((await _connection.SetTimelineFollowsAsync(Follows)).Ok) _toldNode = bytes;
    }

    private void OnRoomsChanged() => _ = TellNodeAsync();

    public Task<IReadOnlyList<TimelineMessages.PostView>> FeedAsync(long before = 0) =>
        _connection.GetTimelineAsync(null, before, 50);

    public Task<IReadOnlyList<TimelineMessages.PostView>> PostsByAsync(UserId author, long before = 0) =>
        _connection.GetTimelineAsync(author, before, 50);

    public Task<TimelineMessages.Thread> ThreadAsync(TimelineRef post) => _connection.GetTimelineThreadAsync(post);

    /// <summary>Posts the node suggests for this device, from its interests and the people it shares rooms with but
    /// doesn't follow, the most recently active rooms first.</summary>
    public async Task<IReadOnlyList<TimelineMessages.PostView>> ForYouAsync()
    {
        var me = Me;
        var follows = Follows.ToHashSet();
        // Rooms with no messages sort as time zero, last. Members are taken in that order,
        // skipping this user and anyone already followed, and capped at 50 distinct people.
        var rooms = _rooms.Rooms.OrderByDescending(r => r.State?.Messages.Count > 0 ? r.State.Messages[^1].SentAt : 0)
                                .SelectMany(r => r.State?.Members.Keys ?? Enumerable.Empty<UserId>())
                                .Where(u => u != me && !follows.Contains(u)).Distinct().Take(50).ToList();
        return await _connection.GetTimelineSuggestionsAsync(await InterestsAsync(), rooms);
    }

    /// <summary>The device's words for what it likes, worked out from the posts in its feed that aren't its own,
    /// less the words it asked to be forgotten.</summary>
    public async Task<IReadOnlyList<string>> InterestsAsync()
    {
        await LoadAsync();
        // With no follows the feed isn't fetched at all, and interests are worked out from an
        // empty list.
        var posts = Follows.Count == 0 ? (IReadOnlyList<TimelineMessages.PostView>)[] : await FeedAsync();
        return TimelineInterests.Compute(posts.Where(p => p.Entry.Author != Me).Select(p => p.Entry.Text), _removedWords);
    }

    /// <summary>Stops a word being suggested as an interest again. Kept on this device only.</summary>
    public async Task RemoveInterestAsync(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        await LoadAsync();
        // Words are stored lower-cased and compared ordinally, so removing "Cats" also removes
        // "cats".
        _removedWords.Add(word.ToLowerInvariant());
        // The whole set is rewritten as newline-separated UTF-8; a word containing a newline would
        // come back as two words.
        await _store.SaveAsync(RemovedWordsKey, Encoding.UTF8.GetBytes(string.Join('\n', _removedWords)));
        Changed?.Invoke();
    }

    private async Task LoadAsync()
    {
        if (_loaded) return;
        // Marked loaded before the read, so a failed read is not retried and leaves the set empty.
        _loaded = true;
        var bytes = await _store.LoadAsync(RemovedWordsKey);
        if (bytes is not null) _removedWords = new HashSet<string>(Encoding.UTF8.GetString(bytes)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
    }

    /// <summary>The image a post carries as a data URL, fetched from the node once and kept for the most recently
    /// fetched images.</summary>
    public async Task<string?> ImageUrlAsync(TimelineEntry post)
    {
        ArgumentNullException.ThrowIfNull(post);
        var image = post.Image;
        if (image is null) return null;
        // Images are cached by name alone, not by author, so two posts whose images share a name
        // share one cached URL.
        if (_images.TryGetValue(image.Name, out var cached)) return cached;
        var bytes = await _connection.GetTimelineImageAsync(post.Author, image);
        if (bytes is null) return null;
        var url = "data:image/jpeg;base64," + Convert.ToBase64String(bytes);
        // Eviction is oldest-fetched first rather than least recently used. With 64 cached,
        // fetching a 65th drops the first one fetched.
        _images[image.Name] = url;
        _imageOrder.Enqueue(image.Name);
        while (_imageOrder.Count > MaxCachedImages && _imageOrder.TryDequeue(out var evict)) _images.Remove(evict);
        return url;
    }

    private (SigningKeyPair Key, UserId Author)? Signer
    {
        get
        {
            var d = _identity.Device;
            // Entries are signed with the identity key when the device has one, otherwise with the
            // device key; no device means nothing can be signed.
            return d is null ? null : (d.IdentityKey ?? d.DeviceKey, d.UserId);
        }
    }

    /// <summary>A post or a reply. <paramref name="replyTo"/> names what's being answered; null posts on its own.</summary>
    public async Task<string?> PostAsync(string text, byte[]? jpeg, TimelineRef? replyTo = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (Signer is not var (key, author)) return "Unlock this device first.";
        // Text is normalized before the length check, so the 1 to 180 limit applies to what is
        // actually posted.
        var body = TimelineEntry.NormalizeText(text);
        if (!TimelineEntry.IsPostText(body)) return "A post is 1 to 180 characters.";
        if (jpeg is not null && !TimelineImage.IsAcceptable(jpeg)) return "That image can't be posted.";
        // The entry carries only a reference to the image; the JPEG bytes are sent with it so the
        // node can serve them.
        var entry = TimelineEntry.Post(key, author, body, jpeg is null ? null : TimelineImageRef.For(jpeg), replyTo, DateTimeOffset.UtcNow);
        var r = await _connection.PublishTimelineAsync(entry, jpeg);
        if (r.Ok) Changed?.Invoke();
        return r.Ok ? null : r.Message;
    }

    /// <summary>Likes or unlikes a post.</summary>
    public async Task<string?> LikeAsync(TimelineRef post, bool on)
    {
        ArgumentNullException.ThrowIfNull(post);
        if (Signer is not var (key, author)) return "Unlock this device first.";
        var r = await _connection.LikeTimelineAsync(TimelineLike.Create(key, author, post, on, DateTimeOffset.UtcNow));
        return r.Ok ? null : r.Message;
    }

    /// <summary>Deletes one of this user's own posts or replies.</summary>
    public async Task<string?> DeleteAsync(TimelineRef post)
    {
        ArgumentNullException.ThrowIfNull(post);
        if (Signer is not var (key, author)) return "Unlock this device first.";
        // Deleting publishes a signed delete entry rather than removing anything on the node
        // directly.
        var r = await _connection.PublishTimelineAsync(TimelineEntry.Delete(key, author, post, DateTimeOffset.UtcNow), null);
        if (r.Ok) Changed?.Invoke();
        return r.Ok ? null : r.Message;
    }

    /// <summary>Hides a reply by publishing a signed hide entry to the node.</summary>
    public async Task<string?> HideAsync(TimelineRef reply)
    {
        ArgumentNullException.ThrowIfNull(reply);
        if (Signer is not var (key, author)) return "Unlock this device first.";
        var r = await _connection.PublishTimelineAsync(TimelineEntry.Hide(key, author, reply, DateTimeOffset.UtcNow), null);
        return r.Ok ? null : r.Message;
    }

    public Task<TimelineMessages.Settings> SettingsAsync() => _connection.GetTimelineSettingsAsync();

    /// <summary>Adds or removes a featured account on the node.</summary>
    public async Task<string?> SetFeaturedAsync(UserId user, bool on)
    {
        var r = await _connection.SetTimelineFeaturedAsync(user, on);
        return r.Ok ? null : r.Message;
    }

    /// <summary>Blocks or unblocks an account on the node.</summary>
    public async Task<string?> SetBlockedAsync(UserId user, bool on)
    {
        var r = await _connection.SetTimelineBlockedAsync(user, on);
        return r.Ok ? null : r.Message;
    }

    public void Dispose() => _rooms.Changed -= OnRoomsChanged;
}
