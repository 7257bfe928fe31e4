using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Client.UI.Identity;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;

namespace Jaw.Client.UI.Messaging;

/// <summary>
/// How far the person has read each chat on this device: per direct chat and per room channel,
/// the time of the newest message seen, so the chat list counts what came after it as unread.
/// It survives a restart, cached under a labelled purpose like <see cref="ClosedChats"/>; other
/// devices of the same person keep their own.
/// </summary>
public sealed class ReadMarkers
{
    private readonly IdentityService _identity;
    private readonly ILocalStore _store;

    public const int MaxEntries = 2000;

    /// <summary>Purpose label for the local data protector.</summary>
    private const string Purpose = "read-markers";

    /// <summary>A chat's key to the time, in Unix milliseconds, it is read up to.</summary>
    private readonly Dictionary<string, long> _read = new(StringComparer.Ordinal);
    private bool _loaded;
    private UserId? _loadedFor;
    public event Action? Changed;

    public ReadMarkers(IdentityService identity, ILocalStore store)
    {
        _identity = identity;
        _store = store;
    }

    /// <summary>The key strings are what get saved, so changing either format orphans the stored marks.</summary>
    public static string Dm(UserId partner) => "dm:" + partner;

    public static string Room(SealedObjectId room, string channel) => "room:" + room + "/" + channel;

    /// <summary>The time a chat is read up to, in Unix milliseconds; 0 when it never was.</summary>
    public long ReadUpTo(string key) => _read.GetValueOrDefault(key);

    /// <summary>How many of the given arrival times (Unix milliseconds) came after the chat's mark.
    /// A message exactly at the mark was the one read last, so it doesn't count.</summary>
    public int Unread(string key, IEnumerable<long> arrivedAt)
    {
        var upTo = ReadUpTo(key);
        return arrivedAt.Count(at => at > upTo);
    }

    /// <summary>Marks a chat read up to a message's time. A mark never moves back, so an older
    /// message shown later leaves it where it is.</summary>
    public async Task MarkReadAsync(string key, long upTo)
    {
        // Before LoadAsync a mark is dropped rather than saving a set that would overwrite the
        // stored one.
        if (!_loaded || upTo <= ReadUpTo(key)) return;
        _read[key] = upTo;
        // The oldest mark goes first when there are too many.
        while (_read.Count > MaxEntries)
            _read.Remove(_read.MinBy(kv => kv.Value).Key);
        await SaveAsync();
        Changed?.Invoke();
    }

    /// <summary>Open the store. Calling twice for the same identity is a no-op.</summary>
    public async Task LoadAsync()
    {
        var identity = _identity.UserId;
        if (identity is null || _loaded && _loadedFor == identity) return;
        // Cleared before reading, so nothing of an earlier identity survives a failed or empty load.
        _read.Clear();
        _loaded = true;
        _loadedFor = identity;

        var stored = await _store.LoadAsync(Key(identity));
        if (stored is not null && Protector() is { } protector)
        {
            using (protector)
                if (protector.TryUnprotect(stored, out var cbor))
                {
                    try
                    {
                        var reader = new CborReader(cbor, CborConformanceMode.Canonical);
                        var count = reader.ReadStartMap() ?? 0;
                        for (var i = 0; i < Math.Min(count, MaxEntries); i++)
                            _read[reader.ReadTextString()] = reader.ReadInt64();
                    }
                    catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException)
                    {
                        // A partly read map is discarded whole.
                        _read.Clear();
                    }
                }
        }
        Changed?.Invoke();
    }

    /// <summary>Forget everything in memory — a new identity is not the same person's reading.</summary>
    public void Reset()
    {
        _read.Clear();
        _loaded = false;
        _loadedFor = null;
    }

    private async Task SaveAsync()
    {
        var identity = _identity.UserId;
        if (identity is null) return;

        var writer = new CborWriter(CborConformanceMode.Canonical);
        writer.WriteStartMap(_read.Count);
        foreach (var (key, at) in _read.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            writer.WriteTextString(key);
            writer.WriteInt64(at);
        }
        writer.WriteEndMap();

        using var protector = Protector();
        if (protector is not null)
            await _store.SaveAsync(Key(identity), protector.Protect(writer.Encode()));
    }

    private static string Key(UserId user) => "read:" + user;

    private LocalDataProtector? Protector()
    {
        if (_identity.Device is not { } device) return null;
        var secret = device.DeviceKey.ExportPrivateKey();
        try { return new LocalDataProtector(secret, Purpose); }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }
}
