using System.Security.Cryptography;
using Jaw.Client.UI.Identity;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;

namespace Jaw.Client.UI.Messaging;

/// <summary>
/// Conversations the person has closed, and when.
///
/// Closing is a query-time cutoff, not a stored filter (whitepaper §18): a closed
/// conversation becomes Active again the moment a message newer than the cutoff
/// arrives. Nothing is deleted from storage (§20) — this only changes what the
/// list shows.
///
/// It is this device's own bookkeeping. Other devices of the same person still
/// close their own copy.
///
/// DEVIATION: the whitepaper does not say closing survives a restart at all, and
/// holding it in memory would be the honest minimal thing. But loading "which
/// conversations are closed" from a store is exactly the shape of offline use
/// (§12) — showing them stale is better than showing them restored from a
/// snapshot and forgotten. Cached under a labelled purpose (§21).
/// </summary>
public sealed class ClosedChats
{
    private IdentityService _identity;
    private ILocalStore _store;

    public const int MaxEntries = 2000;

    /// <summary>Purpose label for the local data protector.</summary>
    private const string Purpose = "closed-chats";

    /// <summary>
    /// This maps a conversation key to its closing cutoff in Unix milliseconds.
    /// </summary>
    private readonly Dictionary<string, long> _closed;
    private bool _loaded;
    private UserId? _loadedFor;
    public event Action? Changed;

    public ClosedChats(IdentityService identity, ILocalStore store)
    {
        _identity = identity;
        _store = store;
        _closed = new Dictionary<string, long>();
    }

    /// <summary>
    /// The key strings are what get saved, so changing either format orphans the stored cutoffs.
    /// </summary>
    public static string Dm(UserId partner) => "dm:" + partner;

    public static string Group(SealedObjectId room) => "group:" + room;

    /// <summary>
    /// Closed unless something newer has arrived since. A message exactly at the
    /// cutoff does <b>not</b> reopen it — the cutoff is when the person closed it,
    /// and that message was already there.
    /// </summary>
    public bool IsClosed(string key, long lastMessageAt)
        => _closed.TryGetValue(key, out var at) && lastMessageAt <= at;

    /// <summary>Open the store. Calling twice is a no-op.</summary>
    public async Task LoadAsync()
    {
        var identity = _identity.UserId;
        if (identity is null) return;
        // A different identity falls through and reloads, replacing the previous identity's set.
        if (_loaded && _loadedFor == identity) return; // same person — already have it

        // The set is cleared before reading, so nothing from an earlier identity survives a failed
        // or empty load.
        _closed.Clear();
        // The flags are set before the await. A missing store entry, a missing device or a failed
        // unprotect still leaves the set loaded, but empty.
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
                        var reader = new System.Formats.Cbor.CborReader(cbor, System.Formats.Cbor.CborConformanceMode.Canonical);
                        // An indefinite-length map reports no count, so it reads as zero entries.
                        var count = reader.ReadStartMap() ?? 0;
                        // Entries beyond MaxEntries are not read.
                        for (var i = 0; i < Math.Min(count, MaxEntries); i++)
                            _closed[reader.ReadTextString()] = reader.ReadInt64();
                    }
                    catch (Exception ex) when (ex is System.Formats.Cbor.CborContentException
                        or OverflowException or InvalidOperationException)
                    {
                        // A partly read map is discarded whole, so the set is never half loaded.
                        _closed.Clear();
                    }
                }
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// The cutoff is in Unix milliseconds, so IsClosed needs lastMessageAt in the same unit.
    /// </summary>
    public Task CloseAsync(string key) => SetAsync(key, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    public async Task OpenAsync(string key)
    {
        // Saving and notifying happen only when an entry was actually removed.
        if (_closed.Remove(key)) { await SaveAsync(); Changed?.Invoke(); }
    }

    /// <summary>Forget everything in memory — a new identity is not the same person's closed chats.</summary>
    public void Reset()
    {
        _closed.Clear();
        _loaded = false;
        _loadedFor = null;
    }

    private async Task SetAsync(string key, long at)
    {
        // Before LoadAsync, a close is dropped rather than saving a set that would overwrite the
        // stored one.
        if (!_loaded) return;
        _closed[key] = at;
        // The earliest cutoff is dropped first. For example, 2001 entries lose the one with the
        // smallest time.
        while (_closed.Count > MaxEntries)
            _closed.Remove(_closed.MinBy(kv => kv.Value).Key);
        await SaveAsync();
        Changed?.Invoke();
    }

    private async Task SaveAsync()
    {
        var identity = _identity.UserId;
        if (identity is null) return;

        var writer = new System.Formats.Cbor.CborWriter(System.Formats.Cbor.CborConformanceMode.Canonical);
        writer.WriteStartMap(_closed.Count);
        // Ordinal ordering makes the same set encode to the same bytes each time.
        foreach (var (key, at) in _closed.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            writer.WriteTextString(key);
            writer.WriteInt64(at);
        }
        writer.WriteEndMap();

        using var protector = Protector();
        // Without a device nothing is written, but the in-memory change stands.
        if (protector is not null)
            await _store.SaveAsync(Key(identity), protector.Protect(writer.Encode()));
    }

    private static string Key(UserId user) => "closed:" + user;

    private LocalDataProtector? Protector()
    {
        if (_identity.Device is not { } device) return null;
        // The exported private key is zeroed whether or not the protector constructor throws.
        var secret = device.DeviceKey.ExportPrivateKey();
        try { return new LocalDataProtector(secret, Purpose); }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }
}
