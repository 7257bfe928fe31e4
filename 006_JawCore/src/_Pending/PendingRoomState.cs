// PLACEHOLDER (not for commit to main): replaced by the real snapshot restore.
namespace Jaw.Core.Rooms { partial class RoomState { public bool RestoreSnapshot(byte[] snapshot, bool trusted) => throw new NotImplementedException(); public bool AllowsBeforeBase(RoomEvent e) => throw new NotImplementedException(); } }
