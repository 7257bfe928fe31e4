namespace Jaw.Core.Worktrees;

/// <summary>
/// A replicated text: characters form a tree that every replica orders the same
/// way, edits apply convergently, and the document exports and imports
/// compacted snapshots under the same character identities.
/// </summary>
public sealed partial class TextDocument
{
    public const int MaxLength = 16 * 1024 * 1024;
    public const int MaxNodes = 2 * MaxLength;
    public const int MaxWaiting = 2000;
    public const int MaxEarlyDeletes = 100000;
    private int _count; private string? _text; private int _visible;
    private readonly Dictionary<int, long> _keys = new();

    // Each character is a node in a tree: a node's children hang on its left or
    // right side, left children before it in the order and right children after
    // it, and the siblings on one side are kept sorted (see Compare).
    //
    // The arrays are parallel and indexed by node; index 0 is the start of text.
    // Growth doubles them. A side's children form a chain that starts at
    // _leftFirst/_rightFirst and continues through _next.
    private int[] _replica = new int[16];
    private long[] _counter = new long[16];
    private int[] _parent = new int[16];
    private byte[] _flags = new byte[16];
    private char[] _char = new char[16];
    private int[] _leftFirst = new int[16];
    private int[] _rightFirst = new int[16];
    private int[] _next = new int[16];

    // Document order of all nodes, tombstones included; node 0 comes first.
    private readonly List<int> _order = new();

    // Replica ids seen by this document, interned. Hex id → index in _replicas.
    private readonly List<byte[]> _replicas = new();
    private readonly Dictionary<string, int> _replicaIndex = new(StringComparer.Ordinal);

    // Per replica, sorted runs of counters mapped to consecutive nodes; a run
    // grows when the next counter lands on the next node. Alias runs map
    // counters whose characters were compacted away to a surviving node.
    private readonly List<List<IdRun>> _ids = new();
    private readonly List<List<IdRun>> _aliases = new();
    public const int StartHandle = 0;
    private readonly Dictionary<int, long> _maxCounter = new();
    private readonly HashSet<(int Replica, long Counter)> _earlyDeletes = new();
    private readonly List<(TextInsert Insert, int Author)> _waiting = new();

    public TextDocument(string baseText, byte[] baseReplica)
    {
        ArgumentNullException.ThrowIfNull(baseText); ArgumentNullException.ThrowIfNull(baseReplica);
        if (baseReplica.Length != TextRef.ReplicaLength) throw new ArgumentException("A replica id is 32 bytes.", nameof(baseReplica));
        if (baseText.Length > MaxLength) throw new ArgumentException("Too long to edit live.", nameof(baseText));

        NewNode(-1, 0, -1, TextSide.Right, '\0');
        _order.Add(0); // node 0 is the start of text
        if (baseText.Length > 0)
            ApplyInsert(new TextInsert(TextRef.Start, TextSide.Right, 0, baseText), Replica(baseReplica));
    }

    /// <summary>The replica identity an event's text changes were made under:
    /// its author device together with the edit session.</summary>
    public static byte[] AuthorReplica(Rooms.RoomEvent e)
    {
        ArgumentNullException.ThrowIfNull(e);
        return TextEdit.ReplicaOf(e.AuthorDevice.Bytes, e.TextChanges.Session);
    }

