namespace Jaw.Core.Worktrees;

public sealed partial class TextDocument
{
    /// <summary>Whether <see cref="SplitAt"/> would split at this reference.</summary>
    public bool IsCleanCut(TextRef cut)
    {
        ArgumentNullException.ThrowIfNull(cut);
        return CutPoint(cut) is not null;
    }

    /// <summary>Hangs a node among its parent's children on its side, in Compare
    /// order, and gives the siblings just before and after it (-1 for none).</summary>
    private void Link(int node, out int previous, out int following)
    {
        int[] first = (_flags[node] & RightSide) != 0 ? _rightFirst : _leftFirst;
        int parent = _parent[node];
        previous = -1; following = first[parent];
        while (following != -1 && Compare(following, node) < 0) { previous = following; following = _next[following]; }
        _next[node] = following;
        if (previous == -1) first[parent] = node; else _next[previous] = node;
    }

    /// <summary>Takes a node out of its parent's chain of children on its side.</summary>
    private void Unlink(int node)
    {
        int[] first = (_flags[node] & RightSide) != 0 ? _rightFirst : _leftFirst;
        int parent = _parent[node];
        if (first[parent] == node) first[parent] = _next[node];
        else
        {
            int c = first[parent];
            while (c != -1 && _next[c] != node) c = _next[c];
            if (c != -1) _next[c] = _next[node];
        }
        _next[node] = -1;
    }
}
