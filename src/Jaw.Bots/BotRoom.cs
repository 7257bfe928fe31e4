/*
 * BotRoom binds one room id to a JawBot and sends every read and action through the bot's room
 * service, its connection or the bot's own send, edit and delete methods. It keeps no room data of
 * its own: State is looked up again on each access, so back-to-back reads can differ. Most actions
 * await the room service and pass the outcome to JawBot.Check. Channel creation compares channel
 * ids from before and after the call to find the new id. App sessions pair an AppChannelClient
 * with a BotAppSession that is opened at once and disposed again if opening fails.
 */
using Jaw.Client.UI;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.NodeApps;
using Jaw.Core.Bots;
using Jaw.Core.Crypto;
using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.Links;
using Jaw.Core.NodeApps;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;

namespace Jaw.Bots;

/// <summary>A room the bot is in — send, edit, delete, react, members, administration.</summary>
public sealed class BotRoom
{
	/// <summary>
	/// The bot whose services every member uses; the room stores nothing else besides Id.
	/// </summary>
	private readonly JawBot _bot;
	internal BotRoom(JawBot bot, SealedObjectId id)
	{
		_bot = bot;
		Id = id;
	}

	public SealedObjectId Id { get; }
	/// <summary>
	/// Null when the room service has no entry for Id or the entry has no state, which the members
	/// below treat as an empty room.
	/// </summary>
	public RoomState? State => _bot.RoomsOrThrow.Get(Id)?.State;
	/// <summary>
	/// Falls back to the id's string form when there is no state or no name.
	/// </summary>
	public string Name => State?.Name ?? Id.ToString();
	/// <summary>
	/// False when the bot has no id yet or the room has no state.
	/// </summary>
	public bool IsMember => _bot.Id is { } id && (State?.IsMember(id) ?? false);

	/// <summary>Text messages; <paramref name="channel"/> restricts to one channel.</summary>
	public IReadOnlyList<RoomMessage> Messages(string? channel = null)
		=> State is { } state ? [.. state.Messages.Where(m => channel is null || m.Channel == channel)] : [];

	/// <summary>The bot's permissions in a channel.</summary>
	public RoomPermissions PermissionsIn(string? channel = null)
		=> State is { } state && _bot.Id is { } id ? state.PermissionsOf(id, channel) : default;

	/// <summary>
	/// Goes through the bot rather than the room service, as EditAsync and DeleteAsync do.
	/// </summary>
	public Task SendAsync(string channel, string text, IReadOnlyList<MessageComponent>? components = null, byte[]? replyTo = null)
		=> _bot.SendAsync(Id, channel, text, components, replyTo);

	/// <summary>Send a file.</summary>
	public async Task SendFileAsync(string channel, string name, string mimeType, byte[] data,
		string caption = "", byte[]? thumbnail = null, int width = 0, int height = 0)
	{
		// Because the method is async, a null here comes back as a faulted task rather than a
		// synchronous throw.
		ArgumentNullException.ThrowIfNull(data);
		// A missing thumbnail is sent as an empty array; width and height are passed as given, 0
		// by default.
		JawBot.Check(await _bot.RoomsOrThrow.SendFileAsync(Id, channel, caption, name, mimeType, data,
			thumbnail ?? [], width, height).ConfigureAwait(false));
	}

	/// <summary>A received file's bytes.</summary>
	public Task<byte[]?> DownloadAsync(FileAttachment file)
		=> _bot.RoomsOrThrow.GetFileAsync(file);

	public Task EditAsync(byte[] message, string text) => _bot.EditAsync(Id, message, text);
	public Task DeleteAsync(byte[] message) => _bot.DeleteAsync(Id, message);

	/// <summary>
	/// Passing pinned as false unpins the message.
	/// </summary>
	public async Task PinMessageAsync(string channel, byte[] message, bool pinned = true)
		=> JawBot.Check(await _bot.RoomsOrThrow.PinMessageAsync(Id, channel, message, pinned).ConfigureAwait(false));

	/// <summary>
	/// Empty when the room has no state.
	/// </summary>
	public IReadOnlyList<RoomPin> PinnedMessages(string channel) => State?.Pins(channel) ?? [];

	public async Task SetLinkPreviewsAsync(byte[] message, IReadOnlyList<LinkPreview> links)
		=> JawBot.Check(await _bot.RoomsOrThrow.SetLinkPreviewsAsync(Id, message, links).ConfigureAwait(false));