    /// <summary>Exports the document as compacted runs of consecutive characters,
    /// its deletions, and aliases for tombstones left out of the runs. A run
    /// carries the order key its first character was imported with, or -1.</summary>
    public TextStructure Export()
    {
        bool[] drop = new bool[_count];
        // Node indices only grow as nodes are created, and a child is always created after its
        // parent, so walking from high to low decides every child before its parent. A tombstone
        // can be dropped only when all its children were dropped too.
        for (int i = _count - 1; i >= 1; i--) // children precede parents
            if ((_flags[i] & OldTombstone) != 0 && (_flags[i] & Removed) == 0)
            {
                bool all = true;
                for (int c = _leftFirst[i]; c != -1 && all; c = _next[c]) all &= drop[c];
                for (int c = _rightFirst[i]; c != -1 && all; c = _next[c]) all &= drop[c];
                drop[i] = all;
            }
        // A dropped node's identity passes to its nearest surviving ancestor. The walk stops at
        // node 0, so an alias can always name the start of text.
        int Owner(int node) { while (node > 0 && drop[node]) node = _parent[node]; return node; }
        var runs = new List<TextRun>();
        var deleted = new List<TextDelete>();
        var text = new System.Text.StringBuilder();
        void Flush()
        {
            // Runs are created with empty text and filled in here, so the last run gets its text
            // when the next run starts and once more after the loop.
            if (runs.Count > 0 && text.Length > 0)
                runs[^1] = runs[^1] with { Insert = runs[^1].Insert with { Text = text.ToString() } };
            text.Clear();
        }
        int previous = 0; // last surviving node in traversal order
        for (int k = 1; k < _order.Count; k++)
        {
            int node = _order[k];
            if (drop[node]) continue;
            int chainPrev = previous; previous = node;
            // A node extends the current run only if it is the right child of the last surviving
            // node, has the same replica, and has the next counter. Import rebuilds exactly this
            // shape: each later character is the right child of the one before it. Text is capped
            // at 65536 characters per run.
            if (runs.Count > 0 && _parent[node] == chainPrev && (_flags[node] & RightSide) != 0
                && _replica[node] == _replica[chainPrev] && _counter[node] == _counter[chainPrev] + 1
                && text.Length < 65536)
                text.Append(_char[node]);
            else
            {
                Flush();
                runs.Add(new TextRun(_replicas[_replica[node]],
                    new TextInsert(Ref(_parent[node]), SideOf(node), _counter[node], "")) { OrderKey = _keys.TryGetValue(node, out var key) ? key : -1L });
                text.Append(_char[node]);
            }

            if ((_flags[node] & IsDeleted) != 0)
            {
                // Deletions are coalesced only across consecutive counters of the same replica.
                // For example, counters 5, 6 and 7 become one delete with FirstCounter 5 and
                // Length 3.
                if (deleted.Count > 0) { var d = deleted[^1]; if (d.Replica.AsSpan().SequenceEqual(_replicas[_replica[node]])
                    && d.FirstCounter + d.Length == _counter[node] && d.Length < 65536) { deleted[^1] = d with { Length = d.Length + 1 }; continue; } }
                deleted.Add(new TextDelete(_replicas[_replica[node]], _counter[node], 1));
            }
        }
        Flush();
        var adds = new List<(int Author, long Counter, int Target)>();
        for (int a = 0; a < _aliases.Count; a++)
            foreach (var alias in _aliases[a]) for (long c = alias.First; c < alias.First + alias.Length; c++)
                adds.Add((a, c, Owner(alias.Index)));
        // Dropped tombstones become aliases of their surviving owner. Without these aliases, an
        // edit that names them as a parent after the export could not find its place.
        for (int i = 1; i < _count; i++) if (drop[i])
            adds.Add((_replica[i], _counter[i], Owner(i))); // tombstones left out of the runs
        var aliases = new List<TextAlias>();
        // Sorting by hex replica id and then by counter makes consecutive counters that share a
        // target adjacent, so they can merge into one alias run.
        foreach (var add in adds.OrderBy(a => Convert.ToHexString(_replicas[a.Author]), StringComparer.Ordinal).ThenBy(a => a.Counter))
        {
            int target = add.Target; var r = Ref(target);
            if (aliases.Count > 0) { var pr = aliases[^1]; if (pr.Replica.AsSpan().SequenceEqual(_replicas[add.Author])
                && pr.First + pr.Length == add.Counter && pr.Target.Counter == r.Counter
                && pr.Target.Replica.AsSpan().SequenceEqual(r.Replica.AsSpan()) && pr.Length < 65536) { aliases[^1] = pr with { Length = pr.Length + 1 }; continue; } }
            aliases.Add(new TextAlias(_replicas[add.Author], add.Counter, 1, r));
        }
        return new TextStructure(runs, deleted) { Aliases = aliases };
    }

