using Jaw.Core.Links;
using Jaw.Core.Identity;

namespace Jaw.Core.Rooms;

/// <summary>
/// A chat message in a room, reduced to its current, deletion-aware form for display. <paramref name="Event"/>
/// is the signed event the message came from; <paramref name="Links"/> are previews of URLs in
/// <paramref name="Text"/>, empty when none are attached.
/// </summary>
public sealed record RoomMessage(RoomEvent Event, string Text, bool Edited, bool Deleted)
{
    /// <summary>
    /// Defaults to an empty list so callers can enumerate without a null check. Record equality
    /// compares this list by reference, so identical previews in separate lists make messages
    /// unequal.
    /// </summary>
    public IReadOnlyList<LinkPreview> Links { get; init; } = [];
    public byte[] Id => Event.Id;
    public UserId Author => Event.Author;
    public string Channel => Event.Channel;
    public long SentAt => Event.SentAt;
}
