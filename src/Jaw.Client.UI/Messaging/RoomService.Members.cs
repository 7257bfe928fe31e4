using System.Security.Cryptography;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Forwarding;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Profiles;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Messaging;

/// <summary>
/// Rooms: shared channels with roles, permissions and members, kept as signed, Lamport-ordered events.
/// </summary>
public sealed partial class RoomService : IDisposable
{
	/// <summary>
	/// Changes a role (created if it doesn't exist): its name, colour, permissions and position.
	/// </summary>
	public async Task<string?> UpsertRoleAsync(SealedObjectId room, string id, string name, uint color, RoomPermissions permissions, int? position = null)
	{
		RoomEntry? entry = _rooms.GetValueOrDefault(room);
		if (entry?.State is not { } state)
		{
			return "Unknown room.";
		}
		if (id.Length == 0)
		{
			id = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
		}
		RoomRoleDefinition? existing = state.Role(id);
		// Without an explicit position a role keeps its old one; "everyone" sits at 0; a new role
		// goes one above the highest, capped just below my own rank and never under 1. Example:
		// highest 5, my rank 4 gives min(6, 3) = 3.
		int placed = position ?? existing?.Position ?? (id == "everyone" ? 0 : Math.Max(1, Math.Min(state.Roles.Select(r => r.Position).DefaultIfEmpty(0).Max() + 1, state.Rank(Me) - 1)));
		RoomRoleDefinition definition = new(id, name.Trim(), color & 0xFFFFFF, permissions, placed);
		if (!definition.IsValid)
		{
			return "Give the role a name (up to 32 characters).";
		}
		string? error = await PostEventAsync(entry, RoomEventKind.UpsertRole, e => e with { RoleDefinition = definition });
		if (error is null)
		{
			// The event can be posted yet dropped when applied, so success is judged by reading
			// the role back from the new state rather than trusting the post.
			error = entry.State?.Role(id) == definition
				? null
				: "You can't do that (roles must be below your own, and you can only grant permissions you have).";
		}
		return error;
	}

	/// <summary>Swaps a role with the one above or below it in the list (the edges of the list can't move).</summary>
	public async Task<string?> MoveRoleAsync(SealedObjectId room, string id, bool up)
	{
		RoomState? state = _rooms.GetValueOrDefault(room)?.State;
		if (state?.Role(id) is not { } role)
		{
			return "Unknown role.";
		}
		IReadOnlyList<RoomRoleDefinition> ordered = state.Roles;
		int index = ordered.ToList().FindIndex(r => r.Id == id);
		int neighbour = up ? index - 1 : index + 1;
		if (neighbour < 0 || neighbour >= ordered.Count)
		{
			return null;
		}
		RoomRoleDefinition other = ordered[neighbour];
		// When both roles share a position, swapping would change nothing, so the moved role is
		// nudged one step instead; otherwise it takes the neighbour's position.
		int share = other.Position == role.Position ? role.Position + (up ? 1 : -1) : other.Position;
		// Positions are kept at 1 or more here, the same floor a new role gets.
		string? error = await UpsertRoleAsync(room, role.Id, role.Name, role.Color, role.Permissions, Math.Max(1, share));
		// The neighbour only needs the old position when the two differed; with equal positions
		// the nudge alone reorders them.
		error ??= other.Position != role.Position
			? await UpsertRoleAsync(room, other.Id, other.Name, other.Color, other.Permissions, role.Position)
			: null;
		return error;
	}

	/// <summary>Deletes a role.</summary>
	public async Task<string?> DeleteRoleAsync(SealedObjectId room, string id)
	{
		RoomEntry? entry = _rooms.GetValueOrDefault(room);
		if (entry is null)
		{
			return "Unknown room.";
		}
		string? error = await PostEventAsync(entry, RoomEventKind.DeleteRole, e => e with { RoleId = id });
		// The role still being there after posting means the delete was refused.
		error ??= entry.State?.Role(id) is null ? null : "You can't delete that role.";
		return error;
	}

	/// <summary>
	/// Sets a channel's overrides for a role: permissions given (<paramref name="allow"/>) and permissions taken away (<paramref name="deny"/>).
	/// </summary>
	public async Task<string?> SetChannelPermissionsAsync(SealedObjectId room, string channel, string role, RoomPermissions allow, RoomPermissions deny)
	{
		RoomEntry? entry = _rooms.GetValueOrDefault(room);
		if (entry is null)
		{
			return "Unknown room.";
		}
		string? error = await PostEventAsync(entry, RoomEventKind.SetChannelPermissions, e => e with { Channel = channel, RoleId = role, Allow = allow, Deny = deny });
		// A refused override leaves the old pair in place, so comparing with the requested pair
		// tells success from refusal.
		error ??= entry.State?.OverrideFor(channel, role) == (allow, deny)
			? null
			: "You can't change that channel's permissions for this role.";
		return error;
	}

