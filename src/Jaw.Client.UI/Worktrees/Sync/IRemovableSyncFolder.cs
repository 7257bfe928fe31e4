namespace Jaw.Client.UI.Worktrees.Sync;

/// <summary>A sync folder the system knows of, which must be taken down when sync is turned off.</summary>
public interface IRemovableSyncFolder
{
    void Remove();
}
