using Jaw.Core.Identity;

namespace Jaw.Core.Rooms;

/// <summary>The current pinned message of a text channel.</summary>
public sealed record RoomPin(byte[] Message, UserId By, ulong Lamport);