    /// <summary>Rebuilds a document from an exported structure under the identities
    /// it captured; null if the structure is invalid or a parent is missing.</summary>
    public static TextDocument? Import(TextStructure structure)
    {
        ArgumentNullException.ThrowIfNull(structure);
        // A fresh document uses a 32-byte zero replica only as the base identity. With empty base
        // text, no node is created under it.
        var doc = new TextDocument("", new byte[32]); // start of text only
        var waiting = new Dictionary<(string Replica, long Counter), List<TextRun>>();
        var ready = new Queue<TextRun>();
        // Runs are applied parent-first: a run waits, keyed by its parent reference, until some
        // applied run covers that parent's counter.
        foreach (var run in structure.Runs)
            if (run.Insert.Parent.IsStart) ready.Enqueue(run);
            else (waiting.TryGetValue((Convert.ToHexString(run.Insert.Parent.Replica), run.Insert.Parent.Counter), out var list)
                ? list : waiting[(Convert.ToHexString(run.Insert.Parent.Replica), run.Insert.Parent.Counter)] = new()).Add(run);
        int applied = 0;
        while (ready.Count > 0)
        {
            var run = ready.Dequeue();
            // Bounds: a text run must fit the live limits, counters and orders be sane.
            if (run.Author.Length != 32 || run.Insert.Text.Length == 0 || run.Insert.FirstCounter < 0
                || run.Insert.FirstCounter + run.Insert.Text.Length > 1L << 40
                || run.Insert.Parent.IsStart && run.Insert.Side != TextSide.Right
                || run.OrderKey >= 0 && !run.Insert.Parent.IsStart || !doc.ApplyInsert(run.Insert, doc.Replica(run.Author), run.OrderKey)) return null;
            applied++;
            for (long c = run.Insert.FirstCounter; c < run.Insert.FirstCounter + run.Insert.Text.Length; c++)
                if (waiting.Remove((Convert.ToHexString(run.Author), c), out var list))
                    list.ForEach(ready.Enqueue);
        }
        // Runs still left in the waiting map were never reached. This covers a missing parent and
        // any cycle among runs.
        if (applied != structure.Runs.Count) return null; // a run never saw its parent
        foreach (var d in structure.Deleted)
        {
            int replica = doc.Replica(d.Replica);
            for (long c = d.FirstCounter; c < d.FirstCounter + d.Length; c++)
            {
                int node = doc.Find(replica, c);
                // Deletes that name unknown counters are ignored here, not kept as early deletes.
                if (node <= 0) continue;
                doc.MarkDeleted(node);
                // Imported tombstones are marked old, so the next Export may compact them away.
                doc._flags[node] |= OldTombstone;
            }
        }
        foreach (var alias in structure.Aliases)
        {
            if (alias.Replica.Length != TextRef.ReplicaLength || alias.First < 0 || alias.Length is <= 0 or > 65536 || !alias.Target.IsValid) return null;
            int target = doc.FindOrAlias(alias.Target);
            // An alias may not cover counters that are already characters or aliases, or one
            // identity would resolve two ways.
            if (target < 0 || doc.RangeTaken(doc.Replica(alias.Replica), alias.First, alias.Length)) return null;
            int replica = doc.Replica(alias.Replica);
            var list = doc._aliases[replica];
            // The list is kept sorted by First, shifting past larger entries, the same way
            // Register keeps its runs sorted.
            int i = list.Count; while (i > 0 && list[i - 1].First > alias.First) i--;
            list.Insert(i, new IdRun(alias.First, alias.Length, target));
            doc._maxCounter[replica] = Math.Max(doc._maxCounter.GetValueOrDefault(replica, -1), alias.First + alias.Length - 1);
        }
        return doc;
    }

    public string Text => _text ??= BuildText();
    private string BuildText()
    {
        // This relies on _visible matching the number of non-deleted nodes in _order exactly; a
        // mismatch would overflow or underfill the array.
        var chars = new char[_visible]; int i = 0;
        foreach (var n in _order) if (n != 0 && (_flags[n] & IsDeleted) == 0) chars[i++] = _char[n];
        return new string(chars);
    }
    public int Length => _visible;
    public int NodeCount => _order.Count - 1;

