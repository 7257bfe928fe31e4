namespace Jaw.Core.Rooms;

// The kind of a room chain event. A room is a signed hash-chain event log per channel; these are
// its event types. The root creation event becomes the room's id.
//
// The numeric values are fixed (append-only) — they are part of every signed room packet
// (PacketType.RoomEvent), so NEVER renumber these.
public enum RoomEventKind : uint
{
    /// <summary>
    /// Numbering starts at 1, so a zeroed kind field is never a valid event. New kinds go at the
    /// end with the next unused number. Reusing a retired number would make old signed packets read
    /// as a different event.
    /// </summary>
    Create = 1,          // root event (previous = none); name/ownerNodeId/... + the first channel
    Message = 2,         // a chat message into a channel
    Join = 3,            // a member joined (might have been invited)
    Invite = 4,          // an owner/admin invited someone
    Leave = 5,           // a member left
    Kick = 6,            // a member was removed
    SetRole = 7,         // assigned a role
    Update = 8,          // edited room metadata (name/description) and/or owner id
    CreateChannel = 9,   // created a new channel
    Edit = 10,           // edited a message
    Delete = 11,         // deleted a message (no longer displayed)
    Ban = 12,
    Unban = 13,
    UpsertRole = 14,     // created or edited a role (name/color/permissions)
    DeleteRole = 15,     // deleted a role (members holding it lose it)
    SetChannelPermissions = 16, // a role's permission overrides in one channel
    AssignRoles = 17,    // a member's role list within the room (with SetRole)
    Command = 18,        // a slash-command invocation (`/name args…`), delivered to the bot/app
    ComponentMessage = 19, // bot/app speaks with interaction components (buttons, selects)
    Interaction = 20,    // a user clicked a component / submits a modal; delivered to the bot/app
    FileMessage = 21,    // messages that contain sent files
    LinkPreview = 22,    // a link preview for a message
    SetUserPermissions = 23, // a user's permission overrides in one channel
    UpdateChannel = 24, // edit a channel
    DeleteChannel = 25, // removes a channel
    Ownership = 26, // transfer ownership
    Snapshot = 27,  // snapshot of the current room state
    /// <summary>
    /// Unlike CreateChannel, this takes a timeline that already exists, so its history comes along
    /// rather than a fresh channel starting empty.
    /// </summary>
    AddChannel = 28, // attaches an existing timeline to the room as a new channel
    WorktreeChange = 29,  // worktree update
    TextEdit = 30,  // text edit
    TextCursor = 31, // cursor update
    SetPicture = 32,   // sets a picture
    WorktreeSnapshot = 33, // full worktree state, for snapshot transfer
    SnapshotCheck = 34, // checks whether a snapshot is needed
    VersionLabel = 35, // labels a new version
    PinMessage = 36, // pins a message
    TextSplit = 37, // splits text content
    ControlKey = 38,   // carries a room control key
    InviteKey = 39,    // carries a key to an invited member
    /// <summary>
    /// The carried packet is for someone else to pass on. The relaying peer is not its audience.
    /// </summary>
    Relay = 40, // a packet handed to someone else to forward
    /// <summary>
    /// One logical event goes out as several sealed copies, one per recipient key.
    /// SealedCopiesPurpose tells the two batch uses apart.
    /// </summary>
    SealedCopies = 41, // one event sealed under several per-recipient keys at once
    Delivery = 42, // a delivery receipt
    AppChanged = 43, // an app's registration changed
    Setting = 44, // setting an app setting
    Reaction = 45, // a reaction to a message
    Annotation = 46, // a note attached to a message
    EntryRequest = 47, // asks to join a room
    BotApproved = 48, // a bot was let into the room
    NodeAppMoment = 49, // a node app's place changed (sent live)
    AppState = 50, // an app's live state on a file (sent live)
}
