namespace Jaw.Core.Worktrees;

// Which of a text document's two sides an edit is aligned to.
public enum TextSide : uint
{
    /// <summary>
    /// Left is 0 and is the default when no side is set.
    /// </summary>
    Left = 0,
    Right = 1,
}
