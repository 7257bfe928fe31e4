using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Naming;
// A handle's claims and their witness statements. Holder state is derived, never stored:
// the holder of a key is elected from the claims and witness statements a node holds.

public sealed class HandleRegistry
{
    public const string WitnessDomain = "jaw/handle/v1";

    private readonly Lock _lock = new();
    private readonly Dictionary<UserId, Dictionary<NodeId, WitnessStatement>> _statements = [];
    private Dictionary<string, List<UserId>>? _byKey;
    private long _indexedVersion = -1;
    private long _statementVersion;

    public HandleRegistry(HandleRules rules, TimeProvider time, TimeSpan maxClockSkew, NameFamily? family = null)
    {
        ArgumentNullException.ThrowIfNull(rules);
        Rules = rules;
        Family = family ?? NameFamily.Handles;
        Time = time;
        Claims = new RecordDirectory<UserId, HandleClaim>(
            rules.MaxClaims, new RecordExpiry(time, HandleClaim.Lifetime, maxClockSkew));
    }

    public HandleRules Rules { get; }
    public NameFamily Family { get; }
    public TimeProvider Time { get; }
    public RecordDirectory<UserId, HandleClaim> Claims { get; }

    /// Change counter across claims and witness statements, for cheap propagation.
    public long Version => Claims.Version + Interlocked.Read(ref _statementVersion);

    /// <summary>
    /// Accepts a claim with newer work. When the existing claim is witnessed and locked in,
    /// a claim moving to another key is refused (MergeResult.Refused) — taking a key is a contest, not an overwrite.
    /// </summary>
    public MergeResult MergeClaim(HandleClaim claim, Func<string, IReadOnlyList<NodeId>>? witnessesFor = null)
    {
        ArgumentNullException.ThrowIfNull(claim);
        if (claim.Family != Family || !claim.VerifySignature()) return MergeResult.Invalid;
        if (Claims.TryGet(claim.Id, out var prior) && prior.Sequence >= claim.Sequence) return MergeResult.Stale;
        // The lock-in check runs against the prior claim before the new one replaces it. Once the
        // merge happens, the prior claim's witnessed state would be lost.
        if (witnessesFor != null && prior != null && IsLockedIn(prior, witnessesFor) && claim.Key != prior.Key)
            return MergeResult.Refused;
        if (!claim.HasValidWork(Rules.Difficulty)) return MergeResult.Invalid;
        var result = Claims.Merge(claim);
        if (result is MergeResult.Added or MergeResult.Updated && prior != null && prior.Key != claim.Key)
        {
            // A new key invalidates old witness statements ("updates break signatures").
            lock (_lock)
            {
                // This is done only when the key actually changed. A claim renewed with a higher
                // sequence for the same key keeps its statements.
                if (_statements.Remove(claim.Id)) _statementVersion++;
            }
        }
        return result;
    }

