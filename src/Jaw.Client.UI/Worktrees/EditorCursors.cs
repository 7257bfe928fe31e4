namespace Jaw.Client.UI.Worktrees;

/// <summary>
/// Remote authors' cursors, four parallel per-author arrays: positions, selection ends, names, and CSS colors.
/// </summary>
public sealed record EditorCursors(int[] Positions, int[] Ends, string[] Names, string[] Colors)
{
    /// <summary>
    /// No cursors: no authors.
    /// </summary>
    public static EditorCursors None { get; } = new([], [], [], []);
}
