using Jaw.Core.Identity;

namespace Jaw.Core.Objects;

public sealed class ObjectHeaderSet
{
    public const int MaxHeaders = 256;
    public const int MaxChildrenPerSigner = 2;
    public const int KeptAncestors = 32;

    private readonly Dictionary<string, Entry> _known = new(StringComparer.Ordinal);

    public ObjectHeaderSet(ObjectHeader? current = null)
    {
        if (current is not null) Anchor(current);
    }

    public static ObjectHeaderSet Restore(ObjectHeader current, IReadOnlyCollection<ObjectHeader> saved)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(saved);

        // Hash each retained header once so restoring the tip, its children and
        // the kept ancestors stays linear in the number of headers.
        var byHash = new Dictionary<string, ObjectHeader>(StringComparer.Ordinal);
        foreach (var header in saved.Append(current)) byHash.TryAdd(Hash(header), header);

        var chain = current;
        // The walk back from the tip is capped at MaxHeaders steps and stops at the first gap or
        // broken link, and the header reached becomes the anchor.
        for (var steps = 0; steps < MaxHeaders && chain.Sequence > 0; steps++)
        {
            if (!byHash.TryGetValue(Convert.ToHexString(chain.Previous), out var parent)
                || !chain.Follows(parent)) break;
            chain = parent;
        }

