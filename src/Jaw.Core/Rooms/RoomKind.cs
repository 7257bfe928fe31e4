namespace Jaw.Core.Rooms;

// A room's kind decides where its channels live and what users can do in them.
//
//  - SingleChannel: the one channel IS the room.
//
//  - MultiChannel: several channels inside one enclosing space.
//
//  - Direct: a private conversation between two users.
//
//  - Personal: a space belonging to a single user.
public enum RoomKind : uint
{
    /// <summary>
    /// Numbering starts at 1, so a zero read from a packet or default field matches no kind.
    /// </summary>
    SingleChannel = 1,
    MultiChannel = 2,
    Direct = 3,
    Personal = 4,
    BotTest = 5,     // a room for trying out a bot
    BotMessage = 6,  // a bot's messages to one user
}
