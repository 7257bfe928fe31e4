/*
 * Names the kinds of operation on worktree entries, numbered one through seven.
 */
namespace Jaw.Core.Worktrees;

public enum WorktreeOp : uint
{
    /// <summary>
    /// No member is zero, so a default value names no operation.
    /// </summary>
    Create = 1,
    Move = 2,
    Delete = 3,
    Restore = 4,
    SetContent = 5,
    Lock = 6,
    Unlock = 7,
}
