using Jaw.Core.Identity;

namespace Jaw.Core.Rooms;

/// <summary>
/// A file snapshot seen through the quorum lens: which members attest the same content, which
/// disagree, whether the snapshot counts, and whether it is disputed.
/// </summary>
public sealed record SnapshotStanding(RoomEvent Snapshot, IReadOnlyList<UserId> Matched,
    IReadOnlyList<UserId> Mismatched, bool Counts)
{
    /// <summary>
    /// One mismatching member is enough to mark it disputed, regardless of Counts, so a snapshot
    /// can count and be disputed together.
    /// </summary>
    public bool Disputed => Mismatched.Count > 0;
}
