namespace Jaw.Core.Worktrees;

/// <summary>One change of a line diff: <paramref name="Length"/> lines of the old text from
/// <paramref name="Start"/> are replaced by <paramref name="Lines"/>.</summary>
public sealed record LineHunk(int Start, int Length, IReadOnlyList<string> Lines);
