namespace Jaw.Server.Timelines;

/// <summary>What <see cref="TimelineStore"/> did with an entry or a like.</summary>
public enum TimelineAccept
{
    /// <summary>Stored: new to this node.</summary>
    Added,

    /// <summary>Already held.</summary>
    Known,

    /// <summary>Not kept here, without fault: an unknown kind, a blocked or unfollowed author, no target.</summary>
    Ignored,

    /// <summary>Refused: a bad signature, an unauthorized device or handle, over a daily limit.</summary>
    Refused,

    /// <summary>Not kept: the room for other nodes' timelines is full.</summary>
    Full
}
