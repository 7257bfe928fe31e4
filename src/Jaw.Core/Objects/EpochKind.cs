namespace Jaw.Core.Objects;

// The two kinds of history an epoch tracks: the message log and the
// room state log. Each has its own sequence counter.
public enum EpochKind : uint
{
    /// <summary>
    /// Explicit values; each kind keeps its own sequence counter.
    /// </summary>
    Messages = 0,
    State = 1
}