    /// <summary>Splits the document before the character a reference names: this
    /// document keeps what comes before it, and the rest becomes a new document
    /// whose top-level nodes get order keys that keep their order. Null if the
    /// reference is unknown or names the first character, or if a character
    /// before the cut hangs under one after it.</summary>
    public TextDocument? SplitAt(TextRef cut)
    {
        ArgumentNullException.ThrowIfNull(cut);
        if (CutPoint(cut) is not ({ } node, { } moved))
            return null;

        var post = new TextDocument("", new byte[32]);
        var map = new Dictionary<int, int>();
        long orderKey = 0;
        // Here node is a position in _order, not a node index. Everything from the cut to the end
        // moves.
        var ordered = _order.GetRange(node, _order.Count - node);
        // Sorting by node index creates parents before children in the new document, because every
        // parent has a lower index.
        ordered.Sort();
        post.Resize(ordered.Count + 1);
        foreach (var index in ordered)
        {
            // A moved node whose parent stays behind becomes a right child of the new start of
            // text.
            var side = moved[_parent[index]] ? SideOf(index) : TextSide.Right;
            map[index] = post.NewNode(post.Replica(_replicas[_replica[index]]),
                _counter[index], 0, side, _char[index]);
        }
        for (int k = node; k < _order.Count; k++)
        {
            int index = _order[k];
            int parent = moved[_parent[index]] ? map[_parent[index]] : 0;
            int copy = map[index];
            var replica = post._replica[copy];
            post._parent[copy] = parent;
            post._flags[copy] |= (byte)(_flags[index] & (OldTombstone | IsDeleted));
            post.Register(replica, _counter[index], copy);
            post._maxCounter[replica] = Math.Max(post._maxCounter.GetValueOrDefault(replica, -1), _counter[index]);
            // Top-level nodes get increasing keys in document order. Compare sorts keyed siblings
            // first by key, so the new document keeps this order whatever their replica ids are.
            if (parent == 0) post._keys[copy] = orderKey++;
            // Nodes are linked in document order, after the keys are set, so Compare already sees
            // each node's key when it places the node among its siblings.
            post.Link(copy, out _, out _);
            post._order.Add(copy);
            if ((_flags[index] & IsDeleted) == 0) post._visible++;
        }
        // An alias belongs to whatever the cut moves: to the document its
        // characters now live in, under the post document's node numbers.
        for (int a = 0; a < _aliases.Count; a++)
            foreach (var alias in _aliases[a].Where(al => moved[al.Index]).ToList())
            {
                // Only aliases that target moved nodes are transferred; their indices are remapped
                // to post node numbers.
                _aliases[a].Remove(alias);
                post._aliases[post.Replica(_replicas[a])].Add(alias with { Index = map[alias.Index] });
            }
        for (int k = node; k < _order.Count; k++)
        {
            int index = _order[k];
            _flags[index] |= Removed;
            if ((_flags[index] & IsDeleted) == 0) _visible--;
            // A moved node whose parent also moves leaves with that parent, so only links into the
            // nodes that stay need cutting.
            if (!moved[_parent[index]]) Unlink(index);
            _keys.Remove(index);
        }
        _order.RemoveRange(node, _order.Count - node);
        while (_count > 1 && (_flags[_count - 1] & Removed) != 0) _count--;
        Resize(_count);
        // Identity runs are rebuilt from the nodes that are left, so Find never returns a removed
        // node.
        foreach (var list in _ids) list.Clear();
        for (int v = 1; v < _count; v++)
            if ((_flags[v] & Removed) == 0) Register(_replica[v], _counter[v], v);
        _text = null;
        return post;
    }

    /// <summary>The cut's position in the order and which nodes lie at or after it.</summary>
    private (int Node, bool[] Moved)? CutPoint(TextRef cut)
    {
        if (!cut.IsStart && _replicaIndex.TryGetValue(Convert.ToHexString(cut.Replica), out var rep)
            && Find(rep, cut.Counter) is > 0 and var found) { }
        else return null;
        int node = _order.IndexOf(found);
        // Index 0 is the start of text and index 1 is the first character; cutting there would
        // leave this document empty, so it is refused.
        if (node <= 1) return null;
        var moved = new bool[_count];
        for (int k = node; k < _order.Count; k++) moved[_order[k]] = true;
        // If a node before the cut has a moved parent, the two halves could not each keep their
        // order, so the split is refused.
        for (int k = 1; k < node; k++) if (moved[_parent[_order[k]]]) return null;
        return (node, moved);
    }

    /// <summary>Whether a reference names a character of this document, alias
    /// targets included; start of text does not count.</summary>
    internal bool Holds(TextRef reference) => !reference.IsStart && FindOrAlias(reference) >= 0;

    /// <summary>The node a reference names directly; -1 for start of text, an
    /// unknown character, or one a split removed.</summary>
    internal int HandleOf(TextRef reference)
    {
        if (!reference.IsStart && _replicaIndex.TryGetValue(Convert.ToHexString(reference.Replica), out int rep))
        {
            int node = Find(rep, reference.Counter);
            return node > 0 && (_flags[node] & Removed) == 0 ? node : -1;
        }
        return -1;
    }

