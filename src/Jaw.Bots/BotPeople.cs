using System.Linq;
using Jaw.Core.Bots;
using Jaw.Core.Identity;
using Jaw.Core.Naming;
using Jaw.Core.Profiles;
using Jaw.Core.Protocol;
using static Jaw.Core.Protocol.ProfileMessages;
using Jaw.Core.Rooms;

namespace Jaw.Bots;

/// <summary>
/// Names, profiles, presence, and the room and bot directories, as the bot reads them. <c>bot.People</c>.
/// </summary>
public sealed class BotPeople
{
    private readonly JawBot _bot;

    internal BotPeople(JawBot bot) => _bot = bot;

    /// <summary>Who holds a <c>@handle</c>, or <see langword="null"/> if nobody does.</summary>
    public async Task<UserId?> FindHandleAsync(string handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        // A leading @ is optional. A handle that won't normalise is reported as unheld and never
        // queried.
        if (!Handle.TryNormalize(handle.TrimStart('@'), out var normalized, out _)) return null;

        var reply = await _bot.ConnectionOrThrow.QueryHandleAsync(normalized).ConfigureAwait(false);
        // Only claimed or expiring handles that have a holder count as held; any other state gives
        // null.
        return reply.Handle is { State: HandleState.Confirmed or HandleState.Locked, Holder: { } holder }
            ? holder.Id
            : null;
    }

    /// <summary>The held handles that start with <paramref name="prefix"/>, with their holders.</summary>
    public async Task<IReadOnlyList<(string Handle, UserId Holder)>> SearchHandlesAsync(string prefix)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        var results = await _bot.ConnectionOrThrow.SearchHandlesAsync(prefix.TrimStart('@')).ConfigureAwait(false);
        var matches = new List<(string Handle, UserId Holder)>();
        // Results without a holder are dropped, so the list can be shorter than what the search
        // returned.
        matches.AddRange(results.Where(r => r.Holder is not null).Select(r => (r.Handle, r.Holder!.Id)));
        return matches.AsReadOnly();
    }

    /// <summary>Somebody's profile, or <see langword="null"/> if none came back.</summary>
    public async Task<UserProfile?> ProfileAsync(UserId user)
    {
        ArgumentNullException.ThrowIfNull(user);
        var reply = await _bot.ConnectionOrThrow.GetProfilesAsync([user], []).ConfigureAwait(false);
        // Only the profile whose Id matches the requested user is taken; any other profile in the
        // reply is ignored.
        return reply.Users.FirstOrDefault(p => p.Id == user);
    }

    /// <summary>The availability of the given users, as far as it is reported.</summary>
    public async Task<IReadOnlyDictionary<UserId, Availability>> PresenceAsync(IReadOnlyList<UserId> users)
    {
        ArgumentNullException.ThrowIfNull(users);
        var reply = await _bot.ConnectionOrThrow.GetPresenceAsync(users).ConfigureAwait(false);
        // Copied into a new dictionary. Users the reply leaves out are simply absent.
        return reply.ToDictionary(p => p.Key, p => p.Value);
    }

    /// <summary>A member's display name.</summary>
    public string NameOf(UserId user) => _bot.NameOf(user);

    /// <summary>The rooms listed for this bot, or none.</summary>
    public async Task<IReadOnlyList<RoomListing>> ListRoomsAsync()
        => (await _bot.RoomsOrThrow.ListRoomsAsync().ConfigureAwait(false))?.Listings ?? [];

    /// <summary>Rooms matching <paramref name="query"/>.</summary>
    public Task<IReadOnlyList<RoomListing>> SearchRoomsAsync(string query) => _bot.RoomsOrThrow.SearchAsync(query);

    /// <summary>Bots matching <paramref name="query"/>.</summary>
    public Task<IReadOnlyList<BotProfile>> SearchBotsAsync(string query) => _bot.ConnectionOrThrow.SearchBotsAsync(query);

    /// <summary>A bot's profile, or <see langword="null"/>.</summary>
    public Task<BotProfile?> BotAsync(UserId bot) => _bot.ConnectionOrThrow.GetBotProfileAsync(bot);
}
