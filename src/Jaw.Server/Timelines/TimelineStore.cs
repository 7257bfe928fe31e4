using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Timelines;
using static Jaw.Core.Timelines.TimelineMessages;
using Jaw.Server.Persistence;

namespace Jaw.Server.Timelines;

/// <summary>
/// Everybody's timelines held on this node.
///
/// Two maps, because the two questions asked of it have nothing to do with each other. One is author to timeline, and it is
/// where every entry lives: the author's own push lands there, a copy-reply lands on the post's author's timeline, whether or
/// not the holder asked for the copy, and nobody it does not keep is held at all. The other is the structure above that, who is
/// featured, who is blocked and who follows whom, kept as its own file.
/// </summary>
public sealed class TimelineStore
{
	private sealed class Timeline
	{
		public readonly Dictionary<string, TimelineEntry> Entries = new(StringComparer.Ordinal);
		public readonly Dictionary<string, Dictionary<UserId, TimelineLike>> Likes = new(StringComparer.Ordinal);
		public readonly Dictionary<string, Dictionary<TimelineRef, TimelineEntry>> Replies = new(StringComparer.Ordinal);

		/// <summary>The ids of the entries this author deleted, kept rather than letting the entry go, because a peer that still has the entry would push it straight back; a removal is an entry like any other and travels the same road.</summary>
		public readonly HashSet<string> Deleted = new(StringComparer.Ordinal);

		public readonly HashSet<TimelineRef> Hidden = new();
		public bool Dirty;
	}

	/// <summary>
	/// What is on the disc is signed entries and signed likes; the like tallies and the reply index are rebuilt from them on
	/// the way back in, because a standing favourite is never proved by a number in a file.
	/// </summary>
	private const string FileDomain = "jaw/state/timeline/v1";
	private const string NodeFileDomain = "jaw/state/timelines-node/v1";
	private const string NodeFileName = "node.cbor";

	private readonly TimelineOptions _options;
	private readonly Func<UserId, bool> _holdsHandle;
	private readonly Func<UserId, DeviceList> _devices;
	private readonly Func<UserId, bool> _isLocal;
	private readonly TimeProvider _time;
	private readonly string? _directory;

	public Func<UserId, bool> Keeps { get; set; } = _ => true;

	public TimelineStore(TimelineOptions options, Func<UserId, bool> holdsHandle, Func<UserId, DeviceList> devices,
		Func<UserId, bool> isLocal, TimeProvider time, string? directory)
	{
		_options = options;
		_holdsHandle = holdsHandle;
		_devices = devices;
		_isLocal = isLocal;
		_time = time;
		_directory = directory;
	}

	private readonly Lock _lock = new();
	private readonly Dictionary<UserId, Timeline> _timelines = new();
	private readonly Dictionary<TimelineRef, TimelineRef> _copyParents = new();

	// The shape above the timelines, kept in its own file: it is not about any one timeline.
	private readonly Dictionary<(UserId, long), int> _likesPerDay = new();
	private readonly Dictionary<UserId, HashSet<UserId>> _follows = new();
	private readonly List<UserId> _featured = new();
	private readonly HashSet<UserId> _blocked = new();

	private bool _nodeDirty;

	private static string Key(byte[] id) => Convert.ToHexString(id);
	private static long Day(long unixSeconds) => unixSeconds / 86400;
	private long Now => _time.GetUtcNow().ToUnixTimeSeconds();

	public TimelineAccept Accept(TimelineEntry entry, bool fromAuthor = false) => Accept(entry, fromAuthor, loading: false);

