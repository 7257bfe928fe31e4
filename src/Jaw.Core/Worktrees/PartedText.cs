using Jaw.Core.Rooms;

namespace Jaw.Core.Worktrees;

/// <summary>
/// One run of inserted text as it was written, tagged with the writer it came from.
/// </summary>
/// <param name="Author">The writer, on whose behalf the edit was entered.</param>
/// <param name="Insert">What was written.</param>
public sealed record TextRun(byte[] Author, TextInsert Insert)
{
    /// <summary>
    /// Where in the run sequence it goes. The default is negative, so every real run
    /// (zero or positive) sorts after it without a special case.
    /// </summary>
    public long OrderKey { get; init; } = -1;
}

/// <summary>
/// A text document as a list of <b>parts</b>, where each part is one independent
/// concurrent-edit structure over its own slice of the text.
///
/// <para>
/// Parts are cut at line boundaries (<see cref="Split"/>, <see cref="CutFor"/>), and a
/// remote insert whose parent is not held by any part yet waits until it is, up to
/// <see cref="MaxWaiting"/> inserts.
/// </para>
/// </summary>
public sealed class PartedText
{
    /// <summary>The length a part is cut to.</summary>
    public const int TargetPartLength = 256 * 1024;

    /// <summary>The largest a part may grow to through a local insert.</summary>
    public const int MaxPartLength = 4 * TargetPartLength;

    /// <summary>The most parts a file may have.</summary>
    public const int MaxParts = 4096;

    /// <summary>The most inserts that may wait for a parent not seen yet.</summary>
    public const int MaxWaiting = 2000;

    /// <summary>The handle that stands for the front of the file.</summary>
    public const long StartHandle = 0;

    readonly List<TextDocument> _parts = [];
    readonly List<TextDocument> _bySerial = [];
    /// <summary>
    /// Keyed by reference, so two parts with equal contents still get separate serials.
    /// </summary>
    readonly Dictionary<TextDocument, int> _serial = new(ReferenceEqualityComparer.Instance);
    readonly List<(TextInsert, byte[])> _waiting = [];
    /// <summary>
    /// Keyed by hex writer and counter, since byte arrays compare by reference in a dictionary; the
    /// value is unused, only the key matters.
    /// </summary>
    readonly Dictionary<(string, long), byte> _earlyDeletes = [];
    string? _text;
    // The part the previous address lookup landed in. References arrive in document
    // order far more often than not, so a hit here skips a scan across all parts.
    TextDocument? _lastHit;

    /// <summary>
    /// The session operations forwarded to a single part are applied under.
    /// </summary>
    static readonly byte[] InternalSession = new byte[TextEdit.SessionLength];

    public PartedText(TextDocument first)
    {
        ArgumentNullException.ThrowIfNull(first);
        Add(first, 0);
    }

    /// <summary>
    /// The whole file's replay of a writer's edit history, capped at
    /// <paramref name="steps"/> edits — <c>int.MaxValue</c> for everything.
    /// </summary>
    public static PartedText Build(string baseText, WorktreeItem file, int steps = int.MaxValue)
    {
        ArgumentNullException.ThrowIfNull(file);
        // A stored base that fails to import falls back to an empty document, not to baseText.
        var partedText = file.TextBase is { Count: > 0 } text
            ? Import(text) ?? new PartedText(new TextDocument("", file.Generation))
            : new PartedText(new TextDocument(baseText, file.Generation));
        // A negative step count is clamped to zero, which replays nothing.
        foreach (var edit in file.TextEdits.Take(Math.Max(0, steps)))
        {
            if (edit.Kind == RoomEventKind.TextSplit)
            {
                partedText.Split(edit.Cursor!);
            }
            else
            {
                partedText.Apply(edit.TextChanges!, TextDocument.AuthorReplica(edit));
            }
        }
        return partedText;
    }

    /// <summary>The parts in order, which is the order of the text they hold.</summary>
    public IReadOnlyList<TextDocument> Parts => _parts;

    /// <summary>The rendered text of every part, in order.</summary>
    public string Text => _text ??= string.Concat(_parts.Select(part => part.Text));

    /// <summary>
    /// Summed afresh on each call; Text alone is cached.
    /// </summary>
    public int Length => _parts.Sum(part => part.Length);

    /// <summary>Inserts that reference something this replica has not seen yet.</summary>
    public int Waiting => _waiting.Count + _parts.Sum(part => part.Waiting);

    /// <summary>
    /// A counter that <paramref name="replica"/> has not used in any part. Parts do not
    /// share a counter space, so the largest of theirs is taken.
    /// </summary>
    public long NextCounter(byte[] replica)
        => _parts.Max(part => part.NextCounter(replica));