    /// <summary>
    /// Accepts a witness statement and records it for the claimant's current claim.
    /// Only the earliest statement per (claimant, witness) is retained.
    /// </summary>
    public MergeResult MergeStatement(WitnessStatement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);
        if (statement.Family != Family || !statement.VerifySignature()) return MergeResult.Invalid;
        // A statement for a key the claimant no longer claims is treated as stale, not invalid, so
        // it can arrive before the matching claim is merged without being counted as a bad record.
        if (!Claims.TryGet(statement.Claimant, out var current) || current.Key != statement.HandleKey)
            return MergeResult.Stale;   // labels the claimant's current claim, nothing else
        // Statements are accepted up to ten minutes ahead of local time. Beyond that they are
        // refused, because an inflated FirstSeenAt would push quorumAt later and distort the
        // tie-break.
        if (statement.FirstSeenAt > (Time.GetUtcNow() + TimeSpan.FromMinutes(10)).ToUnixTimeMilliseconds())
            return MergeResult.FromFuture;
        lock (_lock)
        {
            if (!_statements.TryGetValue(statement.Claimant, out var byWitness))
                _statements[statement.Claimant] = byWitness = [];
            if (byWitness.TryGetValue(statement.Witness, out var existing))
            {
                // Keeping the earliest FirstSeenAt per witness means a witness cannot re-sign
                // later to move its claimant's quorum moment. Equal timestamps count as stale, so
                // repeats do not bump the version.
                if (statement.FirstSeenAt >= existing.FirstSeenAt) return MergeResult.Stale;
                byWitness[statement.Witness] = statement;
                _statementVersion++;
                return MergeResult.Updated;
            }
            // The cap of 32 applies only to new witnesses. Replacing an existing witness's
            // statement with an earlier one is still allowed when full.
            if (byWitness.Count >= HandleRules.MaxStatementsPerClaim) return MergeResult.Full;
            byWitness[statement.Witness] = statement;
            _statementVersion++;
            return MergeResult.Added;
        }
    }

    /// <summary>True once the claim is quorum-witnessed and the delay has elapsed.</summary>
    public bool IsLockedIn(HandleClaim claim, Func<string, IReadOnlyList<NodeId>> witnessesFor)
    {
        ArgumentNullException.ThrowIfNull(claim);
        ArgumentNullException.ThrowIfNull(witnessesFor);
        // Release claims and claims issued more than one Lifetime ago can never be locked in,
        // whatever statements they carry.
        if (claim.IsRelease || DateTimeOffset.FromUnixTimeSeconds(claim.IssuedAt) < Time.GetUtcNow() - HandleClaim.Lifetime)
            return false;
        var status = Resolve(claim.Key, witnessesFor(claim.Key));
        return status.State == HandleState.Locked && status.Holder?.Id == claim.Id;
    }

    public IReadOnlyList<WitnessStatement> AllStatements()
    {
        lock (_lock) return _statements.Values.SelectMany(s => s.Values).ToList();
    }

    public IReadOnlyList<WitnessStatement> StatementsFor(UserId claimant)
    {
        lock (_lock)
            return _statements.TryGetValue(claimant, out var byWitness) ? [.. byWitness.Values] : [];
    }

    /// <summary>Publisher key and statement-set fingerprint for cheap round comparison.</summary>
    public IReadOnlyList<KeyValuePair<PublicKey, ulong>> StatementSummary()
    {
        lock (_lock) return _statements.Where(s => s.Value.Count > 0)
            .Select(s => new KeyValuePair<PublicKey, ulong>(s.Key.Key, Fingerprint(s.Value.Values))).ToList();
    }

    public ulong StatementFingerprint(UserId claimant)
    {
        lock (_lock) return _statements.TryGetValue(claimant, out var st) && st.Count > 0 ? Fingerprint(st.Values) : 0;
    }

    public int Prune()
    {
        Claims.RemoveExpired();
        lock (_lock)
        {
            var removed = 0;
            // The dictionaries are copied with ToArray because entries are removed while
            // iterating. The version is bumped once per prune, not once per removed statement.
            foreach (var (claimant, byWitness) in _statements.ToArray())
            {
                // Claims.RemoveExpired runs first, so statements of just-expired claimants are
                // dropped in the same pass.
                if (!Claims.TryGet(claimant, out var current) || current.IsRelease)
                {
                    removed += byWitness.Count;
                    _statements.Remove(claimant);
                    continue;
                }
                foreach (var (witness, statement) in byWitness.ToArray())
                    if (statement.HandleKey != current.Key) { byWitness.Remove(witness); removed++; }
            }
            if (removed > 0) _statementVersion++;
            return removed;
        }
    }

    /// Every handle key with at least one live claim.
    public IReadOnlyList<string> ClaimedKeys()
    {
        // Index() is called only under _lock, since it rebuilds the shared _byKey cache whenever
        // Claims.Version moves.
        lock (_lock) return Index().Keys.ToArray();
    }

    /// Live claims for a key.
    public IReadOnlyList<HandleClaim> ClaimsFor(string key)
    {
        lock (_lock)
        {
            if (!Index().TryGetValue(key, out var ids)) return [];
            // The index can hold claims that have since expired or changed key. The claim is
            // re-read and its key and issue time are checked again.
            var oldestIssued = Time.GetUtcNow() - HandleClaim.Lifetime;
            var claims = ids.Select(u => Claims.TryGet(u, out var c) ? c : null).OfType<HandleClaim>()
                .Where(c => c.Key == key && DateTimeOffset.FromUnixTimeSeconds(c.IssuedAt) >= oldestIssued);
            return [.. claims];
        }
    }

    /// <summary>The seven nodes XOR-closest to the key point.</summary>
    public static IReadOnlyList<NodeId> WitnessesFor(string key, IEnumerable<NodeId> nodes)
    {
        return WitnessesFor(key, nodes, NameFamily.Handles);
    }

    public static IReadOnlyList<NodeId> WitnessesFor(string key, IEnumerable<NodeId> nodes, NameFamily family)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(family);
        var point = Point(key, family);
        // Nodes are deduplicated before ranking, so a node listed twice cannot take two of the
        // seven witness slots.
        return [.. nodes.Distinct()
            .Select(n => (n, dist: Xor(point, n.Key.Bytes)))
            .OrderBy(x => x.dist, ByteOrder.Instance)
            .Take(HandleRules.WitnessCount)
            .Select(x => x.n)];
    }

    /// <summary>The holder-election rule, derived purely from the data a node holds.</summary>
    public HandleStatus Resolve(string key, IReadOnlyList<NodeId> witnesses)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(witnesses);
        // An empty witness list is treated as one witness, so the quorum is never computed from
        // zero. Statements from nodes outside the given witness set are ignored.
        var quorum = HandleRules.Quorum(Math.Max(1, witnesses.Count));
        var witnessSet = witnesses.ToHashSet();
        var claims = ClaimsFor(key)
            .Select(c => (claim: c, stmts: StatementsFor(c.Id).Where(s => witnessSet.Contains(s.Witness)).OrderBy(s => s.FirstSeenAt).ToList()))
            .Select(x => new { x.claim, x.stmts, quorumAt = x.stmts.Count >= quorum ? x.stmts[quorum - 1].FirstSeenAt : long.MaxValue })
            .ToList();
        var winners = claims.OrderByDescending(x => x.stmts.Count >= quorum)
            // Quorum first; most backing wins; earliest quorum moment breaks ties.
            .ThenByDescending(x => x.stmts.Count).ThenBy(x => x.quorumAt).ThenBy(x => x.claim.Id.Key, Comparer<PublicKey>.Create(PublicKey.CompareOrdinal))
            .ToList();
        if (winners.Count == 0)
            return new HandleStatus(key, HandleState.Free, null, 0, quorum, witnesses.Count, []);
        var w = winners[0];
        // Pending means the winner lacks quorum. Confirmed means it has quorum but quorumAt is
        // less than LockAfter ago. Locked means LockAfter has elapsed since quorumAt, the
        // FirstSeenAt of the quorum-th earliest witness statement.
        var state = w.stmts.Count < quorum
            ? HandleState.Pending
            : Time.GetUtcNow() - DateTimeOffset.FromUnixTimeMilliseconds(w.quorumAt) >= HandleRules.LockAfter
                ? HandleState.Locked : HandleState.Confirmed;
        return new HandleStatus(key, state, w.claim, w.stmts.Count, quorum, witnesses.Count, w.stmts);
    }

    /// The best-backed live claim for this key: what a node offers when asked to back it.
    public HandleClaim? CandidateToBack(string key) =>
        ClaimsFor(key)
            .Select(c => (claim: c, statements: StatementsFor(c.Id)))
            .OrderByDescending(x => x.statements.Count)
            .ThenBy(x => x.statements.Count == 0 ? long.MaxValue : x.statements.Min(s => s.FirstSeenAt))
            .ThenBy(x => x.claim.Id.Key, Comparer<PublicKey>.Create(PublicKey.CompareOrdinal))
            .Select(x => x.claim).FirstOrDefault();

    /// The claimant this node is backing for the key, if any.
    public UserId? BackedBy(NodeId witness, string key)
    {
        foreach (var claim in ClaimsFor(key))
            if (StatementsFor(claim.Id).Any(s => s.Witness == witness && s.HandleKey == key))
                return claim.Id;
        return null;
    }

    private Dictionary<string, List<UserId>> Index()
    {
        var version = Claims.Version;
        if (_byKey == null || _indexedVersion != version)
        {
            _byKey = Claims.All.Where(c => !c.IsRelease).GroupBy(c => c.Key)
                .ToDictionary(g => g.Key, g => g.Select(c => c.Id).ToList());
            _indexedVersion = version;
        }
        return _byKey;
    }

    private static byte[] Point(string key, NameFamily family) =>
        SHA256.HashData(RecordEncoding.SigningInput(family.WitnessSetDomain, System.Text.Encoding.UTF8.GetBytes(key)));

    private static byte[] Xor(byte[] a, ReadOnlySpan<byte> b)
    {
        var o = new byte[a.Length];
        // This assumes every node key is at least as long as the 32-byte SHA-256 point. A shorter
        // key would throw IndexOutOfRangeException.
        for (var i = 0; i < a.Length; i++) o[i] = (byte)(a[i] ^ b[i]);
        return o;
    }

    /// Order-independent hash over (witness, FirstSeenAt) — detects differences, not better statements.
    private static ulong Fingerprint(IEnumerable<WitnessStatement> statements)
    {
        ulong acc = 0;
        foreach (var s in statements)
        {
            // 32 bytes of witness key followed by 8 bytes of big-endian FirstSeenAt. XOR-combining
            // the first 8 hash bytes makes the result independent of dictionary order.
            var buf = new byte[40];
            s.Witness.Key.Bytes.CopyTo(buf);
            BinaryPrimitives.WriteInt64BigEndian(buf.AsSpan(32), s.FirstSeenAt);
            acc ^= BinaryPrimitives.ReadUInt64BigEndian(SHA256.HashData(buf));
        }
        // A real set that hashes to zero is mapped to 1, so callers can use 0 to mean the claimant
        // has no statements.
        return acc == 0 ? 1UL : acc;   // 0 is reserved for "none"
    }

    private sealed class ByteOrder : IComparer<byte[]>
    {
        public static readonly ByteOrder Instance = new();
        /// <summary>
        /// The comparison is lexicographic and unsigned byte-wise. The shorter array sorts first
        /// when one is a prefix of the other.
        /// </summary>
        public int Compare(byte[]? x, byte[]? y) => ((ReadOnlySpan<byte>)x!).SequenceCompareTo(y);
    }
}
