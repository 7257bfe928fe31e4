using Jaw.Client.UI.Messaging;
using Jaw.Core.Identity;
using Jaw.Core.Messaging;
using Jaw.Core.Links;
using Jaw.Core.Rooms;

namespace Jaw.Bots;

// A message from somebody this bot doesn't yet have a conversation with.
public sealed class MessageRequestContext
{
    internal MessageRequestContext(JawBot bot, UserId from)
    {
        Bot = bot;
        From = from;
    }

    public JawBot Bot { get; }
    public UserId From { get; }

    public Task AcceptAsync() => Bot.AcceptMessageRequestAsync(From);

    public Task DeclineAsync() => Bot.DeclineMessageRequestAsync(From);
}

// A direct message from somebody who already has a conversation with this bot.
public sealed class DirectMessageContext
{
    internal DirectMessageContext(JawBot bot, UserId from, string fromName, string text, byte[] messageId)
    {
        Bot = bot;
        From = from;
        FromName = fromName;
        Text = text;
        MessageId = messageId;
    }

    public byte[] MessageId { get; }
    /// <summary>
    /// Made fresh from the sender on each read, not cached.
    /// </summary>
    public BotConversation ThisChat => Bot.Direct(From);

    public JawBot Bot { get; }
    public UserId From { get; }
    public string FromName { get; }
    public string Text { get; }

    public Task ReplyAsync(string text) => Bot.SendDirectAsync(From, text);
}

// A message edited, deleted or reacted to in a one-to-one conversation, as the other party made it.
public sealed class DirectChangeContext
{
    internal DirectChangeContext(JawBot bot, UserId from, string fromName, DirectChangeKind kind, ChatEntry? before,
        string text, IReadOnlyList<LinkPreview> links)
    {
        Bot = bot;
        From = from;
        FromName = fromName;
        Kind = kind;
        Before = before;
        Text = text;
        Links = links;
    }

    public JawBot Bot { get; }
    public UserId From { get; }
    public string FromName { get; }
    public DirectChangeKind Kind { get; }
    /// <summary>
    /// Throws if `Before` is null, so read it only when the change names an earlier message.
    /// </summary>
    public byte[] MessageId => Before!.Id;

    // The message before this change was applied.
    public ChatEntry? Before { get; }

    // The text that came with the change.
    public string Text { get; }

    // The link previews that came with the change.
    public IReadOnlyList<LinkPreview> Links { get; }

    public BotConversation ThisChat => Bot.Direct(From);
    public Task ReplyAsync(string text) => Bot.SendDirectAsync(From, text);
}
