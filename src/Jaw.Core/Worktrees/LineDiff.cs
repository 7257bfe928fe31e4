namespace Jaw.Core.Worktrees;

/// <summary>
/// Myers' <i>O(ND)</i> line diff and three-way merge.
///
/// <para>
/// The diff finds the <b>longest common subsequence of lines</b> rather than matching
/// the old file position by position. The two differ exactly where it matters:
/// inserting a blank line into <c>a\nb\nc\nd</c> gives <c>a\n\nb\nc\nd</c>, and a
/// positional diff charges that to <c>b</c>, <c>c</c> and <c>d</c> instead of to one
/// inserted blank.
/// </para>
///
/// <para>
/// A hunk is taken in the form <i>lines <c>start</c> to <c>start + length</c> of the
/// original are to be replaced by these lines</i>, so a pure insertion has
/// <c>length == 0</c> and a pure deletion has no lines. Consecutive changed runs are
/// separate hunks because an unchanged line between them is not a change.
/// </para>
/// </summary>
public static class LineDiff
{
    /// <summary>
    /// The most lines the two differing regions may have together before
    /// <see cref="Diff(IReadOnlyList{string}, IReadOnlyList{string})"/> stops paying for
    /// the exact algorithm. Past the limit the whole differing region is reported as one
    /// replacing hunk instead, which is always correct.
    /// </summary>
    public const int MaxLines = 200_000;

    /// <summary>
    /// How many steps the search may run. Myers' cost is <c>O(edit distance * input)</c>,
    /// so two inputs whose every line is unmatched would otherwise cost far more work
    /// than the result is worth.
    /// </summary>
    public const int MaxSteps = 20_000;

