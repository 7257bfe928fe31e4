using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;

namespace Jaw.Client.UI.Worktrees.Sync;

/// <summary>
/// Folder sync for this person's worktree channels: which are synced to which folder, each a
/// <see cref="FolderSyncSession"/> while the app runs. The host chooses and opens the folders
/// (<see cref="ISyncFolderHost"/>); without one, folder sync is unavailable. What is synced, its
/// settings and each engine's state are kept in the local store, under a labelled purpose, so the
/// syncs go on after a restart (<see cref="StartAsync"/>).
/// </summary>
public sealed class FolderSyncService : IDisposable
{
    /// <summary>Purpose label for the local data protector.</summary>
    private const string Purpose = "folder-sync";

    private readonly IdentityService _identity;
    private readonly RoomService _rooms;
    private readonly ILocalStore _store;
    private readonly ISyncFolderHost? _host;
    private readonly Dictionary<(SealedObjectId Room, string Channel), FolderSyncSession> _sessions = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FolderSyncService(IdentityService identity, RoomService rooms, ILocalStore store, ISyncFolderHost? host = null)
    {
        _identity = identity;
        _rooms = rooms;
        _store = store;
        _host = host;
        _rooms.Changed += OnRoomsChanged;
    }

    /// <summary>A sync was turned on or off, or a session came or went.</summary>
    public event Action? Changed;

    /// <summary>Why folder sync can't be used here, or null when it can.</summary>
    public string? Unavailable => _host is null ? "Folder sync isn't available on this device." : _host.Unavailable;

    public bool PicksFolders => _host?.PicksFolders == true;

    public string Describe(string folder) => _host?.Describe(folder) ?? folder;

    /// <summary>A folder to offer for a channel, or null where the host has no path to show.</summary>
    public string? Suggest(SealedObjectId room, string channel) =>
        _host?.Suggest(RoomName(room), ChannelName(room, channel)) is { Length: > 0 } folder ? folder : null;

    /// <summary>The folder the person chose, or null when they cancelled.</summary>
    public Task<string?> ChooseAsync(string? suggested) =>
        _host?.ChooseAsync(suggested ?? "") ?? Task.FromResult<string?>(null);

    public FolderSyncSession? Session(SealedObjectId room, string channel)
    {
        lock (_sessions) return _sessions.GetValueOrDefault((room, channel));
    }

    /// <summary>Starts syncing a worktree channel into a folder; an error for people, or null.</summary>
    public async Task<string?> TurnOnAsync(SealedObjectId room, string channel, SyncSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (Unavailable is { } unavailable) return unavailable;
        if (_rooms.Get(room)?.State?.Worktree(channel) is null) return "This channel has no files to sync.";
        if (settings.Folder.Length == 0) return "Choose a folder first.";
        if (Session(room, channel) is not null) return "This channel is already synced to a folder.";
        var (folder, problem) = await _host!.OpenAsync(settings.Folder, RoomName(room), ChannelName(room, channel), interactive: true);
        if (folder is null) return problem ?? "That folder can't be used.";
        var session = Open(room, channel, settings, folder, new SyncState(), null);
        await SaveAsync(session);
        await ListAsync(room, channel, on: true);
        Changed?.Invoke();
        // The first pass runs on its own; the panel shows it starting.
        _ = session.SyncNowAsync();
        return null;
    }

    /// <summary>Opens a session's folder again after a problem; an error for people, or null.</summary>
    public async Task<string?> ResumeAsync(SealedObjectId room, string channel)
    {
        if (Unavailable is { } unavailable) return unavailable;
        if (await LoadAsync(room, channel) is not { } saved) return "This channel isn't synced to a folder.";
        var (folder, problem) = await _host!.OpenAsync(saved.Settings.Folder, RoomName(room), ChannelName(room, channel), interactive: true);
        if (folder is null) return problem ?? "That folder can't be used.";
        if (Session(room, channel) is { } old) await old.StopAsync();
        var session = Open(room, channel, saved.Settings, folder, saved.State, null);
        Changed?.Invoke();
        await session.SyncNowAsync();
        return session.Problem;
    }

    /// <summary>Stops syncing a channel and forgets it; the files stay in the folder, except placeholders
    /// a folder takes away with it.</summary>
    public async Task TurnOffAsync(SealedObjectId room, string channel)
    {
        FolderSyncSession? session;
        lock (_sessions) _sessions.Remove((room, channel), out session);
        if (session is not null)
        {
            await session.StopAsync();
            (session.Folder as IRemovableSyncFolder)?.Remove();
        }
        if (_identity.UserId is { } user)
        {
            await ListAsync(room, channel, on: false);
            await _store.DeleteAsync(SessionKey(user, room, channel));
        }
        Changed?.Invoke();
    }

    /// <summary>Takes up again every sync this person had on, without asking them anything: a folder
    /// that can't be opened leaves its session with the problem.</summary>
    public async Task StartAsync()
    {
        if (_host is null || _host.Unavailable is not null || _identity.UserId is not { } user) return;
        foreach (var (room, channel) in await LoadListAsync(user))
        {
            if (Session(room, channel) is not null || await LoadAsync(room, channel) is not { } saved) continue;
            var (folder, problem) = await _host.OpenAsync(saved.Settings.Folder, RoomName(room), ChannelName(room, channel), interactive: false);
            var session = Open(room, channel, saved.Settings, folder, saved.State, folder is null ? problem ?? "The folder can't be opened." : null);
            _ = session.SyncNowAsync();
        }
        Changed?.Invoke();
    }

