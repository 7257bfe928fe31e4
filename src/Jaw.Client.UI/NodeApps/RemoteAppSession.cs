using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Forwarding;
using Jaw.Core.Identity;
using Jaw.Core.NodeApps;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.NodeApps;

/// <summary>
/// An open app: its advert, a room on the user's own node, and the anonymous path that reaches
/// the app.
/// </summary>
public sealed class RemoteAppSession : IAsyncDisposable
{
	/// <summary>How long a request can wait for an answer before the user is told.</summary>
	public static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(60);

	// The room is read again every couple of seconds even when nothing changed, so the deadline
	// is checked and a lost request times out rather than hanging the page.
	private static readonly TimeSpan CheckAgainEvery = TimeSpan.FromSeconds(2);

	/// <summary>How many first forwarders may be tried, at most.</summary>
	public const int MaxFirstForwarders = 3;

	/// <summary>
	/// Forwarders that refused or didn't answer, so that launching a second app doesn't pick the
	/// same second forwarder and fail the same way. Shared because it's about the network, not
	/// about one app.
	/// </summary>
	private static readonly ConcurrentDictionary<NodeId, DateTimeOffset> Failed = new();

	/// <summary>How long a refusal counts against a forwarder.</summary>
	public static readonly TimeSpan AvoidFailedFor = TimeSpan.FromMinutes(10);

	/// <summary>How long joining, having confirmed one forwarder, is given before another may be tried.</summary>
	public static readonly TimeSpan JoinTimeoutPerForwarder = TimeSpan.FromSeconds(12);

	/// <summary>
	/// How long the first attempt waits for an answer before another second forwarder is tried.
	/// The attempt after it waits the full <see cref="ReplyTimeout"/>.
	/// </summary>
	public static readonly TimeSpan ReplyTimeoutPerPath = TimeSpan.FromSeconds(20);

	/// <summary>
	/// Wakes a waiting request when the room changes, or after CheckAgainEvery at the latest. It
	/// must be disposed so the room service stops holding the handler.
	/// </summary>
	private sealed class ChangeSignal : IDisposable
	{
		private readonly RoomService _rooms;
		private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

		public ChangeSignal(RoomService rooms)
		{
			_rooms = rooms;
			rooms.Changed += OnChanged;
		}

		/// <summary>
		/// Completes whichever source the waiter currently holds; TrySetResult makes a second
		/// change before the next wait a no-op rather than an error.
		/// </summary>
		private void OnChanged() => Volatile.Read(ref _changed).TrySetResult();

		public async Task WaitAsync(TimeProvider time)
		{
			await Task.WhenAny(Volatile.Read(ref _changed).Task, Task.Delay(CheckAgainEvery, time));
			// A fresh source is swapped in after every wake, so a change raised between the wake
			// and the swap is lost; the two-second recheck covers it.
			Interlocked.Exchange(ref _changed, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
		}

		public void Dispose() => _rooms.Changed -= OnChanged;
	}

	private readonly IdentityService _identity;
	private readonly NodeConnection _connection;
	private readonly Messenger _messenger;
	private readonly RoomService _rooms;
	private readonly SealedObjectId _room;
	private readonly ForwardNext[] _path;
	private NodeId Home { get; }
	private readonly TimeProvider _time;

	// A request is a message on a connection with no session to serialise through; without this,
	// two in flight together would block reading one another's replies.
	private readonly SemaphoreSlim _one = new(1, 1);
	private RemoteAppSession(
		NodeAppAdvert advert, IdentityService identity, NodeConnection connection,
		Messenger messenger, RoomService rooms, SealedObjectId room, IReadOnlyList<ForwardNext> path,
		NodeId home, bool alone, TimeProvider time)
	{
		Advert = advert;
		_identity = identity;
		_connection = connection;
		_messenger = messenger;
		_rooms = rooms;
		_room = room;
		// Copied, because SwapSecondForwarderAsync replaces entries in place and the caller's list
		// must stay as it was.
		_path = [.. path];
		Home = home;
		Alone = alone;
		_time = time;
	}

	public NodeAppAdvert Advert { get; }

	/// <summary>The forwarders to the app, first to last. Relationships among these are what the app's node sees.</summary>
	public IReadOnlyList<NodeId> Hops => [.. _path.Select(static p => p.Node)];

	/// <summary>True when the path had to end at the user's own node, so the app's node knows the asker.</summary>
	public bool Alone { get; }

	/// <summary>The throwaway account's vault never leaves memory, so it isn't stretched.</summary>
	private static readonly VaultParameters Throwaway = new(MemoryKiB: 8, Iterations: 1, Parallelism: 1);

