using System.Formats.Cbor;
using Jaw.Core.Crypto;

namespace Jaw.Core.Identity;

/// <summary>
/// What a peer remembers about users' device lists across restarts: per user, the highest
/// sequence number seen and, where known, the signed list itself.
/// </summary>
/// <remarks>
/// <para>
/// A list only enters after its signature verifies, and a stored sequence number is never
/// displaced by a lower one: <see cref="Filter"/> returns the stored list in place of a valid
/// offer with a lower number.
/// </para>
/// <para>
/// <see cref="Export"/> and <see cref="Import"/> round-trip the memory. On import a list whose
/// signature fails, or that does not match its entry, is kept as its sequence number alone, and
/// a stored entry is only replaced by a higher sequence, or at equal sequence by one that holds
/// a list where the stored one does not.
/// </para>
/// <para>
/// Bounded by the constructor's limit, with least-recently-used eviction.
/// </para>
/// </remarks>
public sealed class DeviceListMemory
{
    /// <summary>The default bound on the number of users remembered.</summary>
    public const int MaxUsers = 5000;

    /// <summary>The v1 format domain: <c>"jaw/device-list-memory/v1"</c>.</summary>
    public const string Domain = "jaw/device-list-memory/v1";

    /// <summary>The most users remembered at once.</summary>
    private readonly int _maxUsers;

    /// <summary>
    /// The lock on this dictionary also guards _clock and every Entry.
    /// </summary>
    private readonly Dictionary<UserId, Entry> _entries = [];

    /// <summary>
    /// A counter that only increases and orders entries by recency; it is not a time.
    /// </summary>
    private long _clock;