	/// <summary>A deeper page of a channel's history.</summary>
	public Task<int> LoadOlderAsync(string channel, CancellationToken cancellationToken = default)
		=> _bot.RoomsOrThrow.LoadOlderAsync(Id, channel, cancellationToken);

	/// <summary>Join a voice channel.</summary>
	public Task<BotCall> JoinVoiceAsync(string channel)
	{
		// The method isn't async, so an empty or null channel throws before any task is returned.
		ArgumentException.ThrowIfNullOrEmpty(channel);
		return _bot.JoinVoiceAsync(Id, channel);
	}

	public async Task InviteAsync(UserId user) => JawBot.Check(await _bot.RoomsOrThrow.InviteAsync(Id, user).ConfigureAwait(false));
	public async Task KickAsync(UserId user) => JawBot.Check(await _bot.RoomsOrThrow.KickAsync(Id, user).ConfigureAwait(false));
	public async Task BanAsync(UserId user) => JawBot.Check(await _bot.RoomsOrThrow.BanAsync(Id, user).ConfigureAwait(false));
	public async Task UnbanAsync(UserId user) => JawBot.Check(await _bot.RoomsOrThrow.UnbanAsync(Id, user).ConfigureAwait(false));
	public async Task AcceptInviteAsync() => JawBot.Check(await _bot.RoomsOrThrow.AcceptInviteAsync(Id).ConfigureAwait(false));
	/// <summary>
	/// Unlike the calls above, the service's task is returned directly and its outcome isn't passed
	/// to Check.
	/// </summary>
	public Task LeaveAsync() => _bot.RoomsOrThrow.LeaveAsync(Id);

	/// <summary>Let a bot in, granting it <paramref name="granted"/> permissions.</summary>
	public async Task ApproveBotAsync(BotProfile bot, RoomPermissions granted)
		=> JawBot.Check(await _bot.RoomsOrThrow.ApproveBotAsync(Id, bot, granted).ConfigureAwait(false));

	/// <summary>
	/// Omitted tags are filled from the room's current tags, or empty without state, so they are
	/// kept; an omitted description is sent as an empty string.
	/// </summary>
	public async Task UpdateAsync(string name, string topic, string description = "",
		IReadOnlyList<string>? tags = null)
		=> JawBot.Check(await _bot.RoomsOrThrow.UpdateAsync(Id, name, topic, description,
			tags ?? State?.Tags ?? []).ConfigureAwait(false));

	/// <summary>The room's picture from an image.</summary>
	public async Task SetPictureAsync(byte[] image, (int Left, int Top, int Side)? crop = null)
		=> JawBot.Check(await _bot.RoomsOrThrow.SetPictureAsync(Id, BotPicture.FromImage(image, crop, Core.Profiles.RoomPicture.Side)).ConfigureAwait(false));

	/// <summary>
	/// The cast gives the null a type, so the byte-array form of SetPictureAsync is chosen.
	/// </summary>
	public async Task RemovePictureAsync()
		=> JawBot.Check(await _bot.RoomsOrThrow.SetPictureAsync(Id, (byte[]?)null).ConfigureAwait(false));

	/// <summary>A text channel; returns its id.</summary>
	public Task<string> CreateChannelAsync(string name) => CreateChannelAsync(name, ChannelKind.Text);

	/// <summary>A worktree channel; returns its id.</summary>
	public Task<string> CreateWorktreeAsync(string name) => CreateChannelAsync(name, ChannelKind.Worktree);

	/// <summary>
	/// Snapshots channel ids, creates the channel, then returns the first id missing from the
	/// snapshot; with before {a, b} and after {a, b, c} it returns c. If the state shows no new id
	/// once the call returns, it throws BotException.
	/// </summary>
	private async Task<string> CreateChannelAsync(string name, ChannelKind kind)
	{
		var before = State?.Channels.Select(c => c.Id).ToHashSet(StringComparer.Ordinal) ?? [];
		JawBot.Check(await _bot.RoomsOrThrow.CreateChannelAsync(Id, name, kind).ConfigureAwait(false));
		return State?.Channels.Select(c => c.Id).FirstOrDefault(c => !before.Contains(c))
			?? throw new BotException("The channel wasn't added.");
	}

