using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.Links;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Shell;

/// <summary>One chat message as the UI shows it — and what it has attached.</summary>
/// <param name="Author">Who wrote it.</param>
/// <param name="Name">Their display name, or their short fingerprint if anonymous.</param>
/// <param name="Text">The message text.</param>
/// <param name="At">When it was sent.</param>
/// <param name="Mine">Written by me.</param>
/// <param name="Edited">It has been edited.</param>
/// <param name="Color">The color the author's name is shown in, as a plain <c>uint</c>; 0 means no color.</param>
/// <param name="Extras">The message's display payload, or null for plain chat messages.</param>
/// <param name="Files">The file attachments sent with the message, or null for messages without files.</param>
/// <param name="Links">The link previews bundled with the message, or null for messages without any.</param>
/// <param name="MentionsMe">The message mentions me and isn't my own.</param>
/// <param name="Pinned">It is pinned in this room.</param>
/// <param name="Disappearing">The disappearing-messages countdown, e.g. "vanishes in 4h" — null for messages that stay.</param>
public sealed record MessageLine(UserId Author, string Name, string Text, DateTimeOffset At, bool Mine, byte[] Id,
    bool Edited = false, uint Color = 0, MessageExtras? Extras = null,
    IReadOnlyList<FileAttachment>? Files = null, IReadOnlyList<LinkPreview>? Links = null,
    bool MentionsMe = false, bool Pinned = false, string? Disappearing = null);

/// <summary>A message's display payload: a slash command's lines, the buttons/select menus under a message, and the quoted message of a reply.</summary>
public sealed record MessageExtras(string? Command, string? CommandFor, IReadOnlyList<MessageComponent>? Components,
    // The quoted message shown above a reply, or null.
    string? ReplyContext);
