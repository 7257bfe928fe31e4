using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;
using Jaw.Server.Persistence;

namespace Jaw.Server.Clients;

/// <summary>
/// The accounts this node is home to, at most <see cref="ClientOptions.MaxRegisteredUsers"/> of them, and through their
/// device lists the devices it serves. Their user records and device lists are kept in the state folder, rewritten on
/// each change, and put back into the record directories at start, so an account's devices are known again after a
/// restart without waiting for gossip.
/// </summary>
public sealed partial class HomeUsers
{
    private const string FileName = "home-users";
    private readonly ClientOptions _options;
    private readonly NodeDataPaths _paths;
    private readonly RecordDirectory<UserId, UserRecord> _users;
    private readonly RecordDirectory<UserId, DeviceList> _devices;
    private readonly ILogger<HomeUsers> _logger;
    private readonly Lock _lock = new();
    private readonly HashSet<UserId> _home = [];

    public HomeUsers(ClientOptions options, NodeDataPaths paths, RecordDirectory<UserId, UserRecord> users,
        RecordDirectory<UserId, DeviceList> devices, ILogger<HomeUsers> logger)
    {
        _options = options;
        _paths = paths;
        _users = users;
        _devices = devices;
        _logger = logger;
        Load();
    }

    private string FilePath => Path.Combine(_paths.StateDirectory, FileName);

    public int Count
    {
        get { lock (_lock) return _home.Count; }
    }

    public IReadOnlyList<UserId> All
    {
        get { lock (_lock) return [.. _home]; }
    }

    public bool Contains(UserId user)
    {
        lock (_lock) return _home.Contains(user);
    }

    /// <summary>
    /// Makes this node the account's home; false when it is full. An account already at home here is taken again, and
    /// its records as the directories hold them now are written down.
    /// </summary>
    public bool TryAdd(UserId user)
    {
        ArgumentNullException.ThrowIfNull(user);
        lock (_lock)
        {
            if (!_home.Contains(user) && _home.Count >= _options.MaxRegisteredUsers)
                return false;
            _home.Add(user);
            Save();
            return true;
        }
    }

    /// <summary>Stops serving an account (an expired one, say).</summary>
    public void Remove(UserId user)
    {
        lock (_lock)
        {
            if (_home.Remove(user))
                Save();
        }
    }

    /// <summary>The account at home here whose current device list names this device, or null.</summary>
    public UserId? UserOf(PublicKey device)
    {
        ArgumentNullException.ThrowIfNull(device);
        foreach (var user in All)
        {
            if (_devices.TryGet(user, out var list) && list!.Devices.Any(c => c.DeviceKey == device))
                return user;
        }
        return null;
    }

    /// <summary>Writes each account with its records: array of [user record or empty, device list or empty]. The
    /// caller holds the lock.</summary>
    private void Save()
    {
        var w = new CborWriter(CborConformanceMode.Canonical);
        w.WriteStartArray(_home.Count);
        foreach (var user in _home)
        {
            w.WriteStartArray(2);
            w.WriteByteString(_users.TryGet(user, out var record) ? record!.Encode() : []);
            w.WriteByteString(_devices.TryGet(user, out var list) ? list!.Encode() : []);
            w.WriteEndArray();
        }
        w.WriteEndArray();
        try
        {
            SecretFile.EnsureDirectory(_paths.StateDirectory);
            StateFile.Write(FilePath, w.Encode());
        }
        catch (Exception bad) when (bad is IOException or UnauthorizedAccessException)
        {
            LogUnsaved(bad.Message);
        }
    }

    private void Load()
    {
        try
        {
            if (StateFile.Read(FilePath) is not { } bytes) return;
            var r = new CborReader(bytes, CborConformanceMode.Canonical);
            for (var n = r.ReadStartArray() ?? throw new FormatException("Indefinite array."); n > 0; n--)
            {
                r.ReadStartArray();
                var record = r.ReadByteString();
                var list = r.ReadByteString();
                r.ReadEndArray();
                // An account is known by whichever of its records was kept; the directories check each one again.
                UserId? user = null;
                if (record.Length > 0 && UserRecord.Decode(record) is var u)
                {
                    _users.Merge(u);
                    user = u.Id;
                }
                if (list.Length > 0 && DeviceList.Decode(list) is var l)
                {
                    _devices.Merge(l);
                    user ??= l.Id;
                }
                if (user is not null) _home.Add(user);
            }
            r.ReadEndArray();
        }
        catch (Exception bad) when (bad is IOException or UnauthorizedAccessException or CborContentException
                                        or InvalidOperationException or FormatException or ArgumentException)
        {
            LogUnreadable(bad.Message);
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The home accounts couldn't be saved: {Problem}")]
    private partial void LogUnsaved(string problem);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The home accounts' file couldn't be read and was skipped: {Problem}")]
    private partial void LogUnreadable(string problem);
}
