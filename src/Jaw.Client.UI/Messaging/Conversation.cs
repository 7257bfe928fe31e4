using Jaw.Core.Identity;

namespace Jaw.Client.UI.Messaging;

/// <summary>
/// One DM conversation as the UI holds it. The per-peer shard is the source
/// of truth; this is that decrypted shard plus display name, and the UI
/// mutates <see cref="Messages"/> in place.
/// </summary>
public sealed class Conversation
{
    /// <summary>
    /// The most recent messages a single conversation retains in memory. The
    /// per-peer shard keeps everything; a longer conversation is trimmed from
    /// its oldest end as new messages arrive.
    /// </summary>
    public const int MaxKeptMessages = 5000;

    /// <summary>
    /// Messages is created once here and has no setter, so in-place edits reach every holder of the
    /// list. PartnerName stays empty until a username is known.
    /// </summary>
    public Conversation(UserId partner) =>
        (Partner, PartnerName, Messages) = (partner, "", new List<ChatEntry>());

    /// <summary>
    /// Fixed at construction, so a conversation never changes partner.
    /// </summary>
    public UserId Partner { get; }

    /// <summary>The partner's known username, if any.</summary>
    public string PartnerName { get; set; }

    /// <summary>Oldest first.</summary>
    public List<ChatEntry> Messages { get; }
}