    /// <summary>
    /// Applies one run of operations, each addressed to whichever part holds its
    /// address. A delete whose address no part holds yet is remembered, so that the
    /// insert arriving later is deleted as soon as it lands.
    /// </summary>
    public bool Apply(TextEdit edit, byte[] authorReplica)
    {
        ArgumentNullException.ThrowIfNull(edit);
        ArgumentNullException.ThrowIfNull(authorReplica);
        // Writer ids are exactly 32 bytes; anything else rejects the whole edit before any part
        // changes.
        if (!edit.IsValid || authorReplica.Length != TextRef.ReplicaLength)
        {
            return false;
        }
        var accepted = true;
        foreach (var insert in edit.Inserts)
        {
            // &= keeps going after a failure, so later inserts still apply and the result only
            // reports whether all did.
            accepted &= TryInsert(insert, authorReplica);
        }
        foreach (var delete in edit.Deletes)
        {
            var writer = Convert.ToHexString(delete.Replica);
            // Each counter of a ranged delete is looked up on its own, because consecutive
            // counters may have landed in different parts.
            for (var counter = delete.FirstCounter; counter < delete.FirstCounter + delete.Length; counter++)
            {
                var address = new TextRef(delete.Replica, counter);
                var part = _parts.FirstOrDefault(p => p.Holds(address));
                if (part is not null)
                {
                    part.Apply(new TextEdit(
                        InternalSession,
                        [],
                        [new TextDelete(delete.Replica, counter, 1)]), authorReplica);
                }
                else if (_earlyDeletes.Count < TextDocument.MaxEarlyDeletes)
                {
                    // No part holds this address yet — remember it against the writer
                    // that declared it, so the text is deleted once its insert lands.
                    _earlyDeletes[(writer, counter)] = 0;
                }
            }
        }
        _text = null;
        return accepted;
    }

    /// <summary>
    /// Splits the part holding <paramref name="cut"/> there, putting the rest of it in a
    /// new part right after. Returns whether anything was cut.
    /// </summary>
    public bool Split(TextRef cut)
    {
        ArgumentNullException.ThrowIfNull(cut);
        if (_parts.Count >= MaxParts)
        {
            return false;
        }
        // Holds is the only lookup; a cut no part holds, or one SplitAt refuses, changes nothing.
        var part = _parts.FirstOrDefault(p => p.Holds(cut));
        var rest = part?.SplitAt(cut);
        if (rest is null)
        {
            return false;
        }
        // The new part gets the next serial, so handles into the old part keep their serial and
        // stay resolvable.
        Add(rest, _parts.IndexOf(part!) + 1);
        _text = null;
        // A split can bring a waited-for parent into a part that can now be found.
        RetryWaiting();
        return true;
    }

    /// <summary>
    /// A clean cut at a line boundary as near the middle of <paramref name="part"/> as
    /// possible, or null if none of the first 64 line boundaries tried is clean.
    /// </summary>
    public static TextRef? CutFor(TextDocument part)
    {
        ArgumentNullException.ThrowIfNull(part);
        var text = part.Text;
        var middle = text.Length / 2;
        for (int tried = 0, offset = 0; offset < text.Length && tried < 64; offset++)
        {
            foreach (var at in new[] { middle + offset, middle - offset })
            {
                // The tried++ < 64 check counts only real line boundaries toward the limit,
                // alternating right then left of the middle.
                if (at > 0 && at < text.Length && text[at - 1] == '\n' && tried++ < 64)
                {
                    // at is the index just past a '\n'; AnchorAt is given at + 1 here.
                    var cut = part.AnchorAt(at + 1);
                    if (part.IsCleanCut(cut))
                    {
                        return cut;
                    }
                }
            }
        }
        return null;
    }

    // ------------------------------------------------------------------
    // The handle space: callers see the file as an ordinary string with handles
    // they can select, and never a part number.
    // ------------------------------------------------------------------

    /// <summary>
    /// Every visible character in document order, each as an opaque handle: its part's
    /// serial in the high 32 bits and its node in the low 32. The serial is the index
    /// into <see cref="_bySerial"/>, which <see cref="Add"/> only appends to, so a
    /// handle minted now means the same thing to every later call. Index <c>i</c> of
    /// this array is character <c>i</c> of <see cref="Text"/>.
    /// </summary>
    public long[] VisibleHandles() => [.. _parts.SelectMany(p => p.VisibleHandles().Select(node => Handle(p, node)))];