	/// <summary>
	/// Opens an app: a throwaway account on the user's own node makes the room requests go out
	/// through, its first forwarder joins it, and the path runs on through a second forwarder to
	/// the app's own. An app on the user's own node is reached there alone. Null with the reason
	/// when it can't be opened.
	/// </summary>
	public static async Task<(RemoteAppSession? Session, string? Error)> OpenAsync(
		NodeConnection connection, NodeAppAdvert advert, TimeProvider? time = null)
	{
		ArgumentNullException.ThrowIfNull(connection);
		ArgumentNullException.ThrowIfNull(advert);
		time ??= TimeProvider.System;
		if (connection.Node is not { } node || connection.Endpoint is not { } endpoint)
			return (null, "Connect to your node first.");
		if (!advert.VerifySignature()) return (null, "This app's advert doesn't check out.");
		var home = node.Id;
		if (await OwnAsync(connection, advert.Forwarder) is not { } last)
			return (null, "The app's node can't be reached right now.");

		var identity = new IdentityService(new MemoryKeyStore(), Throwaway);
		var own = new NodeConnection(connection.Connector);
		var store = new MemoryLocalStore();
		var messenger = new Messenger(own, identity, store);
		var rooms = new RoomService(own, identity, store, messenger);
		SealedObjectId? room = null;
		RemoteAppSession? opened = null;
		try
		{
			await identity.CreateAsync(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
			var device = identity.Device!;
			if (!await own.ConnectAsync(endpoint, device, home))
				return (null, own.LastError ?? "Your node can't be reached right now.");
			var (user, devices) = device.BuildRegistration(home, time.GetUtcNow());
			var registered = await own.RegisterAsync(user, devices);
			if (!registered.Ok) return (null, registered.Message);
			await rooms.StartAsync();
			if (rooms.CannotCreateRooms is { } cannot) return (null, cannot);
			room = await rooms.CreateAsync("", "", RoomKind.SingleChannel, RoomVisibility.Private);

			var now = time.GetUtcNow();
			var alone = last.Node == home;
			var candidates = await CandidatesAsync(connection, home, last.Node, now);
			ForwardNext? first = null;
			// The first forwarder to join the room within its time goes first; one that doesn't
			// is avoided for a while. With none, the user's own node goes first.
			foreach (var candidate in candidates.Take(MaxFirstForwarders))
			{
				if (await PickAsync(connection, [candidate], home) is not { } hop) continue;
				if (await JoinAsync(rooms, room, hop, time)) { first = hop; break; }
				MarkFailed(candidate, now);
			}
			if (first is null && await OwnAsync(connection, home) is { } ownHop && await JoinAsync(rooms, room, ownHop, time))
				first = ownHop;
			if (first is null) return (null, "No forwarder took the app's room. Try again later.");
			// A node named twice in a row opens the next layer itself, so a path short of
			// forwarders keeps its three hops.
			var second = await PickAsync(connection, candidates, first.Node) ?? first;
			opened = new RemoteAppSession(advert, identity, own, messenger, rooms, room,
				[first, second, last], home, alone, time);
			return (opened, null);
		}
		catch (Exception ex) when (ex is InvalidOperationException or System.Net.WebSockets.WebSocketException
			or OperationCanceledException)
		{
			return (null, ex.Message);
		}
		finally
		{
			// Whatever didn't become a session is let go of: its room deleted, the rest disposed.
			if (opened is null)
			{
				if (room is { } made) await DeleteQuietlyAsync(rooms, made);
				rooms.Dispose(); messenger.Dispose(); await own.DisposeAsync(); identity.Dispose();
			}
		}
	}

	/// <summary>Makes a forwarder a key member of the room and waits, within
	/// <see cref="JoinTimeoutPerForwarder"/>, for it to join.</summary>
	private static async Task<bool> JoinAsync(RoomService rooms, SealedObjectId room, ForwardNext hop, TimeProvider time)
	{
		var member = new UserId(hop.Keys.SigningKey);
		// Its grants are handed to its node's forwarder endpoint.
		rooms.LinkForwarder(member, hop.Node);
		using var changed = new ChangeSignal(rooms);
		if (await rooms.InviteKeyAsync(room, hop.Keys.SigningKey, hop.Keys.EncryptionKey, "forwarder") is not null)
			return false;
		var deadline = time.GetUtcNow() + JoinTimeoutPerForwarder;
		while (time.GetUtcNow() < deadline)
		{
			if (rooms.Get(room)?.State?.IsMember(member) == true) return true;
			await changed.WaitAsync(time);
		}
		return false;
	}

	private static bool RecentlyFailed(NodeId node, DateTimeOffset now) =>
		Failed.TryGetValue(node, out var at) && now - at < AvoidFailedFor;

	private static void MarkFailed(NodeId node, DateTimeOffset now) => Failed[node] = now;

	/// <summary>
	/// The listed forwarders other than the user's own node and the given last hop, recently failed
	/// ones last and the rest in random order. None when the last hop is the user's own node.
	/// </summary>
	private static async Task<List<NodeId>> CandidatesAsync(NodeConnection connection, NodeId home, NodeId last, DateTimeOffset now)
	{
		// When the path ends at the user's own node, every forwarder would sit before it and add
		// nothing, so no candidates are given.
		if (last == home) return [];
		var forwarders = await connection.ListForwardersAsync();
		return forwarders
			.Where(n => n != home && n != last)
			.OrderBy(n => RecentlyFailed(n, now) ? 1 : 0)
			.ThenBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue))
			.ToList();
	}

