using Jaw.Core.Objects;

namespace Jaw.Client.UI.Worktrees.Sync;

/// <summary>
/// One worktree kept in step with one folder while the app runs: the <see cref="FolderSync"/> engine
/// over them, run again whenever either side changes, one pass at a time. A session whose folder
/// couldn't be opened holds its <see cref="Problem"/> and its settings until it is tried again.
/// </summary>
public sealed class FolderSyncSession
{
    /// <summary>How long a burst of changes is let settle before a pass runs.</summary>
    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(1);

    /// <summary>The most notes kept for people.</summary>
    public const int MaxNotes = 50;

    private readonly ISyncFolder? _folder;
    private readonly FolderSync? _sync;
    private readonly Func<FolderSyncSession, Task> _save;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly List<string> _notes = [];
    private SyncSettings _settings;
    private int _poked;
    private bool _stopped;

    internal FolderSyncSession(SealedObjectId room, string channel, SyncSettings settings, ISyncFolder? folder,
        IWorktreeRemote? remote, SyncState state, string? problem, Func<FolderSyncSession, Task> save)
    {
        Room = room;
        Channel = channel;
        _settings = settings;
        _save = save;
        Problem = problem;
        if (folder is not null && remote is not null)
        {
            _folder = folder;
            _sync = new FolderSync(remote, folder, settings, state);
            // A placeholder opened in the folder asks for its bytes here.
            folder.Fetch = _sync.FetchAsync;
            folder.Changed += Poke;
        }
    }

    public SealedObjectId Room { get; }
    public string Channel { get; }
    public SyncSettings Settings => _sync?.Settings ?? _settings;
    internal ISyncFolder? Folder => _folder;
    public string? FolderDescription => _folder?.Description;
    public bool UsesPlaceholders => _folder?.SupportsPlaceholders == true;

    /// <summary>Why the folder isn't being synced right now, or null.</summary>
    public string? Problem { get; private set; }

    public IReadOnlyList<SyncedItem> NotDownloaded => _sync?.NotDownloaded ?? [];
    public IReadOnlyList<PendingDelete> PendingDeletes => _sync?.PendingDeletes ?? [];
    internal SyncState State => _sync?.State ?? new SyncState();

    /// <summary>What the passes couldn't do, oldest first.</summary>
    public IReadOnlyList<string> Notes => _notes;
    public DateTimeOffset? LastSync { get; private set; }
    public SyncReport? LastReport { get; private set; }

    public event Action? Changed;

    /// <summary>Runs a pass now, after any pass already running, and saves what it did.</summary>
    public async Task SyncNowAsync()
    {
        if (_sync is null) return;
        await _gate.WaitAsync();
        try
        {
            if (_stopped) return;
            var report = await _sync.RunAsync();
            Problem = report.FolderUnavailable ? "The folder can't be reached right now." : null;
            Note(report.Notes);
            LastReport = report;
            LastSync = DateTimeOffset.UtcNow;
            await _save(this);
        }
        finally { _gate.Release(); }
        Changed?.Invoke();
    }

    /// <summary>Takes other settings and syncs by them at once.</summary>
    public async Task ChangeSettingsAsync(SyncSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        if (_sync is null)
        {
            await _save(this);
            Changed?.Invoke();
            return;
        }
        await _gate.WaitAsync();
        try { _sync.Settings = settings; }
        finally { _gate.Release(); }
        await SyncNowAsync();
    }

    /// <summary>The person's answer to the deletions waiting: those in <paramref name="delete"/> go
    /// from the worktree too, the rest come back on the next pass.</summary>
    public async Task AnswerDeletesAsync(IReadOnlySet<string> delete)
    {
        if (_sync is null) return;
        await _gate.WaitAsync();
        try
        {
            Note(await _sync.AnswerDeletesAsync(delete));
            await _save(this);
        }
        finally { _gate.Release(); }
        await SyncNowAsync();
    }

    /// <summary>Something changed on either side: a pass runs once the changes have settled.</summary>
    internal void Poke()
    {
        if (_sync is null || _stopped || Interlocked.Exchange(ref _poked, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            await Task.Delay(Settle);
            Interlocked.Exchange(ref _poked, 0);
            await SyncNowAsync();
        });
    }

    /// <summary>Ends the session once a running pass is done, and saves where it got to.</summary>
    internal async Task StopAsync()
    {
        if (_folder is not null) _folder.Changed -= Poke;
        await _gate.WaitAsync();
        try
        {
            if (_stopped) return;
            _stopped = true;
            if (_sync is not null) await _save(this);
        }
        finally { _gate.Release(); }
        (_folder as IDisposable)?.Dispose();
    }

    private void Note(IEnumerable<string> notes)
    {
        _notes.AddRange(notes);
        if (_notes.Count > MaxNotes) _notes.RemoveRange(0, _notes.Count - MaxNotes);
    }
}