    /// <summary>
    /// The edit that puts <paramref name="text"/> at character index
    /// <paramref name="index"/>.
    /// </summary>
    public TextEdit Insert(int index, string text, byte[] me, byte[] session)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // Index 0 means the front, handle 0; an index past the end throws from the array.
        return InsertAfter(index == 0 ? default : VisibleHandles()[index - 1], text, me, session, out _);
    }

    /// <summary>
    /// The edit that puts <paramref name="text"/> immediately after the character at
    /// <paramref name="left"/>, by handle rather than index, or at the front of the file
    /// if <paramref name="left"/> is zero.
    ///
    /// <para>
    /// The chosen part must stay inside <see cref="MaxPartLength"/> and the target must
    /// still be visible; otherwise the edit is empty.
    /// </para>
    /// </summary>
    public TextEdit InsertAfter(long left, string text, byte[] me, byte[] session, out long[] handles)
    {
        ArgumentNullException.ThrowIfNull(text);
        handles = [];
        var (part, node) = Resolve(left);
        // Handle 0 resolves only if serial 0's IsLive accepts node 0; an unresolved handle gives
        // an empty edit with no handles.
        if (part is null || text.Length == 0 || part.Length + text.Length > MaxPartLength)
        {
            return new TextEdit(session, [], []);
        }
        // The next counter is taken relative to *this* file, not to the part it lands
        // in: parts do not share a counter space (NextCounter, above).
        var edit = part.InsertAfter(node, text, me, session, out var created, NextCounter(me));
        handles = [.. created.Select(n => Handle(part, n))];
        _text = null;
        return edit;
    }

    /// <summary>
    /// The edit that clears the characters named by <paramref name="handles"/>, in
    /// whichever part holds them. Handles that are unknown or already gone are skipped.
    /// At most 256 deletes are produced by one call; the rest are skipped.
    /// </summary>
    public TextEdit DeleteHandles(IEnumerable<long> handles, byte[] session)
    {
        ArgumentNullException.ThrowIfNull(handles);
        var deletes = new List<TextDelete>();
        foreach (var group in handles.Select(Resolve).Where(h => h.Part is not null).GroupBy(h => h.Part!))
        {
            // The cap is shared across groups, each part being told how many deletes are left.
            var remaining = TextEdit.MaxDeletes - deletes.Count;
            if (remaining <= 0)
            {
                break;
            }
            deletes.AddRange(group.Key.DeleteHandles(group.Select(h => h.Node), session, remaining).Deletes);
        }
        _text = null;
        return new TextEdit(session, [], deletes);
    }

    /// <summary>
    /// The edit that removes the <paramref name="length"/> characters starting at
    /// <paramref name="index"/>, still by handle: each character is deleted in the part
    /// that holds it.
    /// </summary>
    public TextEdit Delete(int index, int length, byte[] session)
        => DeleteHandles(VisibleHandles().Skip(index).Take(length), session);

    /// <summary>
    /// The stable address of the character a handle names, or <see cref="TextRef.Start"/>
    /// if the handle names nothing live.
    /// </summary>
    public TextRef RefOfHandle(long handle)
    {
        var (part, node) = Resolve(handle);
        return part is null ? TextRef.Start : part.RefOfHandle(node);
    }

    /// <summary>
    /// The handle whose character <paramref name="reference"/> names in the current
    /// file, or null if no part holds it.
    ///
    /// <para>
    /// Checks <see cref="_lastHit"/> (the part the previous lookup landed in) before
    /// scanning all parts: callers resolve references in document order, so
    /// near-consecutive references go to the same part far more often than not.
    /// </para>
    /// </summary>
    public long? HandleOf(TextRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // The hint is only used while the part is still registered.
        if (_lastHit is { } last && _serial.ContainsKey(last))
        {
            var hinted = last.HandleOf(reference);
            // Parts report 0 or less for a reference they do not hold.
            if (hinted > 0)
            {
                return Handle(last, hinted);
            }
        }
        foreach (var part in _parts)
        {
            var node = part.HandleOf(reference);
            if (node > 0)
            {
                _lastHit = part;
                return Handle(part, node);
            }
        }
        return null;
    }

    /// <summary>
    /// The stable address of the boundary at character <paramref name="index"/>: the
    /// character just before it, the last character of the file when the index is past
    /// the end, or <see cref="TextRef.Start"/> at the front.
    /// </summary>
    public TextRef AnchorAt(int index) => index <= 0 || Length == 0 ? TextRef.Start : RefOfHandle(VisibleHandles()[Math.Min(index, Length) - 1]);

    /// <summary>
    /// Where <paramref name="anchor"/>'s boundary stands in the file as it stands now:
    /// after exactly that many characters. Null when no part holds it.
    /// </summary>
    public int? PositionOf(TextRef anchor)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        if (anchor.IsStart)
        {
            return 0;
        }
        var before = 0;
        foreach (var part in _parts)
        {
            if (part.Holds(anchor))
            {
                var at = part.PositionOf(anchor);
                // A part that holds the anchor but cannot place it ends the search with null
                // rather than trying later parts.
                return at is null ? null : before + at;
            }
            before += part.Length;
        }
        return null;
    }

    /// <summary>Every replay the parts carry, in file order.</summary>
    public IReadOnlyList<TextStructure> Export() => [.. _parts.Select(part => part.Export())];

    /// <summary>
    /// The file the exported parts describe, or null if there are none, more than
    /// <see cref="MaxParts"/>, or any of them fails to import.
    /// </summary>
    public static PartedText? Import(IReadOnlyList<TextStructure> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        if (parts.Count > MaxParts || parts.Count == 0)
        {
            return null;
        }
        var first = TextDocument.Import(parts[0]);
        if (first is null)
        {
            return null;
        }
        var partedText = new PartedText(first);
        foreach (var part in parts.Skip(1))
        {
            var next = TextDocument.Import(part);
            if (next is null)
            {
                return null;
            }
            // Parts are appended in exported order, so serial order matches file order right after
            // an import.
            partedText.Add(next, partedText._parts.Count);
        }
        return partedText;
    }

    /// <summary>Puts <paramref name="part"/> at position <paramref name="at"/> under the next serial.</summary>
    void Add(TextDocument part, int at)
    {
        // Serials only grow and nothing is removed, so a serial always indexes the same part.
        _serial[part] = _bySerial.Count;
        _bySerial.Add(part);
        _parts.Insert(at, part);
    }

    /// <summary>
    /// The node is cast through uint so a negative node does not sign-extend over the serial bits.
    /// </summary>
    long Handle(TextDocument part, int node) => ((long)_serial[part] << 32) | (uint)node;

    /// <summary>The part and node a handle names, or no part if it names nothing live.</summary>
    (TextDocument? Part, int Node) Resolve(long handle)
    {
        var serial = (int)(handle >> 32);
        var node = (int)(handle & 0xFFFFFFFFL);
        // A serial beyond the list, a negative one, or a dead node all resolve to no part.
        if (serial < 0 || serial >= _bySerial.Count || !_bySerial[serial].IsLive(node))
        {
            return (null, 0);
        }
        return (_bySerial[serial], node);
    }

    /// <summary>
    /// Applies one insert to the part that already holds its address, or else to the
    /// part holding its parent; waits if no part holds the parent yet.
    /// </summary>
    bool TryInsert(TextInsert insert, byte[] author)
    {
        var first = new TextRef(author, insert.FirstCounter);
        // An insert whose first address is already held goes back to that part, so a repeated
        // delivery is handled there and not placed twice.
        var holder = _parts.FirstOrDefault(p => p.Holds(first));
        if (holder is not null)
        {
            return holder.Apply(new TextEdit(InternalSession, [insert], []), author);
        }
        // Refused if any part already uses part of its counter range: the same counters cannot
        // name two different texts.
        if (_parts.Any(p => p.Uses(author, insert.FirstCounter, insert.Text.Length)))
        {
            return false;
        }
        var target = insert.Parent.IsStart ? _parts[0] : _parts.FirstOrDefault(p => p.Holds(insert.Parent));
        if (target is null)
        {
            if (_waiting.Count >= MaxWaiting)
            {
                return false;
            }
            // Accepted while it waits, so the caller sees success before the text exists.
            _waiting.Add((insert, author));
            return true;
        }
        if (!target.Apply(new TextEdit(InternalSession, [insert], []), author))
        {
            return false;
        }
        var writer = Convert.ToHexString(author);
        for (var counter = insert.FirstCounter; counter < insert.FirstCounter + insert.Text.Length; counter++)
        {
            // Deletes that arrived before this insert are applied now, one character at a time,
            // and forgotten.
            if (_earlyDeletes.Remove((writer, counter)))
            {
                target.Apply(new TextEdit(InternalSession, [], [new TextDelete(author, counter, 1)]), author);
            }
        }
        // This insert may be the parent that others were waiting for.
        RetryWaiting();
        return true;
    }

    /// <summary>Applies every waiting insert whose parent is now held, until none is.</summary>
    void RetryWaiting()
    {
        var progressed = true;
        while (progressed)
        {
            progressed = false;
            // A copy is iterated since TryInsert can add to or remove from the list; the loop
            // repeats while any insert lands, as one landing can free another.
            foreach (var waiting in _waiting.ToList())
            {
                var (insert, author) = waiting;
                if (insert.Parent.IsStart || _parts.Any(p => p.Holds(insert.Parent)))
                {
                    // Removed before retrying, so an insert that fails here is dropped rather than
                    // looped on.
                    _waiting.Remove(waiting);
                    TryInsert(insert, author);
                    progressed = true;
                }
            }
        }
    }
}