	private TimelineAccept Accept(TimelineEntry entry, bool fromAuthor, bool loading)
	{
		ArgumentNullException.ThrowIfNull(entry);

		if (!entry.IsKnownKind) return TimelineAccept.Ignored;
		if (!entry.VerifySignature()) return TimelineAccept.Refused;

		var now = Now;
		// Clock skew only bounds how far in the future an entry may be, except for the author's
		// own push, which must also be recent; an entry relayed by a peer may be old, as long as
		// it has not expired. With a skew of 300 seconds and now at 1,000,000, an author push
		// dated 999,600 is refused.
		if (entry.CreatedAt > now + (long)_options.ClockSkew.TotalSeconds
			|| entry.IsExpired(_time.GetUtcNow())
			|| (fromAuthor && entry.CreatedAt < now - (long)_options.ClockSkew.TotalSeconds))
			return TimelineAccept.Refused;

		// Device and handle checks are skipped on load, which lets entries saved by a holder come
		// back even when the lookups those functions rely on cannot yet answer; Serves applies
		// both checks again before anything is served.
		if (!loading)
		{
			if (!entry.IsAuthorizedBy(_devices(entry.Author)) || !_holdsHandle(entry.Author)) return TimelineAccept.Refused;
		}

		lock (_lock)
		{
			var own = AcceptOwnLocked(entry, loading);
			var copy = entry.Kind == TimelineEntryKind.Reply && entry.ReplyTo.Author != entry.Author
				&& _timelines.GetValueOrDefault(entry.Author)?.Deleted.Contains(Key(entry.Id)) != true
				? AcceptCopyLocked(entry, loading)
				: TimelineAccept.Ignored;

			// A deletion reaching across to the copy the author keeps on the other timeline goes with it.
			if (entry.Kind == TimelineEntryKind.Delete && own is TimelineAccept.Added or TimelineAccept.Known)
				RemoveCopyLocked(entry.Target);

			// The result of the two halves is merged by priority: Added wins over Refused, Refused
			// over Full, Full over Known, and Known over Ignored, so a reply stored on either
			// timeline reports Added.
			return own == TimelineAccept.Added || copy == TimelineAccept.Added ? TimelineAccept.Added
				: own == TimelineAccept.Refused || copy == TimelineAccept.Refused ? TimelineAccept.Refused
				: own == TimelineAccept.Full || copy == TimelineAccept.Full ? TimelineAccept.Full
				: own == TimelineAccept.Known || copy == TimelineAccept.Known ? TimelineAccept.Known
				: TimelineAccept.Ignored;
		}
	}

	private TimelineAccept AcceptOwnLocked(TimelineEntry entry, bool loading)
	{
		var author = entry.Author;
		if (_blocked.Contains(author) || (!loading && !Keeps(author))) return TimelineAccept.Ignored;

		var timeline = _timelines.GetValueOrDefault(author);
		var id = Key(entry.Id);
		if (timeline != null && (timeline.Entries.ContainsKey(id) || timeline.Deleted.Contains(id))) return TimelineAccept.Known;

		if (!loading && !_isLocal(author) && CountForOthersLocked() >= _options.MaxEntriesForOthers) return TimelineAccept.Full;

		timeline ??= _timelines[author] = new Timeline();

		var day = Day(entry.CreatedAt);
		// Posts and removals are counted apart, on the UTC day of their own timestamp, so a day's
		// deletions never use up that day's posts. The count is linear in the timeline's size on
		// every accept.
		var sameKind = timeline.Entries.Values.Count(e => Day(e.CreatedAt) == day && e.IsPost == entry.IsPost);
		// A delete or hide only counts against the removal limit once it is stored in Entries; if
		// its own entry expires or is swept, the slot frees again.
		if (!loading && sameKind >= (entry.IsPost ? _options.MaxPostsPerDay : _options.MaxRemovalsPerDay)) return TimelineAccept.Refused;

		switch (entry.Kind)
		{
			case TimelineEntryKind.Delete:
				// The target key is tombstoned even when the target was never held, so a later
				// copy of it is answered Known and never stored.
				var targetKey = Key(entry.Target.Id);
				timeline.Entries.Remove(targetKey);
				timeline.Likes.Remove(targetKey);
				// The target's replies go with it, and their reverse links too, so a later delete
				// of one of those replies finds nothing to remove.
				if (timeline.Replies.Remove(targetKey, out var gone)) foreach (var reference in gone.Keys) _copyParents.Remove(reference);
				timeline.Deleted.Add(targetKey);
				break;
			case TimelineEntryKind.Hide:
				timeline.Hidden.Add(entry.Target);
				break;
		}

		// The delete or hide entry itself is kept like any post; it is the proof that the
		// tombstone and the hide hold, and Sweep drops the tombstone once this entry is gone.
		timeline.Entries[id] = entry;
		timeline.Dirty = true;
		return TimelineAccept.Added;
	}

