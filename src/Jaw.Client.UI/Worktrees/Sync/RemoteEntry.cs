namespace Jaw.Client.UI.Worktrees.Sync;

/// <summary>One store entry.</summary>
/// <param name="IsText">Whether the entry's content is text.</param>
/// <param name="Token">The store's optimistic-concurrency handle.</param>
/// <param name="Size">Byte size.</param>
public sealed record RemoteEntry(
    string Id,
    string? Parent,
    string Name,
    bool IsFolder,
    bool IsText,
    string? Token,
    long Size
);