	/// <summary>A channel running a <c>nodeapp://</c> app; returns its id.</summary>
	public async Task<string> CreateAppChannelAsync(string name, PublicKey app,
		SessionMode mode = SessionMode.Room)
	{
		// Same before-and-after comparison as the private CreateChannelAsync, with ordinal id
		// matching.
		var before = State?.Channels.Select(c => c.Id).ToHashSet(StringComparer.Ordinal) ?? [];
		JawBot.Check(await _bot.RoomsOrThrow.CreateAppChannelAsync(Id, name, app, mode).ConfigureAwait(false));
		return State?.Channels.Select(c => c.Id).FirstOrDefault(c => !before.Contains(c))
			?? throw new BotException("The channel wasn't added.");
	}

	/// <summary>Open an app channel's session as the bot.</summary>
	public async Task<BotAppSession> OpenAppAsync(string channel)
	{
		// Each check throws its own BotException: the bot must be in the room, the channel must
		// exist, and it must be of the App kind with an app set.
		var entry = _bot.RoomsOrThrow.Get(Id) ?? throw new BotException("The bot isn't in this room.");
		var appChannel = entry.State?.Channels.FirstOrDefault(c => c.Id == channel)
			?? throw new BotException("There's no such channel.");
		if (appChannel.Kind != ChannelKind.App || appChannel.App is not { } app)
			throw new BotException("This isn't an app channel.");
		// The client is handed to the session as its owned resource, so disposing the session
		// disposes the client.
		var client = new AppChannelClient(_bot.ConnectionOrThrow, _bot.RoomsOrThrow, _bot.AppClient, _bot.StoreOrThrow);
		// A null action opens the channel's session; any other action is sent to it.
		return await OpenAsync(app, action => action is null
			? client.OpenAsync(entry, appChannel)
			: client.ActAsync(entry, appChannel, action), client).ConfigureAwait(false);
	}