    /// <param name="maxUsers">The most users to remember at once; the least recently used is evicted past it.</param>
    public DeviceListMemory(int maxUsers = MaxUsers)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxUsers, 1);
        _maxUsers = maxUsers;
    }

    /// <summary>The number of users remembered.</summary>
    public int Count { get { lock (_entries) return _entries.Count; } }

    /// <summary>The sequence number remembered for a user, or null.</summary>
    public ulong? SequenceOf(UserId user)
    {
        lock (_entries)
            return _entries.TryGetValue(user, out var entry) ? entry.Sequence : null;
    }

    /// <summary>
    /// What an offered list is worth here: the offer when it verifies and no stored list
    /// outranks it (it is then stored); the stored list when the offer is a valid rollback or
    /// does not verify; null when the offer does not verify and nothing usable is stored.
    /// </summary>
    /// <param name="offered">A list from a wire message, or null.</param>
    /// <param name="rolledBack">True when the offer was valid but older than what is stored.</param>
    public DeviceList? Filter(UserId user, DeviceList? offered, out bool rolledBack)
    {
        ArgumentNullException.ThrowIfNull(user);
        rolledBack = false;
        // Signature checks need only the offer, so they run before the lock is taken.
        var verified = offered != null && offered.Id == user && offered.VerifySignature();
        lock (_entries)
        {
            var stored = _entries.GetValueOrDefault(user);
            if (!verified)
            {
                // A failed offer still refreshes the stored entry's recency. The result is null
                // when the entry holds only a sequence.
                Touch(user, stored);
                return stored?.List;
            }
            // Strictly lower: a valid offer at the same sequence replaces what is stored,
            // including an entry that holds only a sequence.
            if (stored != null && offered!.Sequence < stored.Sequence)
            {
                rolledBack = true;
                Touch(user, stored);
                // This can be null together with rolledBack = true when only the sequence is
                // remembered.
                return stored.List;
            }
            // The new entry has the highest clock, and the bound is at least 1, so the Evict below
            // never removes it.
            _entries[user] = new Entry(offered!.Sequence, offered, ++_clock);
            Evict();
            return offered;
        }
    }

    /// <summary>Forgets everything.</summary>
    public void Clear()
    {
        lock (_entries) _entries.Clear();
    }

    /// <summary>
    /// The memory as a file, least recently used first: every user with its sequence, and for
    /// the users in <paramref name="keepListsFor"/> also the full signed list when one is held.
    /// </summary>
    public byte[] Export(IReadOnlyCollection<UserId> keepListsFor)
    {
        ArgumentNullException.ThrowIfNull(keepListsFor);
        List<KeyValuePair<UserId, Entry>> ordered;
        // A snapshot is taken under the lock, and encoding runs outside it.
        lock (_entries)
            ordered = _entries.OrderBy(e => e.Value.LastUsed).ToList();

        // Canonical, because Import reads in canonical mode and would reject any other encoding.
        var writer = new CborWriter(CborConformanceMode.Canonical);
        // [domain, [[user, sequence, listOrNull], ...]]
        writer.WriteStartArray(2);
        writer.WriteTextString(Domain);
        writer.WriteStartArray(ordered.Count);
        foreach (var (user, entry) in ordered)
        {
            writer.WriteStartArray(3);
            writer.WriteByteString(user.Key.Bytes);
            writer.WriteUInt64(entry.Sequence);
            // A user left out of keepListsFor comes back as a sequence alone, which still turns
            // away lower sequences.
            if (entry.List != null && keepListsFor.Contains(user)) writer.WriteByteString(entry.List.Encode());
            else writer.WriteNull();
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// Adopts an exported memory, keeping what is already here where it is newer. A list whose
    /// signature fails, or whose user or sequence does not match its entry, is held as the
    /// sequence alone. An older entry never overwrites a newer one; at equal sequence an entry
    /// with a list replaces one without.
    /// </summary>
    public void Import(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var imported = new List<(UserId User, ulong Sequence, DeviceList? List)>();
        try
        {
            var reader = new CborReader(data, CborConformanceMode.Canonical);
            reader.ReadStartArray();
            if (reader.ReadTextString() != Domain) throw new FormatException("Not a device-list memory.");
            // This instance's bound applies to the whole file, so an export from a memory with a
            // larger bound is refused outright.
            var count = reader.ReadStartArray() ?? 0;
            if (count > _maxUsers) throw new FormatException("Too many entries.");
            for (var i = 0; i < count; i++)
            {
                reader.ReadStartArray();
                var user = new UserId(new PublicKey(reader.ReadByteString()));
                var sequence = reader.ReadUInt64();
                DeviceList? list = null;
                if (reader.PeekState() == CborReaderState.Null)
                {
                    reader.ReadNull();
                }
                else
                {
                    // A malformed list aborts the whole import with FormatException. Only a
                    // well-formed list that fails the checks below is reduced to its sequence.
                    var decoded = DeviceList.Decode(reader.ReadByteString());
                    list = decoded.Id == user && decoded.Sequence == sequence && decoded.VerifySignature() ? decoded : null;
                }
                reader.ReadEndArray();
                imported.Add((user, sequence, list));
            }
            reader.ReadEndArray();
            reader.ReadEndArray();
        }
        catch (Exception e) when (e is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed device-list memory.", e);
        }
        // Parsing finishes before the lock is taken, so a file that fails leaves the memory
        // unchanged.
        lock (_entries)
        {
            foreach (var (user, sequence, list) in imported)
            {
                var stored = _entries.GetValueOrDefault(user);
                // If 5 is stored with a list, 5 without one and 4 are ignored. If 5 is stored
                // without a list, 5 with one replaces it.
                if (stored == null || sequence > stored.Sequence ||
                    (sequence == stored.Sequence && stored.List == null && list != null))
                    _entries[user] = new Entry(sequence, list, ++_clock);
            }
            // Eviction runs once after all entries are merged and may drop users that were held
            // before the import.
            Evict();
        }
    }

    private void Touch(UserId user, Entry? entry)
    {
        // Entries are immutable records, so recency is updated by storing a copy.
        if (entry != null) _entries[user] = entry with { LastUsed = ++_clock };
    }

    private void Evict()
    {
        // Each removal scans every entry.
        while (_entries.Count > _maxUsers)
            _entries.Remove(_entries.MinBy(e => e.Value.LastUsed).Key);
    }

    /// <summary>
    /// A null List means only the sequence is known for that user.
    /// </summary>
    private sealed record Entry(ulong Sequence, DeviceList? List, long LastUsed);
}
