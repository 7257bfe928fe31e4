using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Jaw.Client.UI.Worktrees.Sync;

namespace Jaw.Client.Windows.Sync;

/// <summary>
/// A folder on this computer, kept in step with the worktree. The sync engine decides what
/// moves where; this only says how a standard disk folder lists, reads and stores files.
/// </summary>
/// <remarks>
/// Symlinks and junctions are skipped entirely: following one could carry the walk, and so
/// the sync, out of the folder (or around a loop).
/// </remarks>
public class DiskSyncFolder : ISyncFolder, IDisposable
{
    /// <summary>Files bigger than this aren't pulled down; sync is for what a person edits by hand.</summary>
    public const long MaxFileBytes = 200L << 20;

    private readonly string _root;
    private FileSystemWatcher? _watcher;

    public DiskSyncFolder(string root, bool watch = true)
    {
        // Full path without a trailing separator, so Resolve can match "root + separator" as a
        // prefix; "C:\Sync\" and "C:\Sync" become the same root.
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // Created up front so the watcher and the first scan have a folder to look at; an existing
        // folder is left as it is.
        Directory.CreateDirectory(_root);
        if (watch)
        {
            try
            {
                _watcher = new FileSystemWatcher(_root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                };
                // Every kind of change is reported the same way, with no path; the engine rescans
                // rather than trusting single events.
                _watcher.Changed += (_, _) => Changed?.Invoke();
                _watcher.Created += (_, _) => Changed?.Invoke();
                _watcher.Deleted += (_, _) => Changed?.Invoke();
                _watcher.Renamed += (_, _) => Changed?.Invoke();
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e) when (e is IOException or ArgumentException or PlatformNotSupportedException)
            {
                // No watcher just means the worktree is only checked when this app looks at it.
                _watcher = null;
            }
        }
    }

    public string Root => _root;
    public virtual string Description => _root;
    /// <summary>A plain folder has no way to show a file without its bytes; a provider that
    /// does says so.</summary>
    public virtual bool SupportsPlaceholders => false;

    /// <summary>The folder's own cloud-placeholder support (Windows Cloud Files) isn't part
    /// of this layer; it asks for the bytes through this.</summary>
    public Func<string, Task<byte[]?>>? Fetch { get; set; }

    public event Action? Changed;

    protected void RaiseChanged() => Changed?.Invoke();

    public virtual Task<IReadOnlyList<LocalEntry>?> ScanAsync()
    {
        if (!Directory.Exists(_root))
        {
            // The folder is missing right now (unplugged or renamed); that is not the same
            // as empty, so the whole pass is put off instead of treated as "you removed everything".
            return Task.FromResult<IReadOnlyList<LocalEntry>?>(null);
        }

        List<LocalEntry> entries = new();
        try
        {
            Walk(new DirectoryInfo(_root), "", 0, entries);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A folder that can't be read might hide anything; put the pass off too.
            return Task.FromResult<IReadOnlyList<LocalEntry>?>(null);
        }
        return Task.FromResult<IReadOnlyList<LocalEntry>?>(entries);
    }

    private void Walk(DirectoryInfo dir, string prefix, int depth, List<LocalEntry> entries)
    {
        // Depth 0 is the root, so at most 33 levels are listed; anything deeper is left out of the
        // scan silently.
        if (depth > 32)
        {
            return; // Deep enough to be a loop.
        }
        foreach (FileSystemInfo info in dir.EnumerateFileSystemInfos())
        {
            // Links and junctions are dropped before recursing, so neither their contents nor
            // their targets ever reach the entry list.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0 && !IsOwnPlaceholder(info))
            {
                continue;
            }
            if (IsMetadata(info.Name))
            {
                continue;
            }
            // Entry paths always use '/' and are relative to the root, e.g. "docs/a.txt", whatever
            // the platform separator is.
            string path = prefix.Length == 0 ? info.Name : prefix + "/" + info.Name;
            if (info is DirectoryInfo folder)
            {
                // Folders are reported with size and time 0; only their presence matters to the
                // sync.
                entries.Add(new LocalEntry(path, true, 0, 0, false));
                Walk(folder, path, depth + 1, entries);
            }
            else if (info is FileInfo file)
            {
                entries.Add(Describe(path, file));
            }
        }
    }

    /// <summary>How a file on disk is reported to the sync: its size and last write time.</summary>
    protected virtual LocalEntry Describe(string path, FileInfo file)
        => new LocalEntry(path, false, file.Length, file.LastWriteTimeUtc.Ticks, false);

    /// <remarks>Whether a reparse point is one this folder placed itself rather than a
    /// symlink or junction; only those are walked into and resolved. A plain folder places
    /// none, so every reparse point stays excluded.</remarks>
    protected virtual bool IsOwnPlaceholder(FileSystemInfo info)
        => false;

    /// <summary>What counts as sync bookkeeping rather than something to mirror. Off by default:
    /// a plain folder mirrors every file, exactly as it sits there.</summary>
    protected virtual bool IsMetadata(string name)
        => false;

