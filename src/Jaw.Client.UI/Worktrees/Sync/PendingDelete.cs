/*
 * Immutable record of an id, path, folder flag and MayDelete flag; instances with equal fields
 * compare equal.
 */
namespace Jaw.Client.UI.Worktrees.Sync;

public sealed record PendingDelete(string Id, string Path, bool IsFolder, bool MayDelete);
