namespace Jaw.Core.Worktrees;

// What a live entry in a worktree is.
public enum WorktreeItemType : uint
{
    /// <summary>
    /// None is the zero default, so an unset type never reads as a file.
    /// </summary>
    None = 0,
    File = 1,
    Folder = 2,
}
