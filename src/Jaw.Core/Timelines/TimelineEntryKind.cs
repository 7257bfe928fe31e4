namespace Jaw.Core.Timelines;

// What a timeline entry is. The numbers are protocol — they are part of every signed timeline
// packet, so never renumber them.
public enum TimelineEntryKind : uint
{
    Post = 1,    // a new head of the tree
    Reply = 2,   // a direct child of one specific entry
    /// <summary>
    /// Unlike Hide, this one cannot be undone.
    /// </summary>
    Delete = 3,  // the author's own entry goes, permanently
    /// <summary>
    /// The entry's content stays and only its display changes.
    /// </summary>
    Hide = 4,    // remove it from display without erasing it
    Edit = 5,    // the author's change to one of their own entries (Target); no ReplyTo of its own
}
