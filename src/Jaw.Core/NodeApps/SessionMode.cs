namespace Jaw.Core.NodeApps;

// The mode of an app session: one member's own conversation, the
// whole room's, or the room's under pseudonyms.
public enum SessionMode
{
    /// <summary>
    /// One session runs in one mode; unlike AppModes, this is not a flag set.
    /// </summary>
    Individual,
    Room,
    RoomPseudonyms
}
