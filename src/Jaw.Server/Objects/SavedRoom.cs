using System.Collections.Generic;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;

namespace Jaw.Server.Objects;

/// <summary>
/// A room this node hosts, restored from the index at startup.
/// <paramref name="WantedAt"/> is the sweep deadline in unix milliseconds; <c>-1</c> keeps the
/// room indefinitely.
/// </summary>
/// <param name="LastActive">unix ms the room last gained an object or member, or 0 if unknown,
/// so the resting strip can show the same recency as a live row.</param>
/// <param name="ForGroup">the live group snapshot this row mirrors, so hosting can tell a member
/// from a nobody, or <c>null</c> for a public row.</param>
public sealed record SavedRoom(
    SealedObjectId Room,
    long WantedAt,
    IReadOnlyList<NodeId> Hosts,
    RoomListing Listing,
    IReadOnlyList<byte[]> Items,
    long LastActive = 0,
    string? ForGroup = null)
{
    /// <summary>The value that stops the sweep from ever expiring the room.</summary>
    public const long WantedAtStart = -1;
}