        var restored = new ObjectHeaderSet(chain);
        // Adding in sequence order lets each parent be admitted before its children, since Add
        // rejects a header whose parent is unknown.
        foreach (var header in byHash.Values.OrderBy(static h => h.Sequence)) restored.Add(header);
        return restored;
    }

    // jaw/spec.md §6.11. The current chain plus the forks hanging off its most
    // recent ancestors. Older side chains are dropped so the disk copy does not
    // grow forever.
    public IReadOnlyList<ObjectHeader> ForSaving()
    {
        var chainHashes = ChainHashes();
        if (chainHashes.Count == 0) return [];

        // Take(KeptAncestors + 1) covers the tip plus its KeptAncestors parents, matching the
        // window Trim keeps.
        var recent = chainHashes.Take(KeptAncestors + 1).ToHashSet(StringComparer.Ordinal);
        var onChain = chainHashes.ToHashSet(StringComparer.Ordinal);
        var saved = new List<ObjectHeader>();
        saved.AddRange(chainHashes.Select(h => _known[h].Header));
        // Candidates off the chain are retained only when they attach to the
        // current chain's most recent ancestors.
        saved.AddRange(_known.Values
            .Where(k => !onChain.Contains(k.Hash) && k.Parent is { } p && recent.Contains(p))
            .Select(k => k.Header));
        return saved.AsReadOnly();
    }

    public IReadOnlyList<ObjectHeader> ChainToCurrent()
    {
        var chain = new List<ObjectHeader>();
        chain.AddRange(ChainHashes().AsEnumerable().Reverse().Select(h => _known[h].Header));
        return chain.AsReadOnly();
    }

    private List<string> ChainHashes()
    {
        var chain = new List<string>();
        var hash = Current is null ? null : Hash(Current);
        for (var steps = 0; hash is not null && _known.TryGetValue(hash, out var entry)
            && steps <= MaxHeaders; steps++)
        {
            chain.Add(hash);
            hash = entry.Parent;
        }
        return chain;
    }

    public ObjectHeader? Current { get; private set; }
    public IReadOnlyList<ObjectHeader> Known
    {
        get
        {
            var headers = new List<ObjectHeader>();
            headers.AddRange(_known.Values.Select(k => k.Header));
            return headers.AsReadOnly();
        }
    }
    public int Count => _known.Count;

    public bool Add(ObjectHeader header)
    {
        ArgumentNullException.ThrowIfNull(header);
        var hash = Hash(header);
        // A duplicate reports success without being verified again, so replays are idempotent.
        if (_known.ContainsKey(hash)) return true;
        if (!header.VerifySignature()) return false;

        if (Current is null)
        {
            // A mirror has no local evidence that a valid disk header is live
            // (§6.5.1). A local create anchors through the constructor instead.
            if (header.Sequence != 0) return false;
            Anchor(header);
            return true;
        }

        // Once anchored, a genesis header is never admitted, and every other
        // header must follow a known parent.
        var parentHash = Convert.ToHexString(header.Previous);
        if (header.Sequence == 0 || !_known.TryGetValue(parentHash, out var parent)
            || !header.Follows(parent.Header)) return false;
        // Each signer may place at most two children under one parent, which bounds how many forks
        // one key can create there.
        if (_known.Values.Count(k => k.Parent == parentHash && k.Header.Signer == header.Signer)
            >= MaxChildrenPerSigner) return false;

        _known[hash] = new Entry(header, hash, parentHash,
            parent.Header.TierOf(header.Signer) ?? uint.MaxValue);
        // The winner is chosen again from the chain root on every admit, so Current can move to a
        // different fork, not only forward.
        Current = _known[BestFrom(AnchorOf(Hash(Current!)))].Header;
        Trim();
        // Trim may evict the header just added, in which case Add reports false.
        return _known.ContainsKey(hash);
    }

    private static string Hash(ObjectHeader h) => Convert.ToHexString(h.Hash);

    private void Anchor(ObjectHeader header)
    {
        var hash = Hash(header);
        _known[hash] = new Entry(header, hash, Parent: null, Rank: 0);
        Current = header;
    }

    private string AnchorOf(string hash)
    {
        // The step cap of Count + 1 ends the walk even if parent links formed a loop.
        for (var steps = 0; steps <= _known.Count; steps++)
        {
            var parent = _known[hash].Parent;
            if (parent is null || !_known.ContainsKey(parent)) break;
            hash = parent;
        }
        return hash;
    }

    // §6.11 Q0.3. Each branch offers the lowest rank found along it; the lowest
    // offer wins, and equal offers fall back to the lower hash.
    private string BestFrom(string root)
    {
        // The memo gives each header at most one evaluation.
        var children = _known.Values.Where(k => k.Parent is not null)
            .ToLookup(k => k.Parent!, StringComparer.Ordinal);
        var memo = new Dictionary<string, (uint Rank, string Tip)>(StringComparer.Ordinal);
        static (uint Rank, string Tip) Evaluate(string node,
            Dictionary<string, (uint Rank, string Tip)> memo,
            ILookup<string, Entry> children)
        {
            if (memo.TryGetValue(node, out var done)) return done;
            Entry? bestChild = null;
            (uint Rank, string Tip) best = default;
            foreach (var child in children[node])
            {
                var sub = Evaluate(child.Hash, memo, children);
                // A branch is only as good as the worst rank along it; for example, ranks 1 then 7
                // offer 1, so a low rank anywhere in the branch pulls it ahead.
                var offered = Math.Min(child.Rank, sub.Rank);
                if (bestChild is null || offered < best.Rank
                    || (offered == best.Rank && Wins(child, bestChild)))
                {
                    bestChild = child;
                    best = (offered, sub.Tip);
                }
            }
            // A leaf offers uint.MaxValue, so at a fork the offer comes from the child's own rank.
            return memo[node] = bestChild is null ? (uint.MaxValue, node) : (best.Rank, best.Tip);
        }
        return Evaluate(root, memo, children).Tip;
    }

    private static bool Wins(Entry a, Entry b)
        => a.Rank == b.Rank ? string.CompareOrdinal(a.Hash, b.Hash) < 0 : a.Rank < b.Rank;

    // §6.10 / §7.8. A mirror keeps recent ancestors so a network split can
    // reattach, then drops the worst-ranked, oldest headers elsewhere.
    private void Trim()
    {
        // Removal goes one header at a time, and the protected set is rebuilt each pass from the
        // current tip.
        while (_known.Count > MaxHeaders)
        {
            var kept = new HashSet<string>(StringComparer.Ordinal);
            var hash = Hash(Current!);
            for (var steps = 0; hash is not null && _known.TryGetValue(hash, out var entry)
                && steps <= KeptAncestors; steps++)
            {
                kept.Add(hash);
                hash = entry.Parent;
            }
            var discard = _known.Values.Where(k => !kept.Contains(k.Hash))
                .OrderByDescending(k => k.Rank).ThenBy(k => k.Header.Sequence).First();
            _known.Remove(discard.Hash);
        }
    }

    private sealed record Entry(ObjectHeader Header, string Hash, string? Parent, uint Rank);
}