    public virtual Task<byte[]?> ReadAsync(string path)
    {
        string? full = Resolve(path);
        if (full is null)
        {
            return Task.FromResult<byte[]?>(null);
        }
        try
        {
            FileInfo file = new(full);
            // Missing and oversized files both read as null, so the caller can't tell them apart
            // from a locked file.
            if (!file.Exists || file.Length > MaxFileBytes)
            {
                return Task.FromResult<byte[]?>(null);
            }
            using FileStream stream = new(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Sized from the open stream, not the earlier FileInfo, so a file that changed in
            // between is still read whole or fails.
            byte[] bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            return Task.FromResult<byte[]?>(bytes);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult<byte[]?>(null); // Still flushing/locked; the next pass gets it.
        }
    }

    public virtual Task<LocalEntry?> WriteAsync(string path, byte[]? data)
    {
        // A null payload is a caller error and throws; every disk failure after this returns null
        // instead.
        ArgumentNullException.ThrowIfNull(data);
        string? full = Resolve(path);
        if (full is null || !MakeParents(full))
        {
            return Task.FromResult<LocalEntry?>(null);
        }
        // To a temp next to it, then move; a crash or a reader mid-read sees the old file, not half of the new one.
        string part = full + ".jawpart";
        try
        {
            // If a stale ".jawpart" is left from an earlier crash, it is overwritten here.
            File.WriteAllBytes(part, data);
            // Overwrite is on: a pulled file replaces whatever the user has at that path.
            File.Move(part, full, true);
            // Described after the move, so the size and time returned are those of the file now at
            // the real path.
            FileInfo written = new(full);
            AfterWrite(full);
            return Task.FromResult<LocalEntry?>(Describe(path, written));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Cleanup is best effort; a part file that can't be removed stays behind.
            TryDelete(part);
            return Task.FromResult<LocalEntry?>(null);
        }
    }

    /// <summary>Runs after a pulled file has landed, at its real path. A plain folder needs
    /// nothing here.</summary>
    protected virtual void AfterWrite(string fullPath)
    { }

    public virtual Task<LocalEntry?> CreatePlaceholderAsync(string path, long size, string id)
        => Task.FromResult<LocalEntry?>(null); // No placeholders here; the engine downloads instead.

    public Task<bool> CreateFolderAsync(string path)
    {
        string? full = Resolve(path);
        if (full is null || !MakeParents(full))
        {
            return Task.FromResult(false);
        }
        try
        {
            Directory.CreateDirectory(full);
            return Task.FromResult(true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(false);
        }
    }

    public virtual Task<bool> DeleteAsync(string path)
    {
        string? full = Resolve(path);
        if (full is null)
        {
            return Task.FromResult(false);
        }
        try
        {
            // A folder is removed with everything in it; a path that no longer exists counts as
            // deleted.
            if (Directory.Exists(full))
            {
                Directory.Delete(full, true);
            }
            else if (File.Exists(full))
            {
                File.Delete(full);
            }
            return Task.FromResult(true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(false);
        }
    }

    public virtual Task<bool> MoveAsync(string path, string newPath)
    {
        string? from = Resolve(path);
        string? to = Resolve(newPath);
        // An existing target is refused rather than overwritten, so a move never destroys a file
        // the user has.
        if (from is null || to is null || File.Exists(to) || Directory.Exists(to) || !MakeParents(to))
        {
            return Task.FromResult(false);
        }
        try
        {
            if (Directory.Exists(from))
            {
                Directory.Move(from, to);
            }
            else
            {
                File.Move(from, to);
            }
            return Task.FromResult(true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>Where a relative path actually is, or null if it tries to get out of the
    /// folder or through a link. Checked segment by segment, so a link anywhere along the
    /// way is refused too.</summary>
    protected string? Resolve(string path)
    {
        if (!LocalNames.IsSafeRelativePath(path))
        {
            return null;
        }
        // GetFullPath collapses ".." and "."; the prefix check below then catches anything that
        // still ends up outside.
        string full = Path.GetFullPath(Path.Combine(_root, path.Replace('/', Path.DirectorySeparatorChar)));
        // Compared with a trailing separator, so a sibling like "C:\Sync2" doesn't pass for
        // "C:\Sync"; the root itself never passes either.
        if (!full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Every folder the path goes through is a real folder, not a link; the destination
        // itself is checked below.
        for (string? parent = Path.GetDirectoryName(full); parent is not null && parent.Length > _root.Length; parent = Path.GetDirectoryName(parent))
        {
            DirectoryInfo dir = new(parent);
            if (dir.Exists && (dir.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return null;
            }
        }
        FileInfo file = new(full);
        // A FileInfo for a folder reports Exists as false, so a final segment that is a folder
        // isn't checked here.
        if (file.Exists && (file.Attributes & FileAttributes.ReparsePoint) != 0 && !IsOwnPlaceholder(file))
        {
            return null;
        }
        return full;
    }

    private static bool MakeParents(string full)
    {
        try
        {
            // Resolve never returns the root itself, so the path always has a parent directory.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _watcher?.Dispose();
            _watcher = null;
        }
    }
}
