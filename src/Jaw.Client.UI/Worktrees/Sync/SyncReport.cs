namespace Jaw.Client.UI.Worktrees.Sync;

/// <summary>
/// What a sync did, and what it could not. Besides the totals, the flags say
/// where a surface couldn't be looked at.
/// </summary>
public sealed class SyncReport
{
    public bool FolderUnavailable { get; set; }
    public bool WorktreeUnavailable { get; set; }
    public int Uploaded { get; set; }
    public int Downloaded { get; set; }
    public int Conflicts { get; set; }
    public int Failed { get; set; }
    public List<string> Notes { get; } = [];
}