	private TimelineAccept AcceptCopyLocked(TimelineEntry reply, bool loading)
	{
		var target = reply.ReplyTo;
		if (_blocked.Contains(target.Author) || _blocked.Contains(reply.Author)) return TimelineAccept.Ignored;
		if (!loading && !Keeps(target.Author)) return TimelineAccept.Ignored;

		// The copy is matched to the entry on this holder's own timeline, never taken at its word: a reply claiming a post
		// nobody here holds is just a reply, and a reply claiming a post that has been deleted is nothing at all.
		if (_timelines.GetValueOrDefault(target.Author) is not { } timeline) return TimelineAccept.Ignored;
		var key = Key(target.Id);
		if (timeline.Deleted.Contains(key) || !timeline.Entries.TryGetValue(key, out var post) || !post.IsPost)
			return TimelineAccept.Ignored;

		var replies = timeline.Replies.GetValueOrDefault(key) ?? (timeline.Replies[key] = new());
		if (replies.ContainsKey(reply.Ref)) return TimelineAccept.Known;

		// The && binds tighter than ||, so the first test reads as (!loading && full); both limits
		// are waived on load.
		if (!loading && replies.Count >= _options.MaxRepliesPerPost
			|| (!loading && replies.Keys.Count(r => r.Author == reply.Author) >= _options.MaxRepliesPerReplierPerPost))
			return TimelineAccept.Refused;

		replies[reply.Ref] = reply;
		// The reverse link lets a later delete of this reply find the copy without scanning every
		// post's replies.
		_copyParents[reply.Ref] = target;
		timeline.Dirty = true;
		return TimelineAccept.Added;
	}

	private void RemoveCopyLocked(TimelineRef reply)
	{
		if (!_copyParents.Remove(reply, out var target)) return;
		if (_timelines.GetValueOrDefault(target.Author) is not { } timeline) return;
		var key = Key(target.Id);
		if (timeline.Replies.GetValueOrDefault(key)?.Remove(reply) == true) timeline.Dirty = true;
	}

	public TimelineAccept Accept(TimelineLike like) => Accept(like, loading: false);

	private TimelineAccept Accept(TimelineLike like, bool loading)
	{
		ArgumentNullException.ThrowIfNull(like);

		if (!like.VerifySignature()) return TimelineAccept.Refused;

		var now = _time.GetUtcNow();
		// Likes have no expiry of their own and are refused once older than the entry lifetime.
		if (like.CreatedAt > now.ToUnixTimeSeconds() + (long)_options.ClockSkew.TotalSeconds
			|| now - DateTimeOffset.FromUnixTimeSeconds(like.CreatedAt) > TimelineEntry.Lifetime)
			return TimelineAccept.Refused;

		if (!loading)
		{
			if (!like.IsAuthorizedBy(_devices(like.Liker)) || !_holdsHandle(like.Liker)) return TimelineAccept.Refused;
		}

		lock (_lock)
		{
			if (_blocked.Contains(like.Post.Author)) return TimelineAccept.Ignored;
			if (_timelines.GetValueOrDefault(like.Post.Author) is not { } timeline
				|| !timeline.Entries.TryGetValue(Key(like.Post.Id), out var post) || !post.IsPost)
				return TimelineAccept.Ignored;

			var tally = timeline.Likes.GetValueOrDefault(Key(like.Post.Id)) ?? (timeline.Likes[Key(like.Post.Id)] = new());
			// One like per liker per post; only a newer like replaces it, so an older on or off
			// arriving late never undoes a newer one.
			if (tally.TryGetValue(like.Liker, out var have) && have.CreatedAt >= like.CreatedAt) return TimelineAccept.Known;

			var day = (like.Liker, Day(like.CreatedAt));
			// The daily count goes up even on load and for a like that replaces an earlier one; it
			// is kept in memory only and rebuilt from the likes that load.
			if (!loading && _likesPerDay.GetValueOrDefault(day) >= _options.MaxLikesPerDay) return TimelineAccept.Refused;
			_likesPerDay[day] = _likesPerDay.GetValueOrDefault(day) + 1;

			tally[like.Liker] = like;
			timeline.Dirty = true;
			return TimelineAccept.Added;
		}
	}

