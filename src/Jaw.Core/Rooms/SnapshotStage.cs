namespace Jaw.Core.Rooms;

// A worktree snapshot arrives as Begin, some number of Data chunks and End.
// Values are protocol-fixed: they ride in the signed room packet.
public enum SnapshotStage : uint
{
    /// <summary>
    /// Zero is the default and marks no stage. A real transfer uses only 1 to 3, in order.
    /// </summary>
    None = 0,
    Begin = 1,
    Data = 2,
    End = 3,
}
