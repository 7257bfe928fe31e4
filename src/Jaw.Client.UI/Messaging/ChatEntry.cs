using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.Links;

namespace Jaw.Client.UI.Messaging;

/// <summary>
/// One line in the chat view and in a chat-list preview. Server-relayed
/// chats arrive without an <see cref="Id"/> (and so cannot be edited or
/// archived); mesh chats carry the record id the mesh client assigns.
/// </summary>
public sealed record ChatEntry(
    byte[] Id,
    UserId From,
    string Text,
    DateTimeOffset SentAt,
    bool Outgoing,
    bool Edited = false)
{
    /// <summary>Enriching link previews; arrive after the message itself.</summary>
    public IReadOnlyList<LinkPreview> Links { get; init; } = [];

    /// <summary>Attachments carried by this message, if any.</summary>
    public IReadOnlyList<FileAttachment> Files { get; init; } = [];

    /// <summary>
    /// The text shown in the chat list preview: the body, or a paperclip
    /// and the first file's name for an attachment-only message.
    /// </summary>
    public string Summary =>
        Text.Length > 0 || Files.Count == 0 ? Text : $"📎 {Files[0].Name}";
}