	// Called with `_lock` held: the timelines are plain Dictionaries.
	private int CountForOthersLocked() => _timelines.Where(t => !_isLocal(t.Key)).Sum(t => t.Value.Entries.Count + t.Value.Replies.Values.Sum(r => r.Count));

	/// <summary>
	/// Whether an entry may still be served: its author not blocked and still holding the handle, the entry authorized by the
	/// author's current devices, and the timestamp still inside the lifetime.
	/// </summary>
	private bool Serves(TimelineEntry entry) => Serves(entry, null);

	/// <summary>
	/// `held` caches the handle check for one query and is never stored, so each author is asked once rather than once per entry.
	/// </summary>
	private bool Serves(TimelineEntry entry, Dictionary<UserId, bool>? held)
	{
		if (_blocked.Contains(entry.Author)) return false;
		// With no cache the handle lookup runs every call; with one, each author is asked once per
		// query.
		var keep = held == null ? _holdsHandle(entry.Author)
			: held.TryGetValue(entry.Author, out var k) ? k
			: held[entry.Author] = _holdsHandle(entry.Author);
		return keep && entry.IsAuthorizedBy(_devices(entry.Author)) && !entry.IsExpired(_time.GetUtcNow());
	}

	private PostView ViewLocked(TimelineEntry post, UserId? viewer)
	{
		var timeline = _timelines.GetValueOrDefault(post.Author);
		var likes = timeline != null && timeline.Likes.TryGetValue(Key(post.Id), out var tally)
			? tally.Values.Where(l => l.On).ToList() : [];
		var replies = timeline?.Replies.GetValueOrDefault(Key(post.Id))?.Count ?? 0;
		return new PostView(post, likes.Count, viewer != null && likes.Any(l => l.Liker == viewer), replies);
	}

	public IReadOnlyList<PostView> Posts(IEnumerable<UserId> authors, long before, int limit, UserId? viewer)
	{
		ArgumentNullException.ThrowIfNull(authors);
		var held = new Dictionary<UserId, bool>();

		lock (_lock)
		{
			// Every author's whole timeline is filtered and sorted before the limit, so the cost
			// grows with what the authors hold, not with the page size. A before of zero or less
			// means no upper bound.
			var found = authors.Distinct().SelectMany(a => _timelines.GetValueOrDefault(a)?.Entries.Values ?? Enumerable.Empty<TimelineEntry>())
				.Where(e => e.IsPost && (before <= 0 || e.CreatedAt < before) && Serves(e, held))
				.OrderByDescending(e => e.CreatedAt).Take(limit);
			return [.. found.Select(e => ViewLocked(e, viewer))];
		}
	}

	/// <summary>
	/// Every post held, newest first, that `include` lets through, behind the same gate `Posts` applies. The filter runs before
	/// the limit, so a page stays full as long as enough posts qualify.
	/// </summary>
	public IReadOnlyList<PostView> AllPosts(int limit, UserId? viewer, Func<TimelineEntry, bool> include)
	{
		ArgumentNullException.ThrowIfNull(include);
		var held = new Dictionary<UserId, bool>();

		lock (_lock)
		{
			var found = _timelines.Values.SelectMany(t => t.Entries.Values)
				.Where(e => e.IsPost && include(e) && Serves(e, held))
				.OrderByDescending(e => e.CreatedAt).Take(limit);
			return [.. found.Select(e => ViewLocked(e, viewer))];
		}
	}

	public TimelineMessages.Thread? Thread(TimelineRef post, UserId? viewer)
	{
		ArgumentNullException.ThrowIfNull(post);

		lock (_lock)
		{
			if (_timelines.GetValueOrDefault(post.Author) is not { } timeline ||
				!timeline.Entries.TryGetValue(Key(post.Id), out var entry) || !entry.IsPost || !Serves(entry))
				return null;

			// Hidden replies are still returned, in their own list, so a client decides how to
			// show them.
			var replies = timeline.Replies.GetValueOrDefault(Key(post.Id))?.Values
					.Where(Serves).OrderBy(r => r.CreatedAt).Select(r => (Entry: r, View: ViewLocked(r, viewer))).ToList()
				?? [];
			var likers = timeline.Likes.GetValueOrDefault(Key(post.Id))?.Values
					.Where(l => l.On).OrderByDescending(l => l.CreatedAt).Take(_options.MaxLikersShown).Select(l => l.Liker).ToList()
				?? new List<UserId>();
			var head = ViewLocked(entry, viewer);
			return new TimelineMessages.Thread(head,
				[.. replies.Where(r => !timeline.Hidden.Contains(r.Entry.Ref)).Select(r => r.View)],
				[.. replies.Where(r => timeline.Hidden.Contains(r.Entry.Ref)).Select(r => r.View)],
				likers);
		}
	}

