using System.Collections.Generic;
using System.Collections.Immutable;
using Jaw.Core.Identity;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Messaging;

/// <summary>
/// A merge conflict that lost. The losing sibling's content still exists either way; every replica
/// agrees on the winner, so which side holds the conflict is deterministic, not anyone's vote.
/// </summary>
/// <param name="Base">The event that just lost.</param>
/// <param name="Newest">That event's newest signed snapshot: the standing a moderator acts on.</param>
/// <param name="Disputed">Every snapshot of that event that NOBODY signed (one each): present here, obvious elsewhere.</param>
public sealed record WorktreeHealth(
    RoomEvent Base,
    SnapshotStanding Newest,
    IReadOnlyList<SnapshotStanding> Disputed);
