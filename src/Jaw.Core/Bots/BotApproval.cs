/*
 * Supports approving a bot into a room: a role id and a display name for the bot, whether an
 * approver may approve it, which requested permissions can be granted or are still missing, and
 * text about what it can read. Every method only reads RoomState.
 */
namespace Jaw.Core.Bots;

using Jaw.Core.Identity;
using Jaw.Core.Rooms;

public static class BotApproval
{
    public static string RoleIdFor(UserId bot)
    {
        ArgumentNullException.ThrowIfNull(bot);
        // Lowercasing keeps the id the same whatever letter case the fingerprint uses.
        return "bot-" + bot.Key.Fingerprint().ToLowerInvariant();
    }

    public static string RoleNameFor(BotProfile bot)
    {
        ArgumentNullException.ThrowIfNull(bot);
        var name = bot.Name.Trim();
        return name.Length <= 32 ? name : name[..32];
    }

    public static bool CanApprove(RoomState state, UserId approver, UserId bot)
    {
        ArgumentNullException.ThrowIfNull(state);
        // ManageRoles is always needed; a bot that is not yet a member also needs the approver to
        // hold Invite.
        return state.Has(approver, RoomPermissions.ManageRoles) &&
            (state.IsMember(bot) || state.Has(approver, RoomPermissions.Invite));
    }

    public static RoomPermissions Grantable(
        RoomState state, UserId approver, BotProfile bot)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(bot);
        // Only permissions both requested and held by the approver survive, and the mask clears
        // bit 31.
        return bot.RequestedPermissions & state.PermissionsOf(approver) &
            (RoomPermissions)0x7fffffff;
    }

    public static RoomPermissions Missing(RoomState state, BotProfile bot)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(bot);
        // For example, requested 0b0110 with 0b0010 held gives 0b0100; non-members get None.
        return state.IsMember(bot.Id)
            ? bot.RequestedPermissions & ~state.PermissionsOf(bot.Id)
            : RoomPermissions.None;
    }

    public static string ReadAccess(RoomState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Public rooms also expose history from before the bot joined.
        return state.Visibility == RoomVisibility.Public
            ? "It will be able to read every message in this room, including everything said before it joined."
            : "It will be able to read every message in this room from now on, like any member.";
    }
}