    /// <summary>Stops every session, as on signing out; what is synced is remembered for next time.</summary>
    public async Task StopAsync()
    {
        List<FolderSyncSession> sessions;
        lock (_sessions)
        {
            sessions = [.. _sessions.Values];
            _sessions.Clear();
        }
        foreach (var session in sessions)
            await session.StopAsync();
        Changed?.Invoke();
    }

    public void Dispose() => _rooms.Changed -= OnRoomsChanged;

    private FolderSyncSession Open(SealedObjectId room, string channel, SyncSettings settings, ISyncFolder? folder, SyncState state, string? problem)
    {
        var session = new FolderSyncSession(room, channel, settings, folder,
            folder is null ? null : new RoomWorktreeRemote(_rooms, _identity, room, channel), state, problem, SaveAsync);
        lock (_sessions) _sessions[(room, channel)] = session;
        return session;
    }

    /// <summary>A change in the rooms may be one in a synced worktree.</summary>
    private void OnRoomsChanged()
    {
        lock (_sessions)
            foreach (var session in _sessions.Values)
                session.Poke();
    }

    private string RoomName(SealedObjectId room) => _rooms.Get(room)?.State?.Name is { Length: > 0 } name ? name : room.ToString()[..8];

    private string ChannelName(SealedObjectId room, string channel) => _rooms.Get(room)?.State?.Channel(channel)?.Name ?? channel;

    // The list of synced channels: '[[room, channel], …]'; each one's record: '[settings, state]'.
    private async Task ListAsync(SealedObjectId room, string channel, bool on)
    {
        if (_identity.UserId is not { } user) return;
        await _gate.WaitAsync();
        try
        {
            var list = await LoadListAsync(user);
            list.Remove((room, channel));
            if (on) list.Add((room, channel));
            await SaveProtectedAsync(ListKey(user), EncodeList(list));
        }
        finally { _gate.Release(); }
    }

    private static byte[] EncodeList(List<(SealedObjectId Room, string Channel)> list)
    {
        var cbor = new CborWriter();
        cbor.WriteStartArray(list.Count);
        foreach (var (room, channel) in list)
        {
            cbor.WriteStartArray(2);
            cbor.WriteTextString(room.ToString());
            cbor.WriteTextString(channel);
            cbor.WriteEndArray();
        }
        cbor.WriteEndArray();
        return cbor.Encode();
    }

    private async Task<List<(SealedObjectId Room, string Channel)>> LoadListAsync(UserId user)
    {
        var list = new List<(SealedObjectId, string)>();
        if (await LoadProtectedAsync(ListKey(user)) is not { } data) return list;
        try
        {
            var cbor = new CborReader(data);
            var count = cbor.ReadStartArray() ?? 0;
            for (var i = 0; i < count; i++)
            {
                cbor.ReadStartArray();
                var room = SealedObjectId.Parse(cbor.ReadTextString());
                list.Add((room, cbor.ReadTextString()));
                cbor.ReadEndArray();
            }
        }
        catch (Exception ex) when (ex is CborContentException or InvalidOperationException or FormatException or ArgumentException) { }
        return list;
    }

    private async Task SaveAsync(FolderSyncSession session)
    {
        if (_identity.UserId is not { } user) return;
        var cbor = new CborWriter();
        cbor.WriteStartArray(2);
        cbor.WriteByteString(session.Settings.Encode());
        cbor.WriteByteString(session.State.Encode());
        cbor.WriteEndArray();
        await SaveProtectedAsync(SessionKey(user, session.Room, session.Channel), cbor.Encode());
    }

    private async Task<(SyncSettings Settings, SyncState State)?> LoadAsync(SealedObjectId room, string channel)
    {
        if (_identity.UserId is not { } user || await LoadProtectedAsync(SessionKey(user, room, channel)) is not { } data) return null;
        try
        {
            var cbor = new CborReader(data);
            cbor.ReadStartArray();
            var settings = SyncSettings.Decode(cbor.ReadByteString());
            var state = SyncState.Decode(cbor.ReadByteString());
            return settings is null ? null : (settings, state);
        }
        catch (Exception ex) when (ex is CborContentException or InvalidOperationException) { return null; }
    }

    private async Task SaveProtectedAsync(string key, byte[] data)
    {
        using var protector = Protector();
        if (protector is not null) await _store.SaveAsync(key, protector.Protect(data));
    }

    private async Task<byte[]?> LoadProtectedAsync(string key)
    {
        var stored = await _store.LoadAsync(key);
        using var protector = Protector();
        return stored is not null && protector is not null && protector.TryUnprotect(stored, out var data) ? data : null;
    }

    private static string ListKey(UserId user) => "sync:" + user;

    // Store keys are short: the channel is named by a hash of the room and channel.
    private static string SessionKey(UserId user, SealedObjectId room, string channel) =>
        "sync:" + user + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(room + "/" + channel)), 0, 16);

    private LocalDataProtector? Protector()
    {
        if (_identity.Device is not { } device) return null;
        var secret = device.DeviceKey.ExportPrivateKey();
        try { return new LocalDataProtector(secret, Purpose); }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }
}
