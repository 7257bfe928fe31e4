using Jaw.Client.UI.Messaging;
using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.Messaging;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;
using Jaw.Core.Worktrees;

namespace Jaw.Bots;

// What a handler sees: the room the event came from, its channel, and the person behind it.
public abstract class BotContext
{
    /// <summary>
    /// Private protected: only the derived contexts in this assembly can build one.
    /// </summary>
    private protected BotContext(JawBot bot, SealedObjectId room, string channel, UserId user)
    {
        Bot = bot;
        Room = room;
        Channel = channel;
        User = user;
    }

    public JawBot Bot { get; }
    public SealedObjectId Room { get; }
    public string Channel { get; }
    public UserId User { get; }

    public string UserName => Bot.NameOf(User);
    public string RoomName => Bot.RoomNameOf(Room);

    // A tag that mentions `user` in a message's text.
    public static string Mention(UserId user) => Core.Messaging.Mentions.Tag(user);

    // Say something in the channel where the thing that prompted this happened.
    public Task SendAsync(string text) => Bot.SendAsync(Room, Channel, text);
    public Task SendAsync(string text, params MessageComponent[] components) =>
        Bot.SendAsync(Room, Channel, text, components);

    // The room this came from.
    public BotRoom ThisRoom => Bot.Room(Room);
}

// A room changed in some way (an edit, say) that a bot can react to if it wants to.
public sealed class RoomEventContext : BotContext
{
    internal RoomEventContext(JawBot bot, RoomEvent e, RoomState state)
        : base(bot, e.Room, e.Channel, e.Author)
    {
        Event = e;
        State = state;
    }

    public RoomEvent Event { get; }
    public RoomEventKind Kind => Event.Kind;
    public RoomState State { get; }

    // The message this is about, when the event names one, or nothing when it doesn't.
    public RoomMessage? TargetMessage => Event.TargetEvent.Length == 0 ? null : State.Message(Event.TargetEvent);

    // What the worktree says about the path this is about, by the two places it can name one: a commit
    // change (`Change.Item`) or a file item (`FileItem`). Null when neither does or the path isn't known
    // to this state's worktree at the channel the event names.
    public WorktreeItem? WorktreeItem => Kind switch
    {
        RoomEventKind.WorktreeChange when Event.Change is { } c =>
            State.Worktree(Event.Channel)?.Item(c.Item),
        RoomEventKind.TextEdit or RoomEventKind.TextSplit or RoomEventKind.VersionLabel
            when Event.FileItem.Length > 0 => State.Worktree(Event.Channel)?.Item(Event.FileItem),
        _ => null,
    };
}

// A command somebody sent, as text: its name, its options, and what its reply went to. A reply's to the
// message the command was in.
public sealed class CommandContext : BotContext
{
    /// <summary>
    /// The channel is passed in separately and not taken from the message.
    /// </summary>
    internal CommandContext(JawBot bot, RoomMessage command, string channel,
        IReadOnlyDictionary<string, string> options) : base(bot, command.Event.Room, channel, command.Author)
    {
        Message = command;
        Options = options;
    }

    public RoomMessage Message { get; }
    public string Name => Message.Event.Name;

    // What followed the command's name in the message, for a command that didn't ask for named options.
    public string Arguments => Message.Text;

    public IReadOnlyDictionary<string, string> Options { get; }
    /// <summary>
    /// Returns null for an option that wasn't given, and doesn't throw.
    /// </summary>
    public string? Option(string name) => Options.GetValueOrDefault(name);

    /// <summary>
    /// Passing `Message.Id` makes this a reply to the command's message, not a fresh post.
    /// </summary>
    public Task ReplyAsync(string text, params MessageComponent[] components) =>
        Bot.SendAsync(Room, Channel, text, components, Message.Id);
}

// A button somebody pressed, on a message a bot sent. A reply answers that message, and an edit changes
// the message itself in place.
public sealed class InteractionContext : BotContext
{
    /// <summary>
    /// The channel is that of the message holding the button. The author is whoever pressed it.
    /// </summary>
    internal InteractionContext(JawBot bot, RoomInteraction interaction)
        : base(bot, interaction.Event.Room, interaction.Message.Channel, interaction.Event.Author)
    {
        Interaction = interaction;
    }

    public RoomInteraction Interaction { get; }
    public string ComponentId => Interaction.Component.Id;
    public string? Value => Interaction.Value;
    public RoomEvent Message => Interaction.Message;

    public Task ReplyAsync(string text, params MessageComponent[] components) =>
        Bot.SendAsync(Room, Channel, text, components, Message.Id);

    /// <summary>
    /// Edits the message the button was on, identified by its id.
    /// </summary>
    public Task EditMessageAsync(string text) => Bot.EditAsync(Room, Message.Id, text);
}

// An ordinary message. A reply answers it in its channel.
public sealed class MessageContext : BotContext
{
    internal MessageContext(JawBot bot, RoomMessage message) : base(bot, message.Event.Room, message.Channel,
        message.Author)
    {
        Message = message;
    }

    public RoomMessage Message { get; }
    public string Text => Message.Text;

    // Whoever the message mentions.
    public IReadOnlyList<UserId> Mentions => Core.Messaging.Mentions.Find(Message.Text);

    // Whether somebody mentioned this bot in the message.
    public bool MentionsMe => Bot.Id is { } me && Core.Messaging.Mentions.Includes(Message.Text, me);

    // The files attached to this message: each one is there to read with `DownloadAsync`.
    public IReadOnlyList<FileAttachment> Files => Message.Event.Files;

    public Task<byte[]> DownloadAsync(FileAttachment file) => ThisRoom.DownloadAsync(file);

    public Task ReplyAsync(string text, params MessageComponent[] components) =>
        Bot.SendAsync(Room, Channel, text, components, Message.Id);

    public Task DeleteAsync() => Bot.DeleteAsync(Room, Message.Id);

    // Pin or unpin this message.
    public Task PinAsync(bool pinned = true) => ThisRoom.PinMessageAsync(Channel, Message.Id, pinned);
}