	public TimelineEntry? Entry(TimelineRef reference)
	{
		ArgumentNullException.ThrowIfNull(reference);
		lock (_lock) return _timelines.GetValueOrDefault(reference.Author)?.Entries.GetValueOrDefault(Key(reference.Id));
	}

	/// <summary>Whether any of this author's timeline is held here.</summary>
	public bool Holds(UserId author) { lock (_lock) return _timelines.ContainsKey(author); }

	/// <summary>Every author held, for walking the digest one summary at a time.</summary>
	public IReadOnlyList<UserId> Authors { get { lock (_lock) return [.. _timelines.Keys]; } }

	public Summary Summary(UserId author)
	{
		lock (_lock)
		{
			var entries = _timelines.GetValueOrDefault(author)?.Entries.Values ?? Enumerable.Empty<TimelineEntry>();
			// The newest thousand entries at most go into a digest; older entries are never
			// offered through it.
			return new Summary(author, [.. entries.OrderByDescending(e => e.CreatedAt).Take(MaxSummary).Select(e => (e.Id, e.CreatedAt))]);
		}
	}

	public IReadOnlyList<byte[]> Missing(Summary theirs)
	{
		ArgumentNullException.ThrowIfNull(theirs);
		lock (_lock)
		{
			var timeline = _timelines.GetValueOrDefault(theirs.Author);
			// Both a held entry and a tombstone count as had, so a deleted entry is never asked
			// for again. When the author is not held at all, every id is missing.
			return [.. theirs.Entries.Where(e => timeline == null || (!timeline.Entries.ContainsKey(Key(e.Item1)) && !timeline.Deleted.Contains(Key(e.Item1)))).Select(e => e.Item1)];
		}
	}

	public Items ItemsFor(UserId author, IReadOnlyCollection<byte[]>? wanted, Summary? theirs)
	{
		lock (_lock)
		{
			if (_timelines.GetValueOrDefault(author) is not { } timeline) return new Items([], []);

			// A null wanted or theirs places no limit; entries are capped at 200 newest, then
			// replies at 200 and likes at 400 taken only from those entries.
			HashSet<string>? have = theirs == null ? null : new HashSet<string>(theirs.Entries.Select(e => Key(e.Item1)), StringComparer.Ordinal);
			HashSet<string>? want = wanted == null ? null : new HashSet<string>(wanted.Select(Key), StringComparer.Ordinal);

			var entries = timeline.Entries
				.Where(e => (want == null || want.Contains(e.Key)) && (have == null || !have.Contains(e.Key))).Select(e => e.Value)
				.OrderByDescending(e => e.CreatedAt).Take(200).ToList();

			var replies = entries.SelectMany(e => timeline.Replies.GetValueOrDefault(Key(e.Id))?.Values ?? Enumerable.Empty<TimelineEntry>()).Take(200);
			var likes = entries.SelectMany(e => timeline.Likes.GetValueOrDefault(Key(e.Id))?.Values ?? Enumerable.Empty<TimelineLike>()).Take(MaxItems);

			return new Items([.. entries, .. replies], [.. likes]);
		}
	}

	/// <summary>Every image any of the held entries names, for the blob fetch stage; the references are all a holder stores of a post's pictures.</summary>
	public IReadOnlyList<(UserId Author, TimelineImageRef Image)> Images()
	{
		lock (_lock)
		{
			return [.. _timelines.SelectMany(t => t.Value.Entries.Values.Concat(t.Value.Replies.Values.SelectMany(r => r.Values)))
				.Where(e => e.Image != null).Select(e => (e.Author, e.Image!))];
		}
	}

