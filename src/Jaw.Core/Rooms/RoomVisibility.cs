namespace Jaw.Core.Rooms;

// Who can find and join a room.
public enum RoomVisibility : uint
{
    /// <summary>
    /// Zero is not defined, so a default value is neither public nor private.
    /// </summary>
    Public = 1,   // published in the directory, anyone may join
    Private = 2,  // hidden, join by invite only
}
