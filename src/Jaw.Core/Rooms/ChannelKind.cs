namespace Jaw.Core.Rooms;

// The kind of a channel in a room.
public enum ChannelKind : uint
{
    /// <summary>
    /// Text is zero and so is the default value.
    /// </summary>
    Text = 0,
    Voice = 1,
    // A channel holding a worktree of files.
    Worktree = 2,
    // A channel mounting one platform-node app.
    App = 3
}
