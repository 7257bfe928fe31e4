/*
 * Builds the main pane for one room as a render fragment, showing an invitation prompt, a
 * waiting-for-keys screen, or the selected channel. It reads the room's state plus shell fields
 * such as the selected channel, a bot being approved, an edit in progress and error text. Child
 * components' callbacks are wired back to shell methods that receive the same room entry.
 * Worktree, app and voice channels hand off to their own components. Text channels get a message
 * list with a welcome header, followed by a composer.
 */
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.NodeApps;
using Jaw.Core.Bots;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Shell;

public partial class AppShell : ComponentBase, IDisposable
{
    /// <summary>
    /// Each branch returns early, so the order of checks matters. The invitation and waiting
    /// screens come before the channel lookup because state may be null or Me may not be a member
    /// there.
    /// </summary>
    RenderFragment RoomMain(RoomEntry r) => builder =>
    {
        var state = r.State;
        // The invitation screen needs a recorded inviter and no confirmed membership. The `!=
        // true` comparison also covers a null state, so a pending invite without state reaches
        // this screen rather than the spinner below.
        if (r.InvitedBy is { } b && state?.IsMember(Me) != true)
        {
            builder.OpenElement(728, "div");
            builder.AddAttribute(729, "class", "empty-state");
            builder.OpenElement(730, "div");
            builder.OpenElement(731, "span");
            builder.AddAttribute(732, "class", "room-icon big");
            builder.OpenComponent<RoomIcon>(733);
            builder.AddComponentParameter(734, "Name", RoomName(r));
            builder.AddComponentParameter(735, "Url", Rooms.PictureUrl(r.Id));
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(737, "h2");
            builder.AddContent(738, NameOf(b));
            builder.AddContent(739, " invited you to ");
            builder.AddContent(740, RoomName(r));
            builder.CloseElement();
            builder.AddMarkupContent(742, "<p>It's private: you'll see messages from when you were invited.</p>");
            builder.OpenElement(743, "div");
            builder.AddAttribute(744, "class", "row");
            builder.AddAttribute(745, "style", "justify-content: center");
            builder.OpenElement(746, "button");
            builder.AddAttribute(747, "type", "button");
            // Join and Decline pass the same entry to AcceptAsync and LeaveAsync. Creating the
            // callbacks with this as receiver makes the shell re-render once the task completes.
            builder.AddAttribute(748, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AcceptAsync(r)));
            builder.AddContent(749, "Join");
            builder.CloseElement();
            builder.OpenElement(751, "button");
            builder.AddAttribute(752, "type", "button");
            builder.AddAttribute(753, "class", "secondary");
            builder.AddAttribute(754, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LeaveAsync(r)));
            builder.AddContent(755, "Decline");
            builder.CloseElement();
            builder.CloseElement();
            // _error is a shell-wide field, so text left from any earlier failed action also shows
            // under the invitation buttons.
            if (_error != null)
            {
                builder.OpenElement(756, "p");
                builder.AddAttribute(757, "role", "alert");
                builder.AddAttribute(758, "class", "error");
                builder.AddContent(759, _error);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // This is reached only when no invitation applies. A null state or missing membership
        // means the room's keys have not arrived yet. "Ask again" calls Rooms.RequestKeysAsync
        // directly rather than going through a shell handler.
        if (state is null || !state.IsMember(Me))
        {
            builder.OpenElement(760, "div");
            builder.AddAttribute(761, "class", "empty-state");
            builder.OpenElement(762, "div");
            builder.AddMarkupContent(763, "<span class=\"spinner\" style=\"margin: 0 auto 1rem; width: 32px; height: 32px\"></span>");
            builder.AddMarkupContent(764, "<h2>Waiting to be let in</h2>");
            builder.AddMarkupContent(765, "<p>A member's app hands you the room's keys when it sees your request. If nobody is online, this finishes when someone is.</p>");
            builder.OpenElement(766, "button");
            builder.AddAttribute(767, "type", "button");
            builder.AddAttribute(768, "class", "secondary");
            builder.AddAttribute(769, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Rooms.RequestKeysAsync(r)));
            builder.AddContent(770, "Ask again");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Rooms that are not multi-channel always use their first channel. Multi-channel rooms try
        // _channel if Me can view it, then the first viewable channel, then the first channel
        // regardless. For example, with channels a, b and c, where _channel is c but only b is
        // viewable, b is chosen. Channels must hold at least one entry for the [0] fallbacks.
        var channel = state.Kind != RoomKind.MultiChannel
            ? state.Channels[0]
            : state.Channels.FirstOrDefault(c => c.Id == _channel && state.CanView(Me, c.Id))
              ?? state.Channels.FirstOrDefault(c => state.CanView(Me, c.Id))
              ?? state.Channels[0];

        // A bot set for approval in _approvingBot wins over the awaiting list. Its OnDone clears
        // the field, so the next render falls back to the list below.
        if (_approvingBot is { } a)
        {
            builder.OpenElement(771, "div");
            builder.AddAttribute(772, "class", "bot-notice");
            builder.OpenComponent<BotApprovalPanel>(773);
            builder.AddComponentParameter(774, "Bot", a);
            builder.AddComponentParameter(775, "Room", r.Id);
            builder.AddComponentParameter(776, "OnDone", EventCallback.Factory.Create(this, () => { _approvingBot = null; }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (Rooms.BotsAwaitingApproval(r.Id, Bots.Get).FirstOrDefault().Item1 is { } g)
        {
            builder.OpenElement(777, "div");
            builder.AddAttribute(778, "class", "bot-notice");
            builder.OpenComponent<BotApprovalPanel>(779);
            builder.AddComponentParameter(780, "Bot", g);
            builder.AddComponentParameter(781, "Room", r.Id);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The bot notice is emitted before this channel-kind check, so it sits above every kind of
        // channel view.
        if (channel.Kind == ChannelKind.Worktree)
        {
            builder.OpenComponent<WorktreeView>(782);
            builder.AddComponentParameter(783, "Room", r.Id);
            builder.AddComponentParameter(784, "Channel", channel.Id);
            builder.AddComponentParameter(785, "NameOf", new Func<UserId, string>(NameOf));
            builder.CloseComponent();
            return;
        }
        if (channel.Kind == ChannelKind.App)
        {
            builder.OpenComponent<AppChannelView>(786);
            builder.AddComponentParameter(787, "Entry", r);
            builder.AddComponentParameter(788, "Channel", channel);
            builder.CloseComponent();
            return;
        }
        if (channel.Kind == ChannelKind.Voice)
        {
            builder.OpenComponent<VoiceChannelView>(789);
            builder.AddComponentParameter(790, "Room", r.Id);
            builder.AddComponentParameter(791, "Channel", channel);
            builder.AddComponentParameter(792, "State", state);
            builder.AddComponentParameter(793, "Me", Me);
            builder.AddComponentParameter(794, "Calls", _calls);
            builder.AddComponentParameter(795, "NameOf", new Func<UserId, string>(NameOf));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MessageList>(796);
        // Lines come from RoomLines for the chosen channel only, so switching channels changes the
        // list contents on the next render.
        builder.AddComponentParameter(797, "Lines", (IReadOnlyList<MessageLine>)RoomLines(state, channel.Id));
        builder.AddComponentParameter(798, "NameOf", new Func<UserId, string>(NameOf));
        builder.AddComponentParameter(799, "Me", Me);
        // ShowCard receives the click coordinates from the list plus this room's id, so the card
        // can open beside the clicked name.
        builder.AddComponentParameter(800, "OnPerson", EventCallback.Factory.Create<PersonClick>(this, p => ShowCard(p.User, p.X, p.Y, r.Id)));
        builder.AddComponentParameter(801, "UnreadAfter", _unreadAfter);
        builder.AddComponentParameter(802, "OnEdit", EventCallback.Factory.Create<MessageLine>(this, StartEdit));
        builder.AddComponentParameter(803, "OnDelete", EventCallback.Factory.Create<MessageLine>(this, m => DeleteRoomAsync(r, m)));
        builder.AddComponentParameter(804, "OnRemoveLinks", EventCallback.Factory.Create<MessageLine>(this, m => RemoveRoomLinksAsync(r, m)));
        // CanEdit and CanDelete capture this render's state and channel. The list calls them per
        // message to decide which actions to offer.
        builder.AddComponentParameter(805, "CanEdit", new Func<MessageLine, bool>(m => CanEditInRoom(state, channel.Id, m)));
        builder.AddComponentParameter(806, "CanDelete", new Func<MessageLine, bool>(m => CanDeleteInRoom(state, channel.Id, m)));
        builder.AddComponentParameter(807, "OnContextMenu", EventCallback.Factory.Create<MessageMenuRequest>(this, req => RoomMessageMenu(r, state, req)));
        builder.AddComponentParameter(808, "OnInteract", EventCallback.Factory.Create<ComponentClick>(this, click => InteractAsync(r, click)));
        // When the list reaches its oldest loaded line, LoadOlderFromMembers is asked for earlier
        // history in this room and channel.
        builder.AddComponentParameter(809, "OnReachedOldest", EventCallback.Factory.Create(this, () => LoadOlderFromMembers(r.Id, channel.Id)));
        builder.AddComponentParameter(810, "AppEmbed", EmbedsFor(r, state, channel.Id));
        // The header is passed as a RenderFragment. It renders inside the list, above the
        // messages: member history, the channel intro and the older-history control.
        builder.AddAttribute(811, "Header", (RenderFragment)(header =>
        {
            header.OpenComponent<MemberHistory>(812);
            header.AddComponentParameter(813, "Room", r.Id);
            header.AddComponentParameter(814, "Channel", channel.Id);
            header.CloseComponent();
            header.OpenElement(816, "div");
            header.AddAttribute(817, "class", "chat-start");
            header.OpenElement(818, "span");
            header.AddAttribute(819, "class", "room-icon big");
            // A multi-channel room with no picture shows a plain "#" glyph. Every other case gets
            // a RoomIcon, whose Url may still be null for rooms that are not multi-channel.
            if (state.Kind == RoomKind.MultiChannel && Rooms.PictureUrl(r.Id) == null)
            {
                header.AddContent(820, "#");
            }
            else
            {
                header.OpenComponent<RoomIcon>(821);
                header.AddComponentParameter(822, "Name", RoomName(r));
                header.AddComponentParameter(823, "Url", Rooms.PictureUrl(r.Id));
                header.CloseComponent();
            }
            header.CloseElement();
            header.OpenElement(825, "h2");
            // A multi-channel room greets with the channel name, for example "Welcome to
            // #general". Any other room shows the room's name.
            header.AddContent(826, state.Kind == RoomKind.MultiChannel ? "Welcome to #" + channel.Name : RoomName(r));
            header.CloseElement();
            header.OpenElement(828, "p");
            header.AddAttribute(829, "class", "muted");
            // The wording depends only on Visibility. Any value other than Public gets the
            // private-room text.
            if (state.Visibility == RoomVisibility.Public)
                header.AddMarkupContent(830, "<span>A public room: end-to-end encrypted, but anyone who joins can read it, including the history.</span>");
            else
                header.AddMarkupContent(831, "<span>A private room: only members can read it, and newcomers see messages from when they were invited.</span>");
            header.CloseElement();
            header.OpenComponent<OlderHistory>(833);
            header.AddComponentParameter(834, "Room", r.Id);
            header.CloseComponent();
            header.CloseElement();
        }));
        builder.CloseComponent();

        // The placeholder follows the same rule as the heading: "Message #" plus the channel name
        // for multi-channel rooms, otherwise "Message " plus the room name.
        var placeholder = state.Kind == RoomKind.MultiChannel ? "Message #" + channel.Name : "Message " + RoomName(r);
        Func<Task> send = () => SendRoomAsync(r, state, channel.Id);
        // A null reason means sending is allowed. A non-null string is the message the composer
        // shows when sending is blocked.
        var disabledReason = state.Has(Me, RoomPermissions.SendMessages, channel.Id) ? null : "You don't have permission to send messages here.";
        // While an edit is in progress, no commands are offered, so the composer holds only the
        // edited text.
        IReadOnlyList<CommandChoice> commands = _editing is not null ? Array.Empty<CommandChoice>() : CommandsIn(state);
        // Attachments and voice clips both target ToRoom with the displayed channel, so uploads
        // land where the user is looking.
        Func<InputFileChangeEventArgs, Task> attach = e => AttachAsync(ToRoom(r, channel.Id), e);
        Func<byte[], Task> voice = clip => SendVoiceClipAsync(ToRoom(r, channel.Id), clip);
        // Mention suggestions list only members who can view this channel, each labelled with
        // NameOf.
        List<MentionCandidate> mentions = [.. state.Members.Keys
            .Where(u => state.CanView(u, channel.Id))
            .Select(u => new MentionCandidate(u, NameOf(u)))];
        // The composer is added after MessageList closes, so it renders as a sibling below the
        // list, not inside it.
        builder.AddContent(835, Composer(placeholder, send, disabledReason, commands, attach, voice, mentions.AsReadOnly(), r.Id));
    };
}
