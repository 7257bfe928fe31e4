namespace Jaw.Client.UI.Worktrees.Sync;

/// <summary>
/// The worktree side of a <see cref="FolderSync"/>: its entries and the changes sent to it. The
/// calls that change it answer an error for people, or null when it worked.
/// </summary>
public interface IWorktreeRemote
{
    /// <summary>Whether the worktree is loaded and can be read.</summary>
    bool IsReady { get; }

    /// <summary>The name a conflicting copy carries.</summary>
    string MyName { get; }

    IReadOnlyList<RemoteEntry> Entries();

    /// <summary>Whether the entry is in the worktree's trash.</summary>
    bool IsDeleted(string id);

    /// <summary>Whether this member may delete the entry.</summary>
    bool MayDelete(string id);

    Task<byte[]?> LoadAsync(string id);
    Task<string?> DeleteAsync(string id);
    Task<string?> SetTextAsync(string id, string text);
    Task<string?> UploadVersionAsync(string id, byte[] bytes);
    Task<(string? Id, string? Error)> CreateFileAsync(string? parent, string name, byte[] bytes);
    Task<(string? Id, string? Error)> CreateFolderAsync(string? parent, string name);
    Task<string?> MoveAsync(string id, string? parent, string name);
}
