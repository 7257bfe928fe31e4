using Jaw.Core.Rooms;

namespace Jaw.Core.Bots;

// What a raw permission bit set means in words, for showing to a
// reader.
public static class PermissionWords
{
    // One line per bit set, in definition order. The text says what
    // the bit lets the app or bot do where it holds it.
    public static IReadOnlyList<string> Describe(RoomPermissions permissions)
    {
        var words = new List<string>();
        // A flag is listed if any of its bits is set in the input; bits with no entry below
        // produce no text.
        void Add(RoomPermissions flag, string text)
        {
            if ((permissions & flag) != 0)
            {
                words.Add(text);
            }
        }

        // The output order follows these calls, not bit value, so reordering them changes what a
        // reader sees.
        Add(RoomPermissions.ViewChannel, "Read channels");
        Add(RoomPermissions.SendMessages, "Send messages");
        Add(RoomPermissions.Invite, "Invite people");
        Add(RoomPermissions.ManageMessages, "Delete other people's messages");
        Add(RoomPermissions.Kick, "Remove people");
        Add(RoomPermissions.Ban, "Ban people");
        Add(RoomPermissions.EditOwnMessages, "Edit its own messages");
        Add(RoomPermissions.DeleteOwnMessages, "Delete its own messages");
        Add(RoomPermissions.ManageChannel, "Rename channels");
        Add(RoomPermissions.ManageChannelPermissions,
            "Set channel permissions");
        Add(RoomPermissions.ManageChannels, "Create and delete channels");
        Add(RoomPermissions.ManageRoles, "Manage roles");
        Add(RoomPermissions.ManageRoom,
            "Change the room's name and description");
        Add(RoomPermissions.EditFiles, "Add and edit files in worktrees");
        Add(RoomPermissions.DeleteFiles, "Delete files in worktrees");
        Add(RoomPermissions.ManageFiles, "Lock and unlock files in worktrees");
        Add(RoomPermissions.Connect, "Join voice channels");
        Add(RoomPermissions.Speak, "Speak in voice channels");
        Add(RoomPermissions.ManageApps, "Add app channels");
        Add(RoomPermissions.EmbedApps, "Put apps in messages");
        // Administrator is listed like any other bit, after the rest, even though it implies them.
        Add(RoomPermissions.Administrator, "Do everything (administrator)");

        return words;
    }
}