	// ---- the shape above the timelines ------------------------------------

	/// <summary>What one held handle says it follows. Always a whole list: an empty one is what removes the follows.</summary>
	public void SetFollows(UserId user, IReadOnlyCollection<UserId> follows)
	{
		ArgumentNullException.ThrowIfNull(follows);
		lock (_lock)
		{
			// Only the first 500 follows are kept, and duplicates collapse; the old set is
			// replaced whole.
			var list = new HashSet<UserId>(); foreach (var f in follows.Take(MaxFollows)) list.Add(f);
			_follows[user] = list;
			_nodeDirty = true;
		}
	}

	/// <summary>Whom a timeline says it follows, empty when it says no one.</summary>
	public IReadOnlyCollection<UserId> FollowsOf(UserId user)
	{
		lock (_lock) return _follows.TryGetValue(user, out var f) ? [.. f] : [];
	}

	/// <summary>Who is followed, and by how many of the handles this node holds that say so.</summary>
	public IReadOnlyDictionary<UserId, int> FollowCounts()
	{
		lock (_lock) return _follows.Values.SelectMany(f => f).GroupBy(u => u).ToDictionary(g => g.Key, g => g.Count());
	}

	// A copy taken under the lock, so a caller never sees the roster change underneath it.
	public IReadOnlyList<UserId> Featured { get { lock (_lock) return [.. _featured]; } }

	public IReadOnlyList<UserId> Blocked { get { lock (_lock) return [.. _blocked]; } }
	public bool IsBlocked(UserId user) { lock (_lock) return _blocked.Contains(user); }

	/// <summary>Puts a timeline on the featured roster or takes it off, whether or not it is held; an error message when the roster is full, otherwise null.</summary>
	public string? SetFeatured(UserId user, bool on)
	{
		lock (_lock)
		{
			if (!on) _featured.Remove(user);
			else if (!_featured.Contains(user))
			{
				// Taking a timeline off never fails; only adding past 200 does, and adding one
				// already on is a no-op.
				if (_featured.Count >= 200) return $"At most {200} timelines can be featured.";
				_featured.Add(user);
			}
			_nodeDirty = true;
			return null;
		}
	}

	/// <summary>
	/// Out of the featured roster, and its held entries dropped right away, because a blocked author's timeline sitting on
	/// this node is space spent for nothing.
	/// </summary>
	public string? SetBlocked(UserId user, bool on)
	{
		lock (_lock)
		{
			if (on)
			{
				if (_blocked.Count >= 2000) return "Too many timelines are blocked already.";
				_blocked.Add(user);
				_featured.Remove(user);
				// The held timeline and its file go at once; copies this author made on others'
				// timelines stay until Sweep finds them unserved.
				DropLocked(user);
			}
			else _blocked.Remove(user);
			_nodeDirty = true;
			return null;
		}
	}

	/// <summary>Drops what expired and what is no longer served, and the replies above a post that is gone with it.</summary>
	public int Sweep()
	{
		var now = _time.GetUtcNow();
		lock (_lock)
		{
			var removed = 0;
			foreach (var (author, timeline) in _timelines.ToList())
			{
				// A timeline this holder no longer keeps is dropped whole and at once rather than being waited out.
				if (!Keeps(author)) { removed += timeline.Entries.Count; DropLocked(author); continue; }
				foreach (var (key, entry) in timeline.Entries.ToList())
					if (entry.IsExpired(now) || !Serves(entry))
					{
						// Replies on a swept post are dropped without clearing their reverse
						// links; RemoveCopyLocked then finds no timeline entry and does nothing.
						timeline.Entries.Remove(key); timeline.Likes.Remove(key); timeline.Replies.Remove(key);
						timeline.Dirty = true; removed++;
					}

				// A hide or a delete whose own entry is gone holds nothing any more.
				timeline.Hidden.RemoveWhere(h => !timeline.Entries.Values.Any(e => e.Kind == TimelineEntryKind.Hide && e.Target == h));
				// Removing a tombstone lets the deleted entry be accepted again if a peer still
				// holds it.
				timeline.Deleted.RemoveWhere(k => !timeline.Entries.Values.Any(e => e.Kind == TimelineEntryKind.Delete && Key(e.Target.Id) == k));
				foreach (var replies in timeline.Replies.Values)
					foreach (var (reference, reply) in replies.ToList())
						if (reply.IsExpired(now) || !Serves(reply))
						{
							replies.Remove(reference); _copyParents.Remove(reference); timeline.Dirty = true;
						}

				// An emptied timeline also loses its file, so nothing is left to load.
				if (timeline.Entries.Count == 0) DropLocked(author);
			}
			// Daily like counts older than 31 days are dropped; a like that old is past any limit
			// check anyway.
			foreach (var day in _likesPerDay.Keys.Where(k => k.Item2 < Day(now.ToUnixTimeSeconds()) - 31).ToList()) _likesPerDay.Remove(day);
			return removed;
		}
	}

