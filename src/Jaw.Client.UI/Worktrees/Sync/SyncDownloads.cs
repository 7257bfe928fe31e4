namespace Jaw.Client.UI.Worktrees.Sync;

/// <summary>How much of a worktree's content a sync downloads; <see cref="SyncSettings.AlwaysKeep"/> adds to it.</summary>
public enum SyncDownloads { Everything, TextOnly, Picked }