	/// <summary>
	/// Sets a channel's overrides for one person directly: permissions given (<paramref name="allow"/>) and permissions taken away
	/// (<paramref name="deny"/>).
	/// </summary>
	public async Task<string?> SetUserPermissionsAsync(SealedObjectId room, string channel, UserId user, RoomPermissions allow, RoomPermissions deny)
	{
		RoomEntry? entry = _rooms.GetValueOrDefault(room);
		if (entry is null)
		{
			return "Unknown room.";
		}
		string? error = await PostEventAsync(entry, RoomEventKind.SetUserPermissions, e => e with { Channel = channel, Target = user, Allow = allow, Deny = deny });
		error ??= entry.State?.UserOverrideFor(channel, user) == (allow, deny)
			? null
			: "You can't change that person's permissions.";
		return error;
	}

	/// <summary>
	/// Bans someone from the room; if they were a member, the room's keys are rotated so they stop working for them.
	/// </summary>
	public async Task<string?> BanAsync(SealedObjectId room, UserId user)
	{
		RoomEntry? entry = _rooms.GetValueOrDefault(room);
		if (entry is null)
		{
			return "Unknown room.";
		}
		// Membership is read before the ban because after it the person is no longer listed as a
		// member.
		bool wasMember = entry.State?.IsMember(user) == true;
		string? error = await PostEventAsync(entry, RoomEventKind.Ban, e => e with { Target = user });
		// Keys are rotated only when the ban actually took effect and the person had been a
		// member.
		if (error is null && entry.State is { } after && after.Banned.Contains(user))
		{
			if (wasMember)
			{
				// Rotation follows the ban's clock so the new keys come after the removal.
				await RotateAsync(entry, after.Lamport);
			}
			return null;
		}
		return error ?? "You can't ban them (their role is the same as or above yours).";
	}

	/// <summary>Lifts a ban.</summary>
	public async Task<string?> UnbanAsync(SealedObjectId room, UserId user)
	{
		RoomEntry? entry = _rooms.GetValueOrDefault(room);
		if (entry is null)
		{
			return "Unknown room.";
		}
		string? error = await PostEventAsync(entry, RoomEventKind.Unban, e => e with { Target = user });
		return error ?? (entry.State?.Banned.Contains(user) == false ? null : "Only moderators and up can unban.");
	}

	/// <summary>
	/// Removes someone without a ban, rotating the room's keys once they're no longer a member.
	/// </summary>
	public async Task<string?> KickAsync(SealedObjectId room, UserId user)
	{
		RoomEntry? entry = _rooms.GetValueOrDefault(room);
		if (entry is null)
		{
			return "Unknown room.";
		}
		string? error = await PostEventAsync(entry, RoomEventKind.Kick, e => e with { Target = user });
		// Keys rotate only after the state shows them gone, so a refused kick leaves the keys as
		// they were.
		if (error is null && entry.State is { } after && !after.IsMember(user))
		{
			await RotateAsync(entry, after.Lamport);
		}
		// Still being a member after a kick with no post error means the kick was refused.
		return error ?? (entry.State?.IsMember(user) == true ? "You can't remove them (their role is the same as or above yours)." : null);
	}

	/// <summary>Adds someone to the room and grants them the keys they need.</summary>
	public async Task<string?> InviteAsync(SealedObjectId room, UserId user)
	{
		if (_rooms.GetValueOrDefault(room) is not { State: { } state } entry || !state.IsMember(Me))
		{
			return "You're not a member of that room.";
		}
		if (state.IsMember(user))
		{
			return "They're already a member.";
		}
		string? error = await PostEventAsync(entry, RoomEventKind.Invite, e => e with { Target = user });
		if (error is not null)
		{
			return error;
		}
		// The state keys are taken before the rotation below, so the newcomer gets the room-state
		// keys without the earlier channel keys.
		List<EpochKey> stateKeys = entry.Epochs.Where(e => e.Kind == EpochKind.State).ToList();
		if (state.Visibility == RoomVisibility.Private)
		{
			RoomState? nowMember = entry.State;
			if (nowMember is { } now)
			{
				await RotateChannelsAsync(entry, now, now.Lamport,
					[.. now.Channels.Where(c => now.CanView(Me, c.Id)).Select(c => c.Id)]);
				await GrantAsync(entry, user, stateKeys);
				return null;
			}
		}
		// A room that isn't private, or has no state after posting, gives the newcomer every key
		// held, history included.
		await GrantAsync(entry, user, [.. entry.Epochs]);
		return null;
	}