	private void DropLocked(UserId author)
	{
		if (_timelines.Remove(author, out var timeline))
		{
			foreach (var reference in timeline.Replies.Values.SelectMany(r => r.Keys)) _copyParents.Remove(reference);
			if (_directory != null) File.Delete(PathOf(author));
		}
	}

	private string PathOf(UserId author) => Path.Combine(_directory!, author + ".cbor");

	public void Save()
	{
		if (_directory == null) return;

		List<(UserId, byte[])> written;
		byte[]? node = null;
		lock (_lock)
		{
			// Encoding runs under the lock and the flags clear with it; the slow writes happen
			// after release. A write that fails after this leaves the timeline clean in memory
			// until it changes again.
			written = _timelines.Where(t => t.Value.Dirty).Select(t => (t.Key, EncodeLocked(t.Value))).ToList();
			foreach (var t in _timelines.Values) t.Dirty = false;
			if (_nodeDirty) { node = EncodeNodeLocked(); _nodeDirty = false; }
		}

		Directory.CreateDirectory(_directory);
		// Timelines dropped since the last save already lost their files in DropLocked, so only
		// dirty ones are written.
		foreach (var (author, bytes) in written) StateFile.Write(PathOf(author), bytes);
		if (node != null) StateFile.Write(Path.Combine(_directory, NodeFileName), node);
	}

	public void Load()
	{
		if (_directory == null || !Directory.Exists(_directory)) return;

		var nodePath = Path.Combine(_directory, NodeFileName);
		if (File.Exists(nodePath))
			try { DecodeNode(File.ReadAllBytes(nodePath)); }
			catch (Exception e) when (e is FormatException or CborContentException or InvalidOperationException or IOException) { }

		foreach (var file in Directory.EnumerateFiles(_directory, "*.cbor").Where(f => Path.GetFileName(f) != NodeFileName))
		{
			try
			{
				var (entries, likes) = DecodeTimeline(File.ReadAllBytes(file));
				// Own entries and copies from other timelines are replayed first, so each post
				// exists before any reply is matched to it; every reply is then replayed again,
				// and a reply already added comes back as Known.
				foreach (var entry in entries.Where(e => e.Kind != TimelineEntryKind.Reply || e.ReplyTo.Author == e.Author || !IsCopyOnly(e, file))) Accept(entry, false, loading: true);
				// Without this second pass a copy-reply read from a file enumerated before its
				// post's author's file would be dropped, since AcceptCopyLocked ignores a reply
				// whose post is not held yet.
				foreach (var entry in entries.Where(e => e.Kind == TimelineEntryKind.Reply)) Accept(entry, false, loading: true);
				foreach (var like in likes) Accept(like, loading: true);
			}
			catch (Exception e) when (e is FormatException or CborContentException or InvalidOperationException or IOException) { }
		}

		// Replaying marks everything dirty, yet it matches the files just read, so nothing is
		// rewritten.
		lock (_lock) foreach (var t in _timelines.Values) t.Dirty = false;
	}

	/// <summary>
	/// A copy-reply is written both in the author's own file and in the post's author's, and the timeline the file is named for
	/// decides which of the two it is.
	/// </summary>
	private static bool IsCopyOnly(TimelineEntry entry, string file) => Path.GetFileNameWithoutExtension(file) != entry.Author.ToString();

