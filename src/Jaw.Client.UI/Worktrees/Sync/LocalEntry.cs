namespace Jaw.Client.UI.Worktrees.Sync;

/// <summary>One local file — or, with <see cref="IsPlaceholder"/>, a directory still in cloud state.</summary>
public sealed record LocalEntry(
    string Path,
    bool IsFolder,
    long Size,
    long ModifiedTicks,
    bool IsPlaceholder = false
);