    /// <summary>Whether any counter in [first, first+length) of a replica is
    /// already taken by a character or an alias.</summary>
    internal bool Uses(byte[] replica, long first, int length)
        => _replicaIndex.TryGetValue(Convert.ToHexString(replica), out int index) && RangeTaken(index, first, length);

    /// <summary>Whether a handle still names a node of this document
    /// (0 = start of text).</summary>
    internal bool IsLive(int node) => node == 0 || node > 0 && node < _count && (_flags[node] & Removed) == 0;

    public int Waiting => _waiting.Count;

    public long NextCounter(byte[] replica)
    {
        ArgumentNullException.ThrowIfNull(replica);
        return _replicaIndex.TryGetValue(Convert.ToHexString(replica), out int index)
            && _maxCounter.TryGetValue(index, out long value) ? value + 1 : 0;
    }

    /// <summary>Canonical convergent apply; duplicate counters never invent a second identity.</summary>
    public bool Apply(TextEdit edit, byte[] authorReplica)
    {
        ArgumentNullException.ThrowIfNull(edit); ArgumentNullException.ThrowIfNull(authorReplica);
        if (!edit.IsValid || authorReplica.Length != TextRef.ReplicaLength) return false;
        int author = Replica(authorReplica);
        bool valid = true;
        foreach (var insert in edit.Inserts) valid &= TryInsert(insert, author);
        foreach (var delete in edit.Deletes)
        {
            int replica = Replica(delete.Replica);
            for (long c = delete.FirstCounter; c < delete.FirstCounter + delete.Length; c++)
            {
                int node = Find(replica, c);
                if (node > 0) MarkDeleted(node);
                else if (_earlyDeletes.Count < MaxEarlyDeletes) _earlyDeletes.Add((replica, c));
            }
        }
        return valid;
    }