	private static byte[] EncodeLocked(Timeline timeline)
	{
		var w = new CborWriter(CborConformanceMode.Canonical);
		w.WriteStartArray(3);
		w.WriteTextString(FileDomain);

		// Copy-replies are written into the post author's file beside its own entries, so a reply
		// can be in two files; IsCopyOnly tells which role it plays on load.
		var entries = timeline.Entries.Values.Concat(timeline.Replies.Values.SelectMany(r => r.Values)).ToList();
		w.WriteStartArray(entries.Count);
		foreach (var e in entries) w.WriteByteString(e.Encode());
		w.WriteEndArray();

		var likes = timeline.Likes.Values.SelectMany(l => l.Values).ToList();
		w.WriteStartArray(likes.Count);
		foreach (var l in likes) w.WriteByteString(l.Encode());
		w.WriteEndArray();
		w.WriteEndArray();
		return w.Encode();
	}

	private static (List<TimelineEntry>, List<TimelineLike>) DecodeTimeline(byte[] bytes)
	{
		var r = new CborReader(bytes, CborConformanceMode.Canonical);
		r.ReadStartArray();
		if (r.ReadTextString() != FileDomain) throw new FormatException("Not a timeline file.");
		var entries = new List<TimelineEntry>();
		var length = r.ReadStartArray() ?? throw new FormatException("Indefinite arrays are not allowed.");
		for (var i = 0; i < length; i++) entries.Add(TimelineEntry.Decode(r.ReadByteString()));
		r.ReadEndArray();
		var likes = new List<TimelineLike>();
		length = r.ReadStartArray() ?? throw new FormatException("Indefinite arrays are not allowed.");
		for (var i = 0; i < length; i++) likes.Add(TimelineLike.Decode(r.ReadByteString()));
		r.ReadEndArray();
		r.ReadEndArray();
		return (entries, likes);
	}

	private byte[] EncodeNodeLocked()
	{
		var w = new CborWriter(CborConformanceMode.Canonical);
		var blocked = _blocked.Chunk(MaxFollows).ToArray();
		w.WriteStartArray(3 + blocked.Length);
		w.WriteTextString(NodeFileDomain);
		w.WriteStartArray(_follows.Count);
		foreach (var (user, follows) in _follows)
		{
			w.WriteStartArray(2);
			w.WriteByteString(user.Key.Bytes);
			w.WriteByteString(TimelineMessages.EncodeUsers([.. follows]));
			w.WriteEndArray();
		}
		w.WriteEndArray();
		// A list holds at most 500, so the up to 2000 blocked are written as as many lists as they fill.
		w.WriteByteString(TimelineMessages.EncodeUsers([.. _featured.Take(MaxFollows)]));
		foreach (var part in blocked) w.WriteByteString(TimelineMessages.EncodeUsers(part));
		w.WriteEndArray();
		return w.Encode();
	}

	private void DecodeNode(byte[] bytes)
	{
		var r = new CborReader(bytes, CborConformanceMode.Canonical);
		r.ReadStartArray();
		if (r.ReadTextString() != NodeFileDomain) throw new FormatException("Not a timeline settings file.");
		var follows = new Dictionary<UserId, HashSet<UserId>>();
		var length = r.ReadStartArray() ?? throw new FormatException("Indefinite arrays are not allowed.");
		for (var i = 0; i < length; i++)
		{
			r.ReadStartArray();
			var user = new UserId(new PublicKey(r.ReadByteString()));
			var set = new HashSet<UserId>(); foreach (var u in TimelineMessages.DecodeUsers(r.ReadByteString())) set.Add(u);
			follows[user] = set;
			r.ReadEndArray();
		}
		r.ReadEndArray();
		var featured = TimelineMessages.DecodeUsers(r.ReadByteString());
		var blocked = new List<UserId>();
		while (r.PeekState() != CborReaderState.EndArray) blocked.AddRange(TimelineMessages.DecodeUsers(r.ReadByteString()));
		r.ReadEndArray();

		lock (_lock)
		{
			// Loaded settings merge into what is in memory instead of replacing it.
			foreach (var (user, set) in follows) _follows[user] = set;
			_featured.AddRange(featured.Where(u => !_featured.Contains(u)));
			_blocked.UnionWith(blocked);
		}
	}
}
