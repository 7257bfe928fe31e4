using System.Collections.Generic;

namespace Jaw.Core.Worktrees;

/// <summary>The merged shape of one text leaf.
/// <para><b>Runs</b> are the live contributions.</para>
/// <para><b>Deleted</b> holds a tombstone for every part that has been removed.</para>
/// <para><b>Aliases</b> records alias windows over the text; it starts empty.</para></summary>
///
/// <param name="Runs">The live runs.</param>
/// <param name="Deleted">Tombstoned parts.</param>
public sealed record TextStructure(IReadOnlyList<TextRun> Runs, IReadOnlyList<TextDelete> Deleted)
{
    /// <summary>
    /// Aliases stays out of the positional constructor, so callers set it through an initializer or
    /// a with-expression, and it defaults to an empty list. Record equality compares this list,
    /// like Runs and Deleted, by reference, not by contents.
    /// </summary>
    public IReadOnlyList<TextAlias> Aliases { get; init; } = [];
}

/// <summary>An alias as written.</summary>
///
/// <param name="Replica">The owner the alias refers to.</param>
/// <param name="First">The position of the alias's first byte in that owner's stream.</param>
/// <param name="Length">The number of bytes the alias covers.</param>
/// <param name="Target">The reference the alias resolves to.</param>
public sealed record TextAlias(byte[] Replica, long First, int Length, TextRef Target);
