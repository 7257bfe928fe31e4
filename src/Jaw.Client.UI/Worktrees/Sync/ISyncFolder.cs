namespace Jaw.Client.UI.Worktrees.Sync;

/// <summary>
/// The local folder a worktree is mirrored into, addressed by "/"-separated paths relative to its
/// root. Each call answers null or false where the folder refused or failed.
/// </summary>
public interface ISyncFolder
{
    /// <summary>Where the folder is, for people.</summary>
    string Description { get; }

    /// <summary>Whether a file can stand here without its bytes (<see cref="CreatePlaceholderAsync"/>).</summary>
    bool SupportsPlaceholders { get; }

    /// <summary>Where a placeholder asks for its bytes, by worktree item id.</summary>
    Func<string, Task<byte[]?>>? Fetch { get; set; }

    /// <summary>Something in the folder changed.</summary>
    event Action? Changed;

    Task<IReadOnlyList<LocalEntry>?> ScanAsync();
    Task<byte[]?> ReadAsync(string path);
    Task<LocalEntry?> WriteAsync(string path, byte[]? data);
    Task<LocalEntry?> CreatePlaceholderAsync(string path, long size, string id);
    Task<bool> CreateFolderAsync(string path);
    Task<bool> DeleteAsync(string path);
    Task<bool> MoveAsync(string path, string newPath);
}
