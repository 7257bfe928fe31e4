namespace Jaw.Core.Rooms;

// A room ownership change.
public enum OwnershipChange : uint
{
    /// <summary>
    /// Values start at 1, so 0 is no change.
    /// </summary>
    Grant = 1,
    Remove = 2,
    Enact = 3,
    Cancel = 4,
    StepDown = 5,
    Snapshot = 6
}