	/// <summary>
	/// Adds someone by their public key and the encryption key they showed you, and grants them the keys they need.
	/// <paramref name="label"/> is the name given with the request. Returns null on success.
	/// </summary>
	public async Task<string?> InviteKeyAsync(SealedObjectId room, PublicKey member, byte[] encryptionKey, string label = "")
	{
		ArgumentNullException.ThrowIfNull(member);
		ArgumentNullException.ThrowIfNull(encryptionKey);
		ArgumentNullException.ThrowIfNull(label);
		if (_rooms.GetValueOrDefault(room) is not { State: { } state } entry || !state.IsMember(Me))
		{
			return "You're not a member of that room.";
		}
		UserId user = new(member);
		if (state.IsMember(user))
		{
			return "They're already a member.";
		}
		// The length check comes after the membership checks, so an existing member gets that
		// message even when the key is also wrong.
		if (encryptionKey.Length != XWing.PublicKeyLength || label.Length > 64)
		{
			return "That isn't a usable key.";
		}
		string? error = await PostEventAsync(entry, RoomEventKind.InviteKey, e => e with { Target = user, MemberKey = encryptionKey, Name = label.Trim() });
		if (error is not null)
		{
			return error;
		}
		// As in InviteAsync, this is read before rotating so only the earlier state keys are
		// handed over.
		List<EpochKey> stateKeys = entry.Epochs.Where(e => e.Kind == EpochKind.State).ToList();
		if (state.Visibility == RoomVisibility.Private)
		{
			RoomState? nowMember = entry.State;
			if (nowMember is { } now)
			{
				await RotateChannelsAsync(entry, now, now.Lamport,
					[.. now.Channels.Where(c => now.CanView(Me, c.Id)).Select(c => c.Id)]);
				await GrantAsync(entry, user, stateKeys);
				return null;
			}
		}
		await GrantAsync(entry, user, [.. entry.Epochs]);
		return null;
	}

	/// <summary>
	/// Posts a padded relay payload to the room's main channel.
	/// </summary>
	public async Task<string?> PostRelayAsync(SealedObjectId room, byte[] payload)
	{
		ArgumentNullException.ThrowIfNull(payload);
		if (_rooms.GetValueOrDefault(room) is not { } entry)
		{
			return "Unknown room.";
		}
		byte[] padded;
		try
		{
			// Padding throws ArgumentException when the payload is too large, and that becomes a
			// message rather than an exception.
			padded = ForwardPadding.Pad(payload);
		}
		catch (ArgumentException)
		{
			return "Too big to forward.";
		}
		// Relays always go to the "main" channel.
		return await PostEventAsync(entry, RoomEventKind.Relay, e => e with { Channel = "main", Payload = padded });
	}

	/// <summary>
	/// The relay payloads one author posted in a room, in Lamport order, with their padding removed.
	/// </summary>
	public IReadOnlyList<byte[]> RelaysFrom(SealedObjectId room, UserId author)
	{
		ArgumentNullException.ThrowIfNull(author);
		return _rooms.GetValueOrDefault(room) is { } entry
			? [.. entry.Events.Values.Where(e => e.Kind == RoomEventKind.Relay && e.Author == author)
				.OrderBy(e => e.Lamport).ThenBy(e => Convert.ToHexString(e.Id)).Select(e => ForwardPadding.TryUnpad(e.Payload, out byte[] payload) ? payload : null).OfType<byte[]>()]
			: [];
	}


	/// <summary>
	/// Rotates the keys of every room you're a member of.
	/// </summary>
	public async Task RotateAllAsync()
	{
		// The list is copied first because rotating can change the rooms while this loop runs.
		foreach (RoomEntry entry in _rooms.Values.ToList())
		{
			if ((entry.State) is { } state && state.IsMember(Me))
			{
				await RotateAsync(entry, state.Lamport);
			}
		}
	}

	/// <summary>
	/// Searches the connected node's room listings.
	/// </summary>
	public async Task<IReadOnlyList<RoomListing>> SearchAsync(string? query)
		=> (await _connection.SearchRoomsAsync(query)).Directory?.Listings ?? [];

	/// <summary>
	/// Changes a room's name, topic, description and tags, and republishes its listing. Only for someone allowed to change room settings.
	/// </summary>
	public async Task<string?> UpdateAsync(SealedObjectId room, string name, string topic, string description, IReadOnlyList<string> tags)
	{
		if (_rooms.GetValueOrDefault(room) is not { State: { } state } entry || !state.Has(Me, RoomPermissions.ManageRoom))
		{
			return "You don't have permission to change this room's settings.";
		}
		string? error = await PostEventAsync(entry, RoomEventKind.Update, e => e with { Name = name.Trim(), Topic = topic.Trim(), Description = description.Trim(), Tags = tags });
		if (error is null)
		{
			await PublishListingAsync(entry);
		}
		return error;
	}