    /// <summary>Inserts text at a visible position, applies it and returns the edit.</summary>
    public TextEdit Insert(int index, string text, byte[] me, byte[] session)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentOutOfRangeException.ThrowIfNegative(index); ArgumentOutOfRangeException.ThrowIfGreaterThan(index, _visible);
        if (text.Length == 0) return new(session, Array.Empty<TextInsert>(), Array.Empty<TextDelete>());
        return InsertAfter(index == 0 ? 0 : VisibleNode(index - 1), text, me, session, out _);
    }

    /// <summary>Handles of the visible nodes in document order, as of this instant.</summary>
    public int[] VisibleHandles()
    {
        var handles = new int[_visible];
        int n = 0;
        foreach (int i in _order) if (i != 0 && (_flags[i] & IsDeleted) == 0) handles[n++] = i;
        return handles;
    }

    /// <summary>Inserts text immediately after a node, applies it and returns the
    /// edit along with the new nodes' handles.</summary>
    public TextEdit InsertAfter(int left, string text, byte[] me, byte[] session, out int[] handles)
        => InsertAfter(left, text, me, session, out handles, null);

    /// <summary>Inserts text immediately after a node: as its right child when it
    /// has no right children or nothing follows it, otherwise as the left child
    /// of the node that follows it. The first counter is at least firstCounter
    /// and past the highest counter this replica has used.</summary>
    public TextEdit InsertAfter(int left, string text, byte[] me, byte[] session, out int[] handles, long? firstCounter)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentOutOfRangeException.ThrowIfNegative(left);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(left, _count);

        handles = Array.Empty<int>();
        if (text.Length == 0) return new(session, Array.Empty<TextInsert>(), Array.Empty<TextDelete>());
        int at = _order.IndexOf(left);
        int follower = at + 1 < _order.Count ? _order[at + 1] : -1;
        // When left has right children, a new right child would sort among them instead of coming
        // straight after left. It becomes the left child of left's follower instead, which lands
        // immediately before that follower.
        bool siblings = _rightFirst[left] == -1 || follower < 0;
        int parent = siblings ? left : follower;
        var side = siblings ? TextSide.Right : TextSide.Left;
        // NextCounter is one past the highest counter seen for this replica, so a new insert never
        // reuses an identity. The caller can only push the counter higher.
        long first = Math.Max(firstCounter ?? 0, NextCounter(me));
        var edit = new TextEdit(session, new[] { new TextInsert(Ref(parent), side, first, text) }, Array.Empty<TextDelete>());
        if (!Apply(edit, me)) return new(session, Array.Empty<TextInsert>(), Array.Empty<TextDelete>());
        int replica = _replicaIndex[Convert.ToHexString(me)];
        handles = Enumerable.Range(0, text.Length).Select(i => Find(replica, first + i)).ToArray();
        return edit;
    }

    /// <summary>Deletes nodes by handle, coalescing consecutive counters of one
    /// replica into one tombstone run; already-deleted nodes are skipped. At
    /// most maxRuns runs are made: the handles past that are left alone.</summary>
    public TextEdit DeleteHandles(IEnumerable<int> handles, byte[] session)
        => DeleteHandles(handles, session, TextEdit.MaxDeletes);

    public TextEdit DeleteHandles(IEnumerable<int> handles, byte[] session, int maxRuns)
    {
        ArgumentNullException.ThrowIfNull(handles);
        var deleted = new List<TextDelete>();
        foreach (int node in handles)
        {
            if (node <= 0 || node >= _count || (_flags[node] & IsDeleted) != 0) continue;
            if (deleted.Count > 0) { var d = deleted[^1]; if (d.Replica.AsSpan().SequenceEqual(_replicas[_replica[node]])
                && d.FirstCounter + d.Length == _counter[node] && d.Length < 65536 && deleted.Count <= maxRuns) { deleted[^1] = d with { Length = d.Length + 1 }; MarkDeleted(node); continue; } }
            if (deleted.Count >= maxRuns) break;
            deleted.Add(new TextDelete(_replicas[_replica[node]], _counter[node], 1));
            MarkDeleted(node);
        }
        return new(session, Array.Empty<TextInsert>(), deleted);
    }

    /// <summary>The reference a handle refers to now (start of text at 0).</summary>
    public TextRef RefOfHandle(int handle) { ArgumentOutOfRangeException.ThrowIfNegative(handle); ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(handle, _count); return Ref(handle); }

    /// <summary>Tombstones characters by visible position.</summary>
    public TextEdit Delete(int index, int length, byte[] session)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index); ArgumentOutOfRangeException.ThrowIfNegative(length);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(index + length, _visible);
        return DeleteHandles(VisibleNodes(index, length).ToList(), session);
    }

    /// <summary>Reference to the character before a position (start of text at 0).</summary>
    public TextRef AnchorAt(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        return index == 0 ? TextRef.Start : Ref(VisibleNode(Math.Min(index, _visible) - 1));
    }

    public int? PositionOf(TextRef anchor)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        if (anchor.IsStart) return 0;
        if (!_replicaIndex.TryGetValue(Convert.ToHexString(anchor.Replica), out int replica)) return null;
        int node = Find(replica, anchor.Counter);
        if (node <= 0) return null;
        int position = 0;
        foreach (int i in _order) { if (i != 0 && (_flags[i] & IsDeleted) == 0) position++; if (i == node) return position; }
        return null;
    }

    // ---------- Internals ----------

    private bool TryInsert(TextInsert insert, int author)
    {
        // A counter this replica already used is the same insert applied
        // before; it agrees only if its first character matches.
        int existing = Find(author, insert.FirstCounter);
        // This matches a repeated insert only by its first character, and returns without applying
        // the rest of the text again.
        if (existing > 0) return _char[existing] == insert.Text[0];
        // An insert whose parent is not known yet waits. Each successful insert then retries the
        // waiting list until nothing changes, because one applied insert can unlock a chain of
        // others.
        if (!ParentKnown(insert.Parent)) { if (_waiting.Count >= MaxWaiting) return false; _waiting.Add((insert, author)); return true; }
        if (!ApplyInsert(insert, author)) return false;
        bool changed = true;
        while (changed)
        {
            changed = false;
            foreach (var pending in _waiting.ToList())
                if (ParentKnown(pending.Insert.Parent)) { _waiting.Remove(pending); ApplyInsert(pending.Insert, pending.Author); changed = true; }
        }
        return true;
    }

    private bool ParentKnown(TextRef parent) => FindOrAlias(parent) >= 0;

    /// <summary>The node a reference names, resolving target-side aliases.</summary>
    private int FindOrAlias(TextRef reference)
    {
        if (reference.IsStart) return 0;
        if (!_replicaIndex.TryGetValue(Convert.ToHexString(reference.Replica), out int replica)) return -1;
        if (Find(replica, reference.Counter) is > 0 and var node) return node;
        foreach (var run in _aliases[replica])
            if (reference.Counter >= run.First && reference.Counter < run.First + run.Length) return run.Index;
        return -1;
    }

    private bool ApplyInsert(TextInsert insert, int author, long orderKey = -1)
    {
        // Both limits are checked before any node is created, so a rejected insert leaves nothing
        // behind.
        if (_count - 1 + insert.Text.Length > MaxNodes || _visible + insert.Text.Length > MaxLength) return false;
        if (RangeTaken(author, insert.FirstCounter, insert.Text.Length)) return false; // identity already used
        int parent = FindOrAlias(insert.Parent);
        int first = AddNode(author, insert.FirstCounter, parent, insert.Side, insert.Text[0], out int previous, out int following, orderKey);
        int at = PositionFor(first, previous, following);
        _order.Insert(at, first);
        var produced = new int[insert.Text.Length - 1];
        for (int i = 1; i < insert.Text.Length; i++)
            produced[i - 1] = AddNode(author, insert.FirstCounter + i, first + i - 1, TextSide.Right, insert.Text[i], out _, out _);
        _order.InsertRange(at + 1, produced);
        _text = null;
        return true;
    }

    private int AddNode(int replica, long counter, int parent, TextSide side, char c,
        out int previous, out int following, long orderKey = -1)
    {
        int node = NewNode(replica, counter, parent, side, c);
        Register(replica, counter, node);
        _maxCounter[replica] = Math.Max(_maxCounter.GetValueOrDefault(replica, -1), counter);
        if (orderKey >= 0) _keys[node] = orderKey;
        Link(node, out previous, out following);
        // A pending early delete is consumed here, so the node is born deleted and never counted
        // as visible.
        if (_earlyDeletes.Remove((replica, counter))) _flags[node] |= IsDeleted;
        else _visible++;
        return node;
    }

    // ---------- Node storage ----------

    private void Resize(int size)
    {
        // This never shrinks below the live node count or to zero length, so doubling in NewNode
        // always grows the arrays.
        size = Math.Max(Math.Max(size, _count), 1);
        if (size == _replica.Length) return;
        Array.Resize(ref _replica, size);
        Array.Resize(ref _counter, size);
        Array.Resize(ref _parent, size);
        Array.Resize(ref _flags, size);
        Array.Resize(ref _char, size);
        Array.Resize(ref _leftFirst, size);
        Array.Resize(ref _rightFirst, size);
        Array.Resize(ref _next, size);
    }

    private int NewNode(int replica, long counter, int parent, TextSide side, char c)
    {
        if (_count == _replica.Length) Resize(_count * 2);
        int node = _count++;
        _replica[node] = replica; _counter[node] = counter; _parent[node] = parent;
        _flags[node] = side == TextSide.Right ? RightSide : (byte)0;
        _char[node] = c; _leftFirst[node] = -1; _rightFirst[node] = -1; _next[node] = -1;
        return node;
    }

    /// <summary>Where a newly linked node goes in the order: on the right side,
    /// just after the last right-side descendant of the sibling before it (or
    /// after its parent); on the left side, just before the first left-side
    /// descendant of the sibling after it (or before its parent).</summary>
    private int PositionFor(int index, int previous, int following)
    {
        if ((_flags[index] & RightSide) != 0)
        {
            int last = previous != -1 ? SubtreeLast(previous) : _parent[index];
            return _order.IndexOf(last) + 1;
        }
        int first = following != -1 ? SubtreeFirst(following) : _parent[index];
        return _order.IndexOf(first);
    }

    private int SubtreeLast(int index)
    {
        while (_rightFirst[index] != -1)
        {
            index = _rightFirst[index];
            while (_next[index] != -1) index = _next[index];
        }
        return index;
    }

    private int SubtreeFirst(int index)
    {
        while (_leftFirst[index] != -1) index = _leftFirst[index];
        return index;
    }

    private void MarkDeleted(int index) { if (index != 0 && (_flags[index] & IsDeleted) == 0) { _flags[index] |= IsDeleted; _visible--; _text = null; } }

    private int VisibleNode(int position)
    {
        int seen = -1;
        foreach (int i in _order) if (i != 0 && (_flags[i] & IsDeleted) == 0 && ++seen == position) return i;
        throw new ArgumentOutOfRangeException(nameof(position));
    }

    private IEnumerable<int> VisibleNodes(int from, int count)
    {
        int seen = -1;
        foreach (int i in _order)
        {
            if (count == 0) break;
            if (i != 0 && (_flags[i] & IsDeleted) == 0 && ++seen >= from) { count--; yield return i; }
        }
    }

    // ---------- Tree links ----------

    private const byte RightSide = 0b01, IsDeleted = 0b010, OldTombstone = 0b100, Removed = 0b1000;

    /// <summary>Sibling order: nodes with order keys come first, by key; the
    /// rest by replica id, then counter.</summary>
    private int Compare(int a, int b)
    {
        // The non-short-circuit | is needed so that both lookups run and both out values are set.
        if (_keys.TryGetValue(a, out long ka) | _keys.TryGetValue(b, out long kb))
        {
            // A keyed node sorts before an unkeyed one.
            bool aKeyed = _keys.ContainsKey(a), bKeyed = _keys.ContainsKey(b);
            return aKeyed && bKeyed ? ka.CompareTo(kb) : aKeyed ? -1 : 1;
        }
        int order = _replicas[_replica[a]].AsSpan().SequenceCompareTo(_replicas[_replica[b]]);
        return order != 0 ? order : _counter[a].CompareTo(_counter[b]);
    }
    private TextSide SideOf(int index) => (_flags[index] & RightSide) == 0 ? TextSide.Left : TextSide.Right;

    // ---------- Identity map ----------

    /// <summary>A run of one replica's counters mapped to consecutive nodes, or,
    /// as an alias, to a single node.</summary>
    private readonly record struct IdRun(long First, int Length, int Index);

    private int Find(int replica, long counter)
    {
        if (replica >= _ids.Count) return -1; // a replica this document has never seen
        var runs = _ids[replica];
        int lo = 0, hi = runs.Count - 1;
        while (lo <= hi)
        {
            // The unsigned shift keeps the midpoint from going negative when lo + hi overflows.
            int mid = (lo + hi) >>> 1; var run = runs[mid];
            if (counter < run.First) hi = mid - 1;
            else if (counter >= run.First + run.Length) lo = mid + 1;
            else return run.Index + (int)(counter - run.First);
        }
        return -1;
    }

    private bool RangeTaken(int replica, long first, int length)
    {
        if (replica >= _ids.Count) return false;
        // Alias runs are not sorted by replica order at lookup time, so they are scanned in a
        // straight line. Real identity runs are sorted and use a binary search for the first run
        // that ends past first.
        foreach (var run in _aliases[replica])
            if (run.First < first + length && first < run.First + run.Length) return true;
        var runs = _ids[replica];
        int lo = 0, hi = runs.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) >>> 1;
            if (runs[mid].First + runs[mid].Length <= first) lo = mid + 1; else hi = mid;
        }
        return lo < runs.Count && runs[lo].First < first + length;
    }

    private void Register(int replica, long counter, int index)
    {
        var runs = _ids[replica];
        // A run extends only when both the counter and the node index are consecutive; otherwise
        // Find's arithmetic run.Index + offset would be wrong.
        if (runs.Count > 0 && runs[^1] is var last
            && last.First + last.Length == counter && last.Index + last.Length == index)
        { runs[^1] = last with { Length = last.Length + 1 }; return; }
        // Otherwise a new run, inserted in counter order.
        int at = runs.Count;
        while (at > 0 && runs[at - 1].First > counter) at--;
        runs.Insert(at, new IdRun(counter, 1, index));
    }

    private int Replica(byte[] replica)
    {
        // Replica ids are keyed by hex string because byte arrays compare by reference in a
        // Dictionary. The same key is used everywhere else in this class.
        string key = Convert.ToHexString(replica);
        if (!_replicaIndex.TryGetValue(key, out int index))
        {
            index = _replicas.Count;
            _replicas.Add(replica); _replicaIndex[key] = index;
            _ids.Add(new()); _aliases.Add(new());
        }
        return index;
    }

    /// <summary>The reference for a node (start of text for node 0).</summary>
    private TextRef Ref(int index) => index == 0 ? TextRef.Start : new TextRef(_replicas[_replica[index]], _counter[index]);
}
