using Jaw.Core.Profiles;
using Jaw.Core.Protocol;
using Jaw.Core.Rooms;

namespace Jaw.Bots;

// The bot's own account.
public sealed class BotSelf
{
    private readonly JawBot _bot;
    internal BotSelf(JawBot bot) => _bot = bot;

    // How this bot appears to others.
    public UserProfile? Profile => _bot.Id is { } id ? _bot.ProfilesOrThrow.Get(id) : null;

    // `PromotedRoom` must be a public, listed room this bot's in: naming any other is refused before
    // anything is saved.
    public async Task SetProfileAsync(string? displayName = null, string? statusMessage = null,
        long statusUntil = 0, byte[]? picture = null, bool removePicture = false, ProfileDetails? about = null)
    {
        var previous = Profile;
        // The check only runs when the promoted room changes, so keeping the current one never
        // triggers a lookup.
        if (about?.PromotedRoom is { } wanted && wanted != previous?.PromotedRoom)
        {
            // Refused when the room is unknown or not public, or when the bot has no id or isn't a
            // member.
            var refused = _bot.RoomsOrThrow.Get(wanted)?.State is not { Visibility: RoomVisibility.Public } state ||
                _bot.Id is not { } me || !state.IsMember(me);
            if (!refused)
                refused = await _bot.RoomsOrThrow.ListingAsync(wanted).ConfigureAwait(false) == null;
            if (refused)
                throw new BotException("A bot can only promote a public, listed room it's in.");
        }
        // A null argument keeps the previous value, falling back to the configured name and "".
        // The status expiry is kept only when no new status is given, so a new status without
        // `statusUntil` saves 0.
        JawBot.Check(await _bot.ProfilesOrThrow.SaveAsync(displayName ?? previous?.DisplayName ?? _bot.Options.Name,
            statusMessage ?? previous?.StatusMessage ?? "",
            statusMessage == null ? previous?.StatusUntil ?? 0 : statusUntil, picture, removePicture, about)
                .ConfigureAwait(false));
    }

    public Task SetPresenceAsync(ProfileMessages.PresenceChoice choice) => _bot.ProfilesOrThrow.SetChoiceAsync(choice);

    // Just the avatar: the rest of the profile stays the way it is. `crop` is the part of the image to use.
    public Task SetPictureAsync(byte[] image, (int X, int Y, int Shortest)? crop = null) =>
        SetProfileAsync(picture: BotPicture.FromImage(image, crop));
}
