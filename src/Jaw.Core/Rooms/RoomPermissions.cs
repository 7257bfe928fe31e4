namespace Jaw.Core.Rooms;

// What a member of a room is allowed to do. Plain flags; roles just hand out sets of them.
//
//  - Administrator bypasses every check.
//  - The "Own" variants widen a basic permission to the member's own messages.
[Flags]
public enum RoomPermissions : uint
{
    /// <summary>
    /// Bits 0 to 19 are in use but not declared in order: bits 10 and 11 sit between 5 and 6. A new
    /// permission needs the next free bit below 31, and bits above 19 must also be added to All.
    /// </summary>
    None = 0,
    SendMessages = 1 << 0,          // post text
    Invite = 1 << 1,                // add people to the room
    ManageMessages = 1 << 2,        // delete other members' messages
    Kick = 1 << 3,                  // remove members
    Ban = 1 << 4,                   // bar people from rejoining
    ManageChannels = 1 << 5,        // create / rename / delete channels
    ManageChannelPermissions = 1 << 10, // set the per-role permission overrides of one channel
        ManageChannel = 1 << 11,        // edit metadata of one channel
    ManageRoles = 1 << 6,           // create / edit roles and assign them to members
    ManageRoom = 1 << 7,            // edit room settings (name, description, kind)
    EditOwnMessages = 1 << 8,       // edit your own messages
    DeleteOwnMessages = 1 << 9,     // delete your own messages
    ViewChannel = 1 << 12,          // read a channel's timeline
    EditFiles = 1 << 13,            // edit files
    DeleteFiles = 1 << 14,          // delete files
    ManageFiles = 1 << 15,          // manage files
    Connect = 1 << 16,              // join a voice channel of the room
    Speak = 1 << 17,                // transmit audio in a voice channel.
    ManageApps = 1 << 18,           // manage bots and apps
    EmbedApps = 1 << 19,            // embed apps
    /// <summary>
    /// Written as 1u because a signed 1 &lt;&lt; 31 is negative and is not a valid uint constant.
    /// </summary>
    Administrator = 1u << 31,       // everything
    /// <summary>The permissions that can be granted within a single channel.</summary>
    ChannelScoped = SendMessages | ManageMessages | EditOwnMessages | DeleteOwnMessages
                    | ManageChannelPermissions | ManageChannel | ViewChannel
                    | EditFiles | DeleteFiles | ManageFiles | Connect | Speak | EmbedApps,
    /// <summary>Every permission.</summary>
    All = 0xFFFFFu | Administrator,
    /// <summary>The bits a role or channel grant may carry.</summary>
    Supported = All,
    /// <summary>The bits a room-wide user grant may carry: all but Administrator, which only a role hands out.</summary>
    UnassignableChannel = All & ~Administrator,
    /// <summary>What the built-in <c>everyone</c> role starts with (<see cref="RoomRoleDefinition.DefaultEveryone"/>).</summary>
    Default = SendMessages | Invite | EditOwnMessages | DeleteOwnMessages | ViewChannel,
}
