using System.Collections.Concurrent;

namespace Jaw.Core.Records;

/// <summary>
/// Freshness rules enforced by the directory itself, so a relay node cannot be made to
/// carry (and re-serve) stale or far-future records.
/// </summary>
public sealed record RecordExpiry(TimeProvider Time, TimeSpan MaxAge, TimeSpan MaxClockSkew);

/// <summary>
/// A bounded, verify-on-entry record cache: only signature-checked records are stored,
/// per-identity sequence numbers make merging monotonic, and summaries/diffs support
/// catch-up without shipping whole tables. Used by both node-level gossip and per-user
/// home-mesh discovery.
/// </summary>
public sealed class RecordDirectory<TId, TRecord>
    where TRecord : class, ISignedRecord<TId>
    where TId : notnull
{
    private readonly ConcurrentDictionary<TId, TRecord> _records = new();
    /// <summary>
    /// Only ever incremented through Interlocked, so readers see a value that never goes backwards.
    /// </summary>
    private long _version;

    public RecordDirectory(int capacity = int.MaxValue, RecordExpiry? expiry = null, Func<TRecord, bool>? accept = null)
    {
        Capacity = capacity;
        _expiry = expiry;
        _accept = accept;
    }

    public int Count => _records.Count;

    /// <summary>
    /// Monotonic change counter: changes exactly when <see cref="Merge"/> admits a new or
    /// further-along record, <see cref="RemoveExpired"/> drops one, or
    /// <see cref="RemoveWhere"/> drops one. Lets callers persist only on change and
    /// detect another thread's merge around a long save — pairing a count with a length
    /// cannot do either, because a merge can replace a value at an unchanged count.
    /// </summary>
    public long Version => Interlocked.Read(ref _version);

    /// <summary>
    /// At most this many distinct identities. The ENTRY count, not the byte count:
    /// records are bounded in size, so entries are the resource a flood exhausts. A FULL
    /// directory refuses newcomers and keeps what it has — evicting to admit a newcomer
    /// would let anyone who can manufacture an identity evict the live ones, since an
    /// identity is a keypair someone can generate in a loop.
    /// </summary>
    public int Capacity { get; }

    public IEnumerable<TRecord> All => _records.Values;

    public bool TryGet(TId id, out TRecord? record) => _records.TryGetValue(id, out record);

    /// <summary>
    /// Merges a record. Discipline notes:
    /// <list type="bullet">
    /// <item>The signature is checked BEFORE anything else — an unverified record must
    /// not influence sequence tracking or create an entry.</item>
    /// <item>The update is a compare-and-swap against the snapshot the monotonicity
    /// decision was made on, not a blind write, so concurrent merges stay monotonic.</item>
    /// </list>
    /// LAST-WRITER-WINS ON SEQUENCE: a stored record is replaced only by one with a
    /// strictly higher sequence; the issuer's clock is not the ordering clock.
    /// </summary>
    public MergeResult Merge(TRecord incoming)
    {
        ArgumentNullException.ThrowIfNull(incoming);

        // Verification comes first so an unsigned or forged record never reaches policy, expiry or
        // the sequence tracking.
        if (!incoming.VerifySignature())
        {
            return MergeResult.Invalid;
        }

        // Policy before a slot: a record this directory exists not to carry must not
        // consume one.
        if (_accept is not null && !_accept(incoming))
        {
            return MergeResult.Refused;
        }

        if (_expiry is not null)
        {
            var now = _expiry.Time.GetUtcNow();
            if (IsExpired(incoming, now))
            {
                return MergeResult.Expired;
            }
            // Future records are rejected so a signer cannot issue one that never ages out under
            // MaxAge.
            if (incoming.IssuedAt > (now + _expiry.MaxClockSkew).ToUnixTimeSeconds())
            {
                return MergeResult.FromFuture;
            }
        }

        while (true)
        {
            if (!_records.TryGetValue(incoming.Id, out var existing))
            {
                // The capacity check and TryAdd are not atomic, so concurrent newcomers can
                // briefly push Count slightly past Capacity.
                if (_records.Count >= Capacity)
                {
                    return MergeResult.Full;
                }
                if (!_records.TryAdd(incoming.Id, incoming))
                {
                    // Another thread admitted this identity between the two reads; the
                    // outcome is now the ordinary supersede/keep decision, so redo it.
                    continue;
                }
                Interlocked.Increment(ref _version);
                return MergeResult.Added;
            }

            // Equal sequence counts as stale, so replaying the same record, or a different one
            // with a reused sequence, never replaces what is held.
            if (incoming.Sequence <= existing.Sequence)
            {
                return MergeResult.Stale;
            }

            // TryUpdate succeeds only if the entry is still the snapshot compared above; otherwise
            // the loop re-reads and decides again.
            if (_records.TryUpdate(incoming.Id, incoming, existing))
            {
                break;
            }
        }
        // Reached only through the break after a successful swap, so Version moves once per
        // admitted change.
        Interlocked.Increment(ref _version);
        return MergeResult.Updated;
    }

    /// <summary>
    /// Drops records past freshness, which the arrival-time check alone never does.
    /// Run this on a housekeeping timer, not only on read, or the cap and the memory bound
    /// are fictions once people leave.
    /// </summary>
    public int RemoveExpired()
    {
        if (_expiry is null)
        {
            return 0;
        }

        var now = _expiry.Time.GetUtcNow();
        var removed = 0;
        // Enumerating the concurrent dictionary is safe during concurrent merges but may miss or
        // include entries changed mid-pass.
        foreach (var kv in _records)
        {
            // Removing by key and value drops only the record that was judged expired, so a
            // fresher one merged meanwhile is kept.
            if (IsExpired(kv.Value, now) && _records.TryRemove(kv))
            {
                Interlocked.Increment(ref _version);
                removed++;
            }
        }
        return removed;
    }

    /// <summary>
    /// Drops exactly the entries the predicate names, so they stop costing storage and a
    /// capacity slot.
    /// </summary>
    public int RemoveWhere(Func<TRecord, bool> drop)
    {
        ArgumentNullException.ThrowIfNull(drop);

        var removed = 0;
        foreach (var kv in _records)
        {
            // As in RemoveExpired, removal matches the exact record the predicate saw, leaving any
            // newer replacement in place.
            if (drop(kv.Value) && _records.TryRemove(kv))
            {
                Interlocked.Increment(ref _version);
                removed++;
            }
        }
        return removed;
    }

    /// <summary>Summary vector: each identity with the sequence held for it.</summary>
    public IEnumerable<KeyValuePair<TId, ulong>> Summary()
        => _records.Select(kv => new KeyValuePair<TId, ulong>(kv.Key, kv.Value.Sequence));

    /// <summary>
    /// Records the peer is missing or holds at an older sequence. Already-expired
    /// records are never offered.
    /// </summary>
    public IEnumerable<TRecord> MissingFrom(IReadOnlyDictionary<TId, ulong> peerSequences)
    {
        ArgumentNullException.ThrowIfNull(peerSequences);

        var now = _expiry?.Time.GetUtcNow();
        // The query is lazy: expiry is judged against the time taken here, but the peer's map and
        // the store are read when enumerated.
        return _records.Values.Where(record =>
            (!peerSequences.TryGetValue(record.Id, out var seen) || seen < record.Sequence)
            && (now is null || !IsExpired(record, now.Value)));
    }

    private readonly RecordExpiry? _expiry;
    private readonly Func<TRecord, bool>? _accept;

    /// <summary>
    /// For MaxAge of one day and now at 100000 Unix seconds, a record issued before 13600 is
    /// expired.
    /// </summary>
    private bool IsExpired(TRecord record, DateTimeOffset now)
        => record.IssuedAt < (now - _expiry!.MaxAge).ToUnixTimeSeconds();
}

/// <summary>
/// Result of merging a record into a directory.
/// </summary>
public enum MergeResult
{
    /// <summary>New record stored.</summary>
    Added,

    /// <summary>Existing record replaced with a higher-sequence one.</summary>
    Updated,

    /// <summary>Older or equal sequence; ignored.</summary>
    Stale,

    /// <summary>The directory's admission policy does not carry this kind of record.</summary>
    Refused,

    /// <summary>Signature did not verify; not stored, no state touched.</summary>
    Invalid,

    /// <summary>
    /// Bounded and full: the newcomer is refused rather than evicting a member.
    /// </summary>
    Full,

    /// <summary>Too old to keep (peers must still not be sent these).</summary>
    Expired,

    /// <summary>Issued beyond the permitted clock skew.</summary>
    FromFuture,
}
