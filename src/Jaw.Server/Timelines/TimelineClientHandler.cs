/*
 * Answers one client's timeline requests. HandleAsync first refuses everything when timelines are
 * off or the client hasn't registered, then decodes the frame body by frame type and hands it to
 * one private handler. The handlers read and change the shared TimelineStore and TimelineImages,
 * and pass newly accepted posts and likes to TimelineHosting to spread. A read about someone this
 * node doesn't hold may first await a fetch from their source node, with FetchWait as the wait; a
 * per-client, per-minute rate limits those fetches. Each answer is either a data frame or a
 * Response frame built by Status.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Timelines;

namespace Jaw.Server.Timelines;

/// <summary>
/// Answers a client's timeline frames on the node's own protocol service: posting (your own only), liking,
/// paging a timeline, your followings, a thread, an image, and the discovery feed. Every request needs the
/// person to have registered. Owner frames (<see cref="FrameType.SetTimelineFeatured"/> and
/// <see cref="FrameType.SetTimelineBlocked"/>) change this node.
/// </summary>
public sealed partial class TimelineClientHandler
{
	/// <summary>
	/// The number of per-minute remote fetches each requesting client gets, handed to _fetches; an
	/// author this node already holds never uses one up.
	/// </summary>
	public const int FetchesPerMinute = 60;

	private readonly TimelineStore _store;

	private readonly TimelineImages _images;

	private readonly TimelineHosting _hosting;

	private readonly TimelineOptions _options;

	/// <summary>
	/// Keyed by the client making the request, not by the author being fetched, so one client's
	/// lookups can't use up another's allowance.
	/// </summary>
	private readonly KeyedMinuteRate<UserId> _fetches;

	private readonly Rooms.NodeOwners _owners;

	private readonly Microsoft.Extensions.Logging.ILogger<TimelineClientHandler> _logger;

	/// <summary>How long to wait for a source node to send what was asked of it.</summary>
	public static readonly TimeSpan FetchWait = TimeSpan.FromSeconds(3);

	public TimelineClientHandler(TimelineStore store, TimelineImages images, TimelineHosting hosting,
		TimelineOptions options, Rooms.NodeOwners owners, Microsoft.Extensions.Logging.ILogger<TimelineClientHandler> logger)
	{
		_store = store;
		_images = images;
		_hosting = hosting;
		_options = options;
		_owners = owners;
		_logger = logger;
		_fetches = new KeyedMinuteRate<UserId>(FetchesPerMinute, 4096);
	}



	/// <summary>True if this client may be waited on for a person it doesn't hold: a limited number of times per minute.</summary>
	private bool MayFetch(UserId user, UserId? author)
		=> (author is not null && _store.Holds(author)) || _fetches.TryTake(user);

	/// <summary>True if this frame's type is one of the timelines'.</summary>
	public static bool Owns(FrameType type) => type is >= FrameType.PublishTimelineEntry and <= FrameType.SetTimelineBlocked
		and not (FrameType.TimelinePage or FrameType.TimelineThread or FrameType.TimelineImageData
			or FrameType.TimelineSettings);

	/// <summary>Answers one client frame; <paramref name="registered"/> is whether this client has announced itself.</summary>
	public async Task<Frame> HandleAsync(UserId user, bool registered, Frame frame, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(user);
		ArgumentNullException.ThrowIfNull(frame);
		// This check comes before the registration check, so a node with timelines off refuses
		// even unregistered clients.
		if (!_options.Enabled)
		{
			return Status(ClientStatus.Refused, "Timelines are off on this node.");
		}
		if (!registered)
		{
			return Status(ClientStatus.NotRegistered, "Register with this node first.");
		}
		// A FormatException thrown while decoding or handling becomes a BadRequest carrying its
		// message; no other exception is caught here.
		try
		{
			// In the settings answer, every client sees the featured list, but only owners see the
			// blocked list; anyone else gets it empty.
			return frame.Type switch
			{
				FrameType.PublishTimelineEntry => Publish(user, TimelineMessages.DecodePublish(frame.Body)),
				FrameType.PublishTimelineLike => Like(user, TimelineLike.Decode(frame.Body)),
				FrameType.GetTimeline => await PageAsync(user, TimelineMessages.DecodeQuery(frame.Body), cancellationToken),
				FrameType.SetTimelineFollows => SetFollows(user, TimelineMessages.DecodeUsers(frame.Body)),
				FrameType.GetTimelineThread => await ThreadAsync(user, TimelineMessages.DecodeRef(frame.Body), cancellationToken),
				FrameType.GetTimelineImage => await ImageAsync(user, TimelineMessages.DecodeImageRequest(frame.Body), cancellationToken),
				FrameType.GetTimelineSuggestions => await SuggestAsync(user, TimelineMessages.DecodeSuggest(frame.Body), cancellationToken),
				FrameType.ListTimelineSettings => new Frame(FrameType.TimelineSettings, 0, TimelineMessages.Encode(new TimelineMessages.Settings(
					YouAreOwner: _owners.IsOwner(user),
					Featured: _store.Featured,
					Blocked: _owners.IsOwner(user) ? _store.Blocked : []))),
				FrameType.SetTimelineFeatured => OwnerChange(user, TimelineMessages.DecodeSwitch(frame.Body), featured: true),
				FrameType.SetTimelineBlocked => OwnerChange(user, TimelineMessages.DecodeSwitch(frame.Body), featured: false),
				_ => Status(ClientStatus.BadRequest, "Unknown request."),
			};
		}
		catch (FormatException ex)
		{
			return Status(ClientStatus.BadRequest, ex.Message);
		}
	}





	private Frame Publish(UserId user, TimelineMessages.Publish publish)
	{
		var entry = publish.Entry;
		// Posting for another author is refused here, before anything touches the store or the
		// images.
		if (entry.Author != user || !entry.IsKnownKind)
		{
			return Status(ClientStatus.BadRequest, "You can only post on your own timeline.");
		}
		// Image bytes are needed only when the entry names an image this node lacks; if the image
		// is already held, any bytes sent along are ignored.
		var hasNewImage = entry.Image is not null && !_images.Has(entry.Image);
		if (hasNewImage && (publish.Image is null || !entry.Image!.Matches(publish.Image) || !TimelineImage.IsAcceptable(publish.Image)))
		{
			return Status(ClientStatus.BadRequest, publish.Image is null ? "The post's image is missing."
				: "An image must be a JPEG of at most 1600 pixels a side and 1 MB.");
		}
		// The entry is accepted before its image is stored, so a refused post leaves no image
		// behind.
		switch (_store.Accept(entry, true))
		{
			case TimelineAccept.Added:
				if (hasNewImage)
				{
					// A non-null reason means the image wasn't kept, but the post stands anyway;
					// only the reason's length is logged.
					var reason = _images.Put(entry.Image!, publish.Image!, false);
					if (reason is not null) LogImageNotKept(user, reason.Length);
				}
				// Only a newly added entry is spread; an entry the store already knew is answered
				// Ok without being spread again.
				_hosting.Spread(entry, null);
				LogPublished(user, entry.Kind);
				return Status(ClientStatus.Ok, "Posted.");
			case TimelineAccept.Known:
				return Status(ClientStatus.Ok, "Posted already.");
			default:
				return Status(ClientStatus.Refused, WhyNot(entry));
		}
	}





	private string WhyNot(TimelineEntry entry) => entry.IsPost
		? $"Not posted. You need a handle to post, and can post {_options.MaxPostsPerDay} times a day (replies count); check your device's clock."
		: "That couldn't be done: it must be one of your own posts (or a reply under one), and your device's clock must be right.";





	private Frame Like(UserId user, TimelineLike like)
	{
		if (like.Liker != user)
		{
			return Status(ClientStatus.BadRequest, "You can only like as yourself.");
		}
		// Unlike Publish, every result except Refused is spread, including a like the store
		// already knew.
		var kept = _store.Accept(like);
		if (kept == TimelineAccept.Refused)
		{
			return Status(ClientStatus.Refused, $"Not liked. You need a handle to like posts, and can like {_options.MaxLikesPerDay} a day.");
		}
		_hosting.Spread(like);
		return Status(ClientStatus.Ok, like.On ? "Liked." : "Unliked.");
	}





	private async Task<Frame> PageAsync(UserId user, TimelineMessages.Query query, CancellationToken cancellationToken)
	{
		if (query.Author is { } author)
		{
			// A blocked author gets an empty page at once, with no fetch and no use of the rate.
			if (_store.IsBlocked(author))
			{
				return Page([]);
			}
			if (MayFetch(user, author))
			{
				// The fetch's result is ignored; the page is read from the store afterwards, so it
				// shows whatever has arrived by then.
				await _hosting.FetchAsync(author, FetchWait, cancellationToken);
			}
			return Page(_store.Posts([author], query.Before, query.Limit, user));
		}
		// Without an author, the page is the caller's home feed: the people they follow plus
		// themselves.
		var follows = _store.FollowsOf(user).ToList();
		follows.Add(user);
		return Page(_store.Posts(follows, query.Before, query.Limit, user));
	}





	private static Frame Page(IReadOnlyList<TimelineMessages.PostView> posts)
		=> new(FrameType.TimelinePage, 0, TimelineMessages.EncodePage(posts));



	private Frame SetFollows(UserId user, IReadOnlyList<UserId> follows)
	{
		// The counts are taken before the follows are replaced, so "added" means someone no one on
		// this node followed before. For example, with counts {A:2} and follows [A, B, user], the
		// stored list is [A, B] and only B is pulled.
		var before = _store.FollowCounts();
		_store.SetFollows(user, follows.Where(f => f != user).ToList());
		// Whoever no one here followed before is pulled at once, so what it has already posted shows up right away.
		foreach (var added in follows.Where(f => f != user && !before.ContainsKey(f)))
		{
			_hosting.Followed(added);
		}
		return Status(ClientStatus.Ok, "Following.");
	}





	private async Task<Frame> ThreadAsync(UserId user, TimelineRef post, CancellationToken cancellationToken)
	{
		// A fetch happens only when the thread isn't held, its author isn't blocked, and the rate
		// allows it; the store is then read a second time.
		if (_store.Thread(post, user) is null && !_store.IsBlocked(post.Author) && MayFetch(user, post.Author))
		{
			await _hosting.FetchAsync(post.Author, FetchWait, cancellationToken);
		}
		var thread = _store.Thread(post, user);
		return thread is null ? Status(ClientStatus.NotFound, "That post is gone.")
			: new Frame(FrameType.TimelineThread, 0, TimelineMessages.Encode(thread));
	}





	private async Task<Frame> ImageAsync(UserId user, TimelineMessages.ImageRequest request, CancellationToken cancellationToken)
	{
		byte[]? bytes = null;
		// A blocked author's image is reported as unavailable without even checking the local
		// image store.
		if (!_store.IsBlocked(request.Author))
		{
			// The author is passed as null, so every remote image fetch uses up the rate, even
			// when the author is held.
			if ((bytes = _images.Get(request.Image)) is null && MayFetch(user, null))
			{
				bytes = await _hosting.ImageAsync(request.Author, request.Image, FetchWait, cancellationToken);
			}
		}
		return bytes is not null
			? new Frame(FrameType.TimelineImageData, 0, TimelineMessages.EncodeImage(request.Image, bytes))
			: Status(ClientStatus.NotFound, "That image isn't available.");
	}





	private async Task<Frame> SuggestAsync(UserId user, TimelineMessages.Suggest suggest, CancellationToken cancellationToken)
	{
		var follows = _store.FollowsOf(user).ToHashSet();
		// A candidate is anyone other than the caller who isn't already followed and isn't
		// blocked.
		bool candidate(UserId author) => author != user && !follows.Contains(author) && !_store.IsBlocked(author);
		// People asked for by name who aren't held yet are fetched from their nodes; if any is still missing,
		// the answer waits a little for them.
		foreach (var person in suggest.People.Where(candidate).Take(TimelineMessages.MaxPeople))
		{
			if (!_store.Holds(person) && MayFetch(user, person))
			{
				// These fetches aren't awaited; at most MaxPeople of the named candidates are
				// tried.
				_ = _hosting.FetchAsync(person, FetchWait, cancellationToken);
			}
		}
		// One wait of half of FetchWait (1.5 seconds) happens if any named candidate is still
		// missing, including those past MaxPeople or refused by the rate.
		if (suggest.People.Any(p => candidate(p) && !_store.Holds(p)))
		{
			await Task.Delay(FetchWait / 2, cancellationToken);
		}
		// Of the most-followed people on this node, only the top 20 candidates are used.
		var popular = _store.FollowCounts()
			.Where(c => candidate(c.Key)).OrderByDescending(c => c.Value).Take(20).Select(c => c.Key);
		var sources = suggest.People.Where(candidate).Concat(popular).Concat(_store.Featured.Where(candidate)).ToHashSet();
		// Words are trimmed and lowercased, and those shorter than three characters are dropped: "
		// Cat " becomes "cat" and "ox" is discarded. With no words left, only posts by the sources
		// count.
		var words = suggest.Words.Select(w => w.Trim().ToLowerInvariant()).Where(w => w.Length >= 3).Distinct().ToList();
		// Posts by the sources or mentioning one of the words, drawn from what's already held.
		var posts = _store.AllPosts(TimelineMessages.MaxPostsPerAnswer, user, e => candidate(e.Author) && (sources.Contains(e.Author)
			|| (words.Count > 0 && Matches(e.Text, words))));
		return Page(posts);
	}



	/// <summary>Whether this text mentions one of the words.</summary>
	internal static bool Matches(string text, IReadOnlyList<string> words)
	{
		// The text is split on spaces, newlines and common punctuation, and then only whole tokens
		// are compared; "Cats!" yields "cats", which doesn't match "cat", and hyphenated words
		// stay as one token.
		var tokens = text.ToLowerInvariant().Split([' ', '\n', ',', '.', '!', '?', ':', ';', '"', '\'', '(', ')', '#', '@'],
			StringSplitOptions.RemoveEmptyEntries);
		return tokens.Any(t => words.Contains(t, StringComparer.Ordinal));
	}





	/// <summary>
	/// The featured argument picks which list the change goes to; a null error from the store means
	/// the change was saved.
	/// </summary>
	private Frame OwnerChange(UserId user, (UserId Id, bool On) change, bool featured)
	{
		if (!_owners.IsOwner(user))
		{
			return Status(ClientStatus.Refused, "Only this node's owners can do that.");
		}
		var error = featured ? _store.SetFeatured(change.Id, change.On) : _store.SetBlocked(change.Id, change.On);
		return error is null ? Status(ClientStatus.Ok, "Saved.") : Status(ClientStatus.Refused, error);
	}





	/// <summary>
	/// Every status reply, success or failure, is sent as a Response frame with 0 as its second
	/// field.
	/// </summary>
	private static Frame Status(ClientStatus status, string message)
		=> new(FrameType.Response, 0, ClientMessages.Encode(new ClientMessages.Response(status, message)));

	[Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Debug,
		Message = "Timeline: {User} published a {Kind}")]
	private partial void LogPublished(UserId user, TimelineEntryKind kind);

	[Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Warning,
		Message = "Timeline: an image of {User}'s post wasn't kept ({Length})")]
	private partial void LogImageNotKept(UserId user, int length);
}