	/// <summary>
	/// Sets or clears (null) a room's picture (see <see cref="RoomPicture.IsAcceptable(ReadOnlySpan{byte})"/>). Only for someone allowed
	/// to change room settings, like <see cref="UpdateAsync"/>. Returns null on success.
	/// </summary>
	public async Task<string?> SetPictureAsync(SealedObjectId room, byte[]? picture)
	{
		if (_rooms.GetValueOrDefault(room) is not { State: { } state } entry || !state.Has(Me, RoomPermissions.ManageRoom))
		{
			return "You don't have permission to change this room's settings.";
		}
		if (picture is not null && !RoomPicture.IsAcceptable(picture))
		{
			return "That picture can't be used.";
		}
		// Clearing is sent as an empty picture, which PictureUrl treats as having none.
		string? error = await PostEventAsync(entry, RoomEventKind.SetPicture, e => e with { Picture = picture ?? [] });
		if (error is null)
		{
			await PublishListingAsync(entry);
		}
		return error;
	}

	/// <summary>
	/// A room's current picture as a data URL (what an <c>&lt;img src></c> needs), cached until the room's picture
	/// changes, or null if it has none (or isn't your room).
	/// </summary>
	public string? PictureUrl(SealedObjectId room)
	{
		byte[]? picture = _rooms.GetValueOrDefault(room)?.State?.Picture;
		if (picture is not { Length: > 0 })
		{
			return null;
		}
		string key = room.ToString();
		lock (_pictureUrls)
		{
			// The cache is checked by reference first and then by content, so a new but identical
			// byte array still reuses the encoded URL.
			if (_pictureUrls.TryGetValue(key, out (byte[] Bytes, string Url) cached) && (cached.Bytes == picture || cached.Bytes.AsSpan().SequenceEqual(picture)))
			{
				return cached.Url;
			}
			// The URL is always labelled PNG whatever the bytes hold.
			string url = "data:image/png;base64," + Convert.ToBase64String(picture);
			_pictureUrls[key] = (picture, url);
			return url;
		}
	}

	/// <summary>
	/// Pins or unpins a room on the connected node. Returns null on success, or the node's message.
	/// </summary>
	public async Task<string?> PinAsync(SealedObjectId room, bool pinned)
	{
		NodeReply reply = await _connection.PinRoomAsync(room, pinned);
		return reply.Ok ? null : reply.Message;
	}



	/// <summary>
	/// Creates an event of <paramref name="kind"/> (after <paramref name="with"/> shapes it), signs it, applies it locally, saves,
	/// and posts it (sealed with <paramref name="sealWith"/> if given).
	/// </summary>
	/// <remarks>Returns null on success, or the reason it failed.</remarks>
	private async Task<string?> PostEventAsync(RoomEntry entry, RoomEventKind kind, Func<RoomEvent, RoomEvent>? with = null, EpochKey? sealWith = null)
	{
		// The gate keeps events from being built one at a time, so two posts can't take the same
		// Lamport value or parents.
		await _gate.WaitAsync();
		RoomEvent signed;
		try
		{
			// Without state or at least one epoch key the event couldn't be sealed, so nothing is
			// created.
			if (entry.State is not { } before || entry.Epochs.Count == 0)
			{
				return "You don't have this room's keys yet.";
			}
			RoomEvent created = new()
			{
				Room = entry.Id,
				Author = Me,
				AuthorDevice = Device.DeviceKey.PublicKey,
				Lamport = before.Lamport + 1,
				Prev = before.Heads,
				SentAt = Now(),
				Kind = kind,
			};
			try
			{
				// Signing throws ArgumentException when a field is over its limit, and that
				// becomes the "too long" message.
				signed = Sign(with is null ? created : with(created));
			}
			catch (ArgumentException)
			{
				return "That's too long.";
			}
			// The event is applied and saved before it is sent, so the local state changes even
			// when the send fails later.
			AddVerified(entry, signed);
			await SaveAsync();
		}
		finally
		{
			_gate.Release();
		}
		// Listeners are told, and the event is sent, outside the gate so a slow network doesn't
		// block other posts.
		Changed?.Invoke();
		string? reason = await PostAsync(entry, signed, 0, sealWith);
		// MessageSent fires only for messages, reactions and entry requests that were sent without
		// error.
		if (reason is null && signed.Kind is RoomEventKind.Message or RoomEventKind.Reaction or RoomEventKind.EntryRequest)
		{
			MessageSent?.Invoke(entry.Id, signed);
		}
		return reason;
	}
}