	/// <summary>
	/// The first of up to four candidates, leaving out the excepted one, that yields forwarding keys.
	/// </summary>
	private static async Task<ForwardNext?> PickAsync(NodeConnection connection, List<NodeId> candidates, NodeId except)
	{
		// At most four candidates are asked for keys, which bounds the round trips when many
		// forwarders don't answer.
		foreach (var node in candidates.Where(n => n != except).Take(4))
		{
			var keys = await connection.GetForwarderKeysAsync(node);
			if (keys is { Count: >= 1 })
				return new ForwardNext(node, keys[0]);
		}
		return null;
	}

	private static async Task<ForwardNext?> OwnAsync(NodeConnection connection, NodeId home)
	{
		var keys = await connection.GetForwarderKeysAsync(home);
		return keys is { Count: >= 1 } ? new ForwardNext(home, keys[0]) : null;
	}

	/// <summary>Sends one request and waits for its answer. Successive requests are sequential.</summary>
	public async Task<(Screen? Screen, string? Error)> SendAsync(
		SigningKeyPair perAppKey, AppRequestKind kind, ScreenAction action,
		SessionMode mode = default, SigningKeyPair? member = null, SigningKeyPair? from = null)
	{
		ArgumentNullException.ThrowIfNull(perAppKey);
		await _one.WaitAsync();
		try
		{
			// A second forwarder that takes the request and then doesn't pass it on answers nobody:
			// when the first attempt's shorter deadline runs out, another second forwarder is tried.
			for (var attempt = 0; attempt < 2; attempt++)
			{
				// A fresh request and reply key are made on each attempt, so a late answer to the
				// first attempt can't be opened once the second has started.
				var request = AppRequest.Create(perAppKey, Advert.Id, kind, action, _time.GetUtcNow(), mode, member, from);
				var reply = EncryptionKeyPair.Generate();
				using var _replies = reply;
				var delivery = AppDelivery.Seal(Advert.Id, Advert.EncryptionKey, request);
				var sent = new ForwardOperation(ForwardKind.App, _room, delivery.Encode(), reply.PublicKey);

				using var changed = new ChangeSignal(_rooms);

				var posted = await _rooms.PostRelayAsync(_room, ForwardPath.Hops(_path, sent, _time.GetUtcNow(), true));
				// A non-null result is the reason posting failed and is passed to the caller as
				// the error.
				if (posted is not null) return (null, posted);

				// Replies are taken only from the room member whose signing key is the first
				// forwarder's, so relays posted by anyone else are ignored.
				var home = new UserId(_path[0].Keys.SigningKey);
				// With the defaults, the first attempt waits 20 seconds and the second waits 60,
				// so one request can take about 80 seconds before failing.
				var deadline = _time.GetUtcNow() + (attempt == 0 ? ReplyTimeoutPerPath : ReplyTimeout);

				while (_time.GetUtcNow() < deadline)
				{
					foreach (var opened in _rooms.RelaysFrom(_room, home))
					{
						if (!ForwardReply.TryOpen(reply, opened, out var answer)) continue;
						var inner = ForwardReply.ReadContent(answer);
						// Replies for other kinds of forwarding, or with no readable content, are
						// skipped; only an App reply answers this request.
						if (inner is not ({ } replyKind, var payload)) continue;
						if (replyKind != ForwardKind.App) continue;
						return Read(payload, request);
					}
					await changed.WaitAsync(_time);
				}

				if (attempt == 0 && !await SwapSecondForwarderAsync()) break;
			}
			return (null, "The app didn't answer. It may be offline.");
		}
		finally { _one.Release(); }
	}

