namespace Jaw.Client.UI.Worktrees.Sync;

/// <summary>The host's side of folder sync: choosing a local folder and opening it.</summary>
public interface ISyncFolderHost
{
    /// <summary>Why folder sync can't be used here, or null when it can.</summary>
    string? Unavailable { get; }

    /// <summary>Whether the user picks the folder (else <see cref="Suggest"/> decides).</summary>
    bool PicksFolders { get; }

    /// <summary>A folder, for people.</summary>
    string Describe(string folder);

    /// <summary>The folder offered first for a room's worktree.</summary>
    string Suggest(string room, string worktree);

    /// <summary>The folder chosen, or null when the user cancelled.</summary>
    Task<string?> ChooseAsync(string suggested);

    /// <summary>Opens a folder for a room's worktree; <paramref name="interactive"/> when the user
    /// is there to answer.</summary>
    Task<(ISyncFolder? folder, string? problem)> OpenAsync(string folder, string room, string worktree, bool interactive);
}