    /// <summary>The lines of <paramref name="text"/>, each keeping its terminator.</summary>
    public static List<string> Lines(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var lines = new List<string>();
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                // The slice keeps the '\n', so joining the lines gives back the text exactly and a
                // line with and without a terminator differ.
                lines.Add(text[start..(i + 1)]);
                start = i + 1;
            }
        }
        // A last line without a terminator is still a line; an empty text gives no lines at all.
        if (start < text.Length)
        {
            lines.Add(text[start..]);
        }
        return lines;
    }

    /// <summary>The change turning <paramref name="before"/> into <paramref name="after"/>.</summary>
    public static List<LineHunk> Diff(string before, string after)
        => Diff(Lines(before), Lines(after));

    /// <summary>
    /// The minimal change turning <paramref name="a"/> into <paramref name="b"/>, as
    /// hunks in ascending order of <c>Start</c>.
    /// </summary>
    public static List<LineHunk> Diff(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        // A common prefix and suffix cannot contain any change, so strip them before
        // searching. This is what keeps the common case (one edit in a large file)
        // off the O(ND) path entirely.
        var prefix = 0;
        while (prefix < a.Count && prefix < b.Count && a[prefix] == b[prefix])
        {
            prefix++;
        }
        var suffix = 0;
        // The suffix is bounded by what the prefix left, so the two never claim the same line; for
        // "a\nb" against "a\nb\nb" the prefix takes both lines and the suffix none.
        while (suffix < a.Count - prefix && suffix < b.Count - prefix
               && a[a.Count - 1 - suffix] == b[b.Count - 1 - suffix])
        {
            suffix++;
        }

        var n = a.Count - prefix - suffix;
        var m = b.Count - prefix - suffix;
        if (n == 0 && m == 0)
        {
            return [];
        }

        // With one side empty there is nothing to match, so the single replacing hunk is already
        // the exact answer.
        var searchable = n > 0 && m > 0 && n + m <= MaxLines;
        var middle = searchable ? Middle(a, b, prefix, n, m) : null;
        if (middle is null)
        {
            // One side is empty, no path was found within MaxSteps, or the input is too
            // large to be worth the search. Report everything differing as one replacing hunk.
            return [new(prefix, n, b.Skip(prefix).Take(m).ToList())];
        }

        // The common subsequence between prefix and suffix, then the runs between
        // matched lines, which are the hunks.
        var hunks = new List<LineHunk>();
        var x = 0;
        var y = 0;
        // The sentinel (n, m) sits one past both ends, so the run after the last match is flushed
        // like any other.
        foreach (var match in middle.Append((n, m)))
        {
            var (mx, my) = match;
            // Adjacent matches leave no gap on either side and produce no hunk.
            if (mx > x || my > y)
            {
                hunks.Add(new LineHunk(prefix + x, mx - x,
                    Enumerable.Range(prefix + y, my - y).Select(i => b[i]).ToList()));
            }
            // Resume one past the matched pair; matches are relative to the prefix, hence the
            // prefix + x and prefix + y offsets.
            x = mx + 1;
            y = my + 1;
        }
        return hunks;
    }

    /// <summary>
    /// The common subsequence of <c>a[offset..offset+n]</c> and <c>b[offset..offset+m]</c>
    /// as matched index pairs in ascending order, or null if no path is found within
    /// <see cref="MaxSteps"/>.
    ///
    /// <para>
    /// The recurrence is the forward <i>D-path</i> one: at edit distance <c>d</c>, for
    /// each diagonal <c>k = x - y</c> keep the furthest-right endpoint reachable. The
    /// trace of every frontier is kept, which is what lets the path be read back out.
    /// </para>
    /// </summary>
    private static List<(int x, int y)>? Middle(IReadOnlyList<string> a, IReadOnlyList<string> b, int offset, int n, int m)
    {
        var max = Math.Min(n + m, MaxSteps);
        // Diagonals run from -max to max, shifted by max to be non-negative indices; the extra
        // slot lets k + 1 be read at k == max.
        var v = new int[(2 * max) + 2];
        var trace = new List<int[]>();
        for (var d = 0; d <= max; d++)
        {
            // The frontier is copied before step d changes it, so trace[d] holds step d - 1's
            // values, which is what Backtrack compares against.
            trace.Add((int[])v.Clone());
            for (var k = -d; k <= d; k += 2)
            {
                int x;
                // At k == -d only the diagonal above exists and at k == d only the one below;
                // otherwise the further-reaching neighbour is extended.
                if (k == -d || (k != d && v[max + k - 1] < v[max + k + 1]))
                {
                    x = v[max + k + 1]; // step down: an insertion from b
                }
                else
                {
                    x = v[max + k - 1] + 1; // step right: a deletion from a
                }
                var y = x - k;
                while (x < n && y < m && a[offset + x] == b[offset + y])
                {
                    x++;
                    y++;
                }
                v[max + k] = x;
                if (x >= n && y >= m)
                {
                    return Backtrack(trace, max, n, m, d);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Reads the matched pairs off the trace, walking back one edit at a time; the
    /// diagonal run after each edit is a run of matched lines.
    /// </summary>
    private static List<(int x, int y)> Backtrack(List<int[]> trace, int max, int x, int y, int d)
    {
        var matches = new List<(int, int)>();
        while (d > 0)
        {
            var v = trace[d];
            var k = x - y;
            int prev;
            // This must repeat Middle's choice exactly, reading the same snapshot, or the walk
            // leaves the path it came by.
            if (k == -d || (k != d && v[max + k - 1] < v[max + k + 1]))
            {
                prev = k + 1;
            }
            else
            {
                prev = k - 1;
            }
            var previousX = v[max + prev];
            var previousY = previousX - prev;

            // From (previousX, previousY) the path made the diagonal edit and then ran
            // down the diagonal until it stopped at (x, y).
            while (x > previousX && y > previousY)
            {
                matches.Add((x - 1, y - 1));
                x--;
                y--;
            }
            x = previousX;
            y = previousY;
            d--;
        }
        // What remains at d == 0 is the single diagonal from the corner.
        while (x > 0 && y > 0)
        {
            matches.Add((x - 1, y - 1));
            x--;
            y--;
        }
        matches.Reverse();
        return matches;
    }

    /// <summary>
    /// Applies hunks to <paramref name="text"/>, which they must have been computed
    /// against. <c>Diff(text, result)</c>'s hunks applied to <c>text</c> give
    /// <c>result</c>.
    /// </summary>
    public static string Apply(string text, IReadOnlyList<LineHunk> hunks)
    {
        ArgumentNullException.ThrowIfNull(hunks);
        var lines = Lines(text);
        var builder = new System.Text.StringBuilder();
        var index = 0;
        foreach (var hunk in hunks)
        {
            // Hunks must be ascending and non-overlapping: base lines before each start are
            // copied, then the replaced range is skipped.
            while (index < hunk.Start)
            {
                builder.Append(lines[index++]);
            }
            foreach (var line in hunk.Lines)
            {
                builder.Append(line);
            }
            index = hunk.Start + hunk.Length;
        }
        while (index < lines.Count)
        {
            builder.Append(lines[index++]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Three-way merge of two text files against their common ancestor, or null where
    /// the two sides made changes that touch and are not identical.
    /// </summary>
    public static string? Merge(string baseText, string ours, string theirs)
    {
        var left = Diff(baseText, ours);
        var right = Diff(baseText, theirs);
        var hunks = new List<LineHunk>();
        var i = 0;
        var j = 0;
        while (i < left.Count || j < right.Count)
        {
            var l = i < left.Count ? left[i] : null;
            var r = j < right.Count ? right[j] : null;
            // Only the next hunk on each side is compared; both lists are ascending, so anything
            // touching the current one is reached in order.
            if (l is not null && r is not null && Touch(l, r))
            {
                // Two changes whose replacement covers the same base lines are one
                // edit if and only if the replacements are identical; anything else
                // is a crossing change, and silently keeping one of them loses the
                // other.
                if (l.Start == r.Start && l.Length == r.Length && l.Lines.SequenceEqual(r.Lines))
                {
                    hunks.Add(l);
                    i++;
                    j++;
                    continue;
                }
                // Returning null discards the partial merge; nothing is written for a conflicting
                // pair.
                return null;
            }
            // On equal starts without touching, the right side goes first.
            if (r is null || (l is not null && l.Start < r.Start))
            {
                hunks.Add(l!);
                i++;
            }
            else
            {
                hunks.Add(r);
                j++;
            }
        }
        return Apply(baseText, hunks);
    }

    /// <summary>
    /// Whether two changes touch, counting a pure insertion against any change whose
    /// replaced range contains its position.
    ///
    /// <para>
    /// Two insertions at the same position touch even though neither deletes anything:
    /// the merge could lay the text down in either order, so they are taken as a
    /// conflict.
    /// </para>
    /// </summary>
    private static bool Touch(LineHunk a, LineHunk b)
        => a.Start <= b.Start + b.Length && b.Start <= a.Start + a.Length;
}