	/// <summary>Open the session of an app embedded in a message.</summary>
	public async Task<BotAppSession> OpenEmbedAsync(string channel, byte[] message)
	{
		// Synchronous check, but as the method is async it faults the returned task.
		ArgumentNullException.ThrowIfNull(message);
		var entry = _bot.RoomsOrThrow.Get(Id) ?? throw new BotException("The bot isn't in this room.");
		// The message is found in the current state, the embed is parsed from its text, and its
		// handle is resolved to an app key over the connection; each missing step throws
		// BotException.
		var text = entry.State?.Message(message)?.Text
			?? throw new BotException("There's no such message.");
		var embed = AppEmbeds.Find(text)
			?? throw new BotException("That message doesn't embed an app.");
		var app = await _bot.ConnectionOrThrow.LookupAppIdAsync(embed.Handle).ConfigureAwait(false)
			?? throw new BotException($"Nobody holds nodeapp://{embed.Handle}.");
		var client = new AppChannelClient(_bot.ConnectionOrThrow, _bot.RoomsOrThrow, _bot.AppClient, _bot.StoreOrThrow);
		// Same open-or-act dispatch as OpenAppAsync, carrying the embed's mode.
		return await OpenAsync(app, action => action is null
			? client.OpenEmbedAsync(entry, channel, message, app, embed.Mode)
			: client.ActEmbedAsync(entry, channel, message, app, embed.Mode, action), client)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// Put an app into a channel as a message — its <c>nodeapp://</c> link, with
	/// <paramref name="text"/> in front of it when given.
	/// </summary>
	public Task SendAppAsync(string channel, string appId,
		SessionMode mode = SessionMode.Room, string text = "")
	{
		ArgumentNullException.ThrowIfNull(appId);
		var id = appId.Replace("nodeapp://", "", StringComparison.OrdinalIgnoreCase).Trim();
		// Only the two room modes add a query; any other mode yields a bare link.
		var suffix = mode switch
		{
			SessionMode.Room => "?mode=room",
			SessionMode.RoomPseudonyms => "?mode=pseudonyms",
			_ => "",
		};
		var link = "nodeapp://" + id + suffix;
		return SendAsync(channel, text.Length > 0 ? text.TrimEnd() + " " + link : link);
	}

	/// <summary>
	/// Opens the session before handing it out; on any failure it is disposed, releasing the owned
	/// client, and the exception is rethrown.
	/// </summary>
	private static async Task<BotAppSession> OpenAsync(PublicKey app, Func<ScreenAction?, Task<(Screen, string)>> send, IAsyncDisposable owned)
	{
		var session = new BotAppSession(app, send, owned);
		try { await session.OpenAsync().ConfigureAwait(false); }
		catch { await session.DisposeAsync().ConfigureAwait(false); throw; }
		return session;
	}

	/// <summary>One of this room's worktrees — <paramref name="channel"/> its channel id.</summary>
	public BotWorktree Worktree(string channel) => new(_bot, Id, channel);

	/// <summary>Every worktree this room has.</summary>
	public IReadOnlyList<RoomChannel> Worktrees
		=> State is { } state ? [.. state.Channels.Where(c =>
			c.Kind == ChannelKind.Worktree && state.Worktree(c.Id) is not null)] : [];

	/// <summary>Rename or retopic a channel.</summary>
	public async Task UpdateChannelAsync(string channel, string name, string topic)
		=> JawBot.Check(await _bot.RoomsOrThrow.AddChannelAsync(Id, channel, name, topic).ConfigureAwait(false));

	/// <summary>
	/// The outcome of each administration call below is passed to JawBot.Check.
	/// </summary>
	public async Task DeleteChannelAsync(string channel)
		=> JawBot.Check(await _bot.RoomsOrThrow.DeleteChannelAsync(Id, channel).ConfigureAwait(false));

	/// <summary>Pin the room.</summary>
	public async Task PinAsync(bool pinned)
		=> JawBot.Check(await _bot.RoomsOrThrow.PinAsync(Id, pinned).ConfigureAwait(false));

	/// <summary>
	/// A null position is passed on as is.
	/// </summary>
	public async Task UpsertRoleAsync(string id, string name, uint color, RoomPermissions permissions, int? position = null)
		=> JawBot.Check(await _bot.RoomsOrThrow.UpsertRoleAsync(Id, id, name, color, permissions, position)
			.ConfigureAwait(false));

	public async Task DeleteRoleAsync(string id)
		=> JawBot.Check(await _bot.RoomsOrThrow.DeleteRoleAsync(Id, id).ConfigureAwait(false));

	public async Task MoveRoleAsync(string id, bool up)
		=> JawBot.Check(await _bot.RoomsOrThrow.MoveRoleAsync(Id, id, up).ConfigureAwait(false));

	/// <summary>
	/// The roles are copied into a new collection before the call, so later changes to the caller's
	/// collection don't reach it.
	/// </summary>
	public async Task AssignRolesAsync(UserId user, IReadOnlyCollection<string> roles)
		=> JawBot.Check(await _bot.RoomsOrThrow.AssignRolesAsync(Id, user, [.. roles]).ConfigureAwait(false));

	public async Task SetChannelPermissionsAsync(string channel, string role, RoomPermissions allow, RoomPermissions deny)
		=> JawBot.Check(await _bot.RoomsOrThrow.SetChannelPermissionsAsync(Id, channel, role, allow, deny)
			.ConfigureAwait(false));

	/// <summary>
	/// The channel may be null here, unlike SetChannelPermissionsAsync.
	/// </summary>
	public async Task SetUserPermissionsAsync(string? channel, UserId user, RoomPermissions allow, RoomPermissions deny)
		=> JawBot.Check(await _bot.RoomsOrThrow.SetUserPermissionsAsync(Id, channel, user, allow, deny).ConfigureAwait(false));

	public async Task AppointOwnerAsync(UserId user)
		=> JawBot.Check(await _bot.RoomsOrThrow.AppointOwnerAsync(Id, user).ConfigureAwait(false));

	public async Task RemoveOwnerAsync(UserId owner)
		=> JawBot.Check(await _bot.RoomsOrThrow.RemoveOwnerAsync(Id, owner).ConfigureAwait(false));

	/// <summary>
	/// The removal is named by its byte id, not by the owner's user id.
	/// </summary>
	public async Task CancelOwnerRemovalAsync(byte[] removal)
		=> JawBot.Check(await _bot.RoomsOrThrow.CancelOwnerRemovalAsync(Id, removal).ConfigureAwait(false));

	/// <summary>
	/// Like PurgeJunkAsync below, it takes only the room id.
	/// </summary>
	public async Task StepDownAsync() => JawBot.Check(await _bot.RoomsOrThrow.StepDownAsync(Id).ConfigureAwait(false));
	public async Task PurgeJunkAsync() => JawBot.Check(await _bot.RoomsOrThrow.PurgeJunkAsync(Id).ConfigureAwait(false));
}