	/// <summary>
	/// Replaces the second forwarder on the path with another that has taken no part in the
	/// request, so a forwarder that was chosen and then doesn't answer doesn't become a
	/// permanent failure for the app.
	/// </summary>
	private async Task<bool> SwapSecondForwarderAsync()
	{
		// The forwarder that didn't answer stays failed across opens, so a later open doesn't
		// draw it again.
		var now = _time.GetUtcNow();
		// This marks the second hop, which assumes the path has at least three hops, since
		// _path[2] is read next.
		MarkFailed(_path[1].Node, now);

		// Neither the forwarder that just failed nor any other recently failed one is picked.
		var candidates = (await CandidatesAsync(_connection, Home, _path[2].Node, now))
			.Where(n => n != _path[1].Node && !RecentlyFailed(n, now)).ToList();
		// The first forwarder is not picked as a replacement. When no candidate yields keys, _path[0]
		// comes back and opens the next layer itself, as in OpenAsync; the check below turns it down
		// only when it already was the second hop.
		var next = await PickAsync(_connection, candidates, _path[0].Node) ?? _path[0];

		// False ends the retry loop early: with no usable replacement, a second attempt would only
		// resend through the same silent forwarder.
		if (next is null || next.Node == _path[1].Node) return false;
		_path[1] = next;
		return true;
	}

	private (Screen? Screen, string? Error) Read(List<byte[]>? parts, AppRequest request)
	{
		// A signed answer carries its signature apart from the screen.
		if (parts is [var screenBytes, var signature])
		{
			// Checked before the screen is trusted: everything is encrypted to the user, so an
			// unsigned answer could only come from a node deciding for the app — passing off
			// text it wrote as the app's.
			if (!AppScreenSignature.Verify(Advert.Id, request.RequestId, screenBytes, signature))
				return (null, "The screen that came back isn't signed by the app.");
			// Decoded only after the signature check, so a malformed screen can only come from the
			// app itself.
			try { return (Screen.Decode(screenBytes), null); }
			catch (FormatException) { return (null, "This app sent an invalid screen."); }
		}
		// A single short part is the UTF-8 text of a problem on the app's side: show it.
		if (parts is [var raw] && raw.Length <= 1024)
			return (null, Encoding.UTF8.GetString(raw));
		return (null, "The app's answer couldn't be read.");
	}

	private sealed class MemoryLocalStore : ILocalStore
	{
		/// <summary>
		/// Ordinal comparison, so keys that differ only in culture-sensitive ways are kept apart.
		/// </summary>
		private readonly ConcurrentDictionary<string, byte[]> _items = new(StringComparer.Ordinal);
		public ValueTask<byte[]?> LoadAsync(string key) => ValueTask.FromResult(_items.TryGetValue(key, out var value) ? value : null);
		public ValueTask SaveAsync(string key, byte[] data) { _items[key] = data; return ValueTask.CompletedTask; }
		public ValueTask DeleteAsync(string key) { _items.TryRemove(key, out _); return ValueTask.CompletedTask; }
	}

	private sealed class MemoryKeyStore : IKeyStore
	{
		private byte[]? _vault;
		public ValueTask<byte[]?> LoadAsync() => ValueTask.FromResult(_vault);
		public ValueTask SaveAsync(byte[] vault) { _vault = vault; return ValueTask.CompletedTask; }
		public ValueTask DeleteAsync() { _vault = null; return ValueTask.CompletedTask; }
		public ValueTask<bool> RequestPersistenceAsync() => ValueTask.FromResult(false);
	}

	public async ValueTask DisposeAsync()
	{
		// The temporary group belongs to the app, not to the user's account, so it's removed here
		// rather than left for someone else's quota to answer for.
		await DeleteQuietlyAsync(_rooms, _room);
		// These are released after the room is deleted, because the deletion needs the room
		// service and the connection.
		_rooms.Dispose(); _messenger.Dispose(); await _connection.DisposeAsync(); _identity.Dispose();
		_one.Dispose();
	}

	private static async Task DeleteQuietlyAsync(RoomService rooms, SealedObjectId room)
	{
		// Deleting is given five seconds and its expected failures are swallowed, so closing an
		// app still frees the connection and keys after it.
		try { await rooms.DeleteAsync(room).WaitAsync(TimeSpan.FromSeconds(5)); }
		catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or OperationCanceledException) { }
	}
}
