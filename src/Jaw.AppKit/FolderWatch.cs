namespace Jaw.AppKit;

/// <summary>Watches an app's folder and reloads its manifest when a file changes — so editing <c>manifest.json</c> or
/// the script shows up immediately. It never restarts the app: it reloads the files and says so.</summary>
/// <remarks>Save several files and the watch reloads once after they've all settled, not once per file.</remarks>
public sealed class FolderWatch : IDisposable
{
    private Workbench _bench;

    private FileSystemWatcher _watcher;
    private Timer _settle;

    public FolderWatch(Workbench bench)
    {
        _bench = bench;
    }

    /// <summary>After the app's files change and have had a moment to settle.</summary>
    public event Action Reloaded;

    /// <summary>Begins watching.</summary>
    public void Start()
    {
        _watcher = new FileSystemWatcher(_bench.App.Path)
        {
            IncludeSubdirectories = true,
            EnableRaisingEvents = true,
        };
        _watcher.Changed += OnChange;
        _watcher.Created += OnChange;
        _watcher.Deleted += OnChange;
        _watcher.Renamed += OnChange;
    }

    private void OnChange(object sender, FileSystemEventArgs e)
    {
        // Paths are compared relative to the app folder with forward slashes, so the same prefix
        // test works on Windows and Unix.
        var relative = Path.GetRelativePath(_bench.App.Path, e.FullPath).Replace('\\', '/');
        // Changes under the tool's own scratch folder (stubs, stored data) would otherwise
        // retrigger a reload every time the app saves storage.
        if (relative.StartsWith(".jaw-app", StringComparison.Ordinal) || relative.EndsWith(".JawApp", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Each change cancels the pending timer and starts a fresh 300 ms one, so a burst of saves
        // reloads once, 300 ms after the last.
        _settle?.Dispose();
        // The callback runs on a thread-pool thread, so Reloaded subscribers must marshal to their
        // own context.
        _settle = new Timer(_ =>
        {
            _bench.Reload();
            Reloaded?.Invoke();
        }, null, TimeSpan.FromMilliseconds(300), Timeout.InfiniteTimeSpan);
    }

    /// <summary>Releases the watcher.</summary>
    public void Dispose()
    {
        _watcher?.Dispose();
        _settle?.Dispose();
    }
}
