using Jaw.Core.Identity;
using Jaw.Core.Rooms;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Formats.Cbor;
using System.Security.Cryptography;

namespace Jaw.Core.Worktrees;

/// <summary>
/// An item as some member sees it: what assembling the log comes up to.
/// </summary>
/// <param name="Parent">Empty at the root.</param>
/// <param name="Deleted">The item's own flag.</param>
public sealed record WorktreeSnapshotItem(
    byte[] Id,
    WorktreeItemType Type,
    byte[]? Parent,
    string Name,
    bool Deleted,
    UserId DeletedBy,
    bool Locked,
    UserId CreatedBy,
    long CreatedAt,
    long ChangedAt,
    byte[] CreatedIn,
    WorktreeVersion Current,
    IReadOnlyList<TextStructure> Text)
{
    /// <summary>The labels on it; empty unless asked for.</summary>
    public IReadOnlyList<WorktreeLabel> Labels { get; init; } = Array.Empty<WorktreeLabel>();
}

/// <summary>
/// One logged event and what the viewer may do with it: edit, delete
/// or manage.
/// </summary>
public sealed record WorktreeLogEntry(
    RoomEvent Event,
    bool MayEdit,
    bool MayDelete,
    bool MayManage);
