namespace Jaw.Core.Rooms;

public sealed partial class RoomState
{
}
