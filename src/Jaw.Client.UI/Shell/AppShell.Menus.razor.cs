using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Microsoft.AspNetCore.Components;
using Jaw.Client.UI;
using Jaw.Client.UI.NodeApps;
using Jaw.Client.UI.Pages;
using Jaw.Client.UI.Calls;
using Jaw.Client.UI.Timelines;
using Jaw.Client.UI.Updates;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using Jaw.Core.Messaging;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// The logged-in client: a rail of spaces (Home first), the selected space's
/// panel, the conversation, and, on Home, your identity and this node.
///
/// Home opens close to how people expect a chat app: your recent people sit
/// above your recent rooms, each most-recent first. Pinning (in settings) moves
/// anyone to the top; it never hides the rest. On a narrow screen the panel
/// slides in over the conversation rather than cramping it.
/// </summary>
public partial class AppShell : ComponentBase, IDisposable
{
    // —————— The rail's views ——————

    private void GoCreate() => Show(View.Create);
    private void GoBrowse() => Browse(null);
    private void GoApps() => Show(View.Apps);
    private void GoSettings() => Show(View.Settings);

    /// <summary>The timeline with no author picked: what the people you follow posted.</summary>
    private void GoTimeline()
    {
        Show(View.Timeline);
        _timelineAuthor = null;
    }

    /// <summary>Profile editing lives in Settings, on its Profile tab.</summary>
    private void OpenEditProfile() => Show(View.Settings);

    private void ToggleMenu() => _menuOpen = !_menuOpen;

    private void Open(RoomEntry room) => OpenRoom(room.Id);
    private void Open(RoomListing listing) => OpenPinned(listing);

    private string RoomName(RoomListing listing) => listing.Name;

    /// <summary>The room the main area belongs to, or null when it shows no room.</summary>
    private SealedObjectId? SelectedRoom => _view is View.Room or View.RoomSettings ? _room : null;

    /// <summary>Whose direct chat the main area shows, or null.</summary>
    private UserId? DmOpen => _view == View.Chat ? _open : null;

    private string PersonLabel(Conversation c) => Name(c);

    /// <summary>Up to two letters for a room without a picture: the first of its first two words.</summary>
    internal static string RoomInitials(string name) =>
        string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2)
            .Select(w => StringInfo.GetNextTextElement(w).ToUpperInvariant()));

    /// <summary>The style that colours a name in its role's colour; none for no colour.</summary>
    public static string? NameStyle(uint color) => color != 0 ? $"color: #{color:X6}" : null;

    private HashSet<string> GroupChatIds() => [.. GroupChats.Select(r => r.Id.ToString())];

    /// <summary>Whether any channel of the room holds disappearing messages for this account.</summary>
    private bool HasExpirableMessages(RoomEntry room) =>
        _disappearing is { } d && room.State is { } s && s.Channels.Any(c => d.In(room.Id, c.Id).Count > 0);

    /// <summary>A view time, short: "10s", "5min", "4h", "1d".</summary>
    private static string DisappearLabel(int seconds) =>
        seconds >= 86400 ? $"{seconds / 86400}d" : seconds >= 3600 ? $"{seconds / 3600}h"
        : seconds >= 60 ? $"{seconds / 60}min" : $"{seconds}s";

    /// <summary>True when the node has a newer release for this app.</summary>
    private bool UpdateReady => _updates?.Available is not null;

    private async Task InstallUpdateAsync()
    {
        if (_updates is not null) await _updates.InstallAsync();
    }

    private string NodeName(NodeId node) =>
        Profiles.Node(node) is { Name.Length: > 0 } profile ? profile.Name : node.Key.Fingerprint();

    private Task LeaveRoomAsync(RoomEntry r) => LeaveAsync(r);

    private bool CanManage(RoomState state) =>
        state.Has(Me, RoomPermissions.ManageRoom) || state.Has(Me, RoomPermissions.ManageRoles);

    /// <summary>The channel a room shows: as <see cref="RoomMain"/> picks it.</summary>
    private string RoomChannelOf(RoomState state) => (state.Kind != RoomKind.MultiChannel
        ? state.Channels.FirstOrDefault()
        : state.Channels.FirstOrDefault(c => c.Id == _channel && state.CanView(Me, c.Id))
          ?? state.Channels.FirstOrDefault(c => state.CanView(Me, c.Id))
          ?? state.Channels.FirstOrDefault())?.Id ?? _channel;

    // —————— Unread ——————

    private int UnreadDm(Conversation c) => Markers.Unread(ReadMarkers.Dm(c.Partner),
        c.Messages.Where(m => !m.Outgoing).Select(m => m.SentAt.ToUnixTimeMilliseconds()));

    /// <summary>What came in after the read mark, over the channels this account can read.</summary>
    private int UnreadRoom(RoomEntry r) => r.State is { } s && s.IsMember(Me)
        ? s.Channels.Where(c => s.CanView(Me, c.Id)).Sum(c => Markers.Unread(ReadMarkers.Room(r.Id, c.Id),
            s.Messages.Where(m => m.Channel == c.Id && m.Author != Me).Select(m => m.SentAt)))
        : 0;

    private int Unread(UserId partner) => Messenger.Get(partner) is { } c ? UnreadDm(c) : 0;
    private int Unread(SealedObjectId room) => Rooms.Get(room) is { } r ? UnreadRoom(r) : 0;

    private static string Badge(int count) => UnreadCount.Text(count);

    /// <summary>The read mark of the chat just opened, so the list can show where the new part begins.</summary>
    private void CaptureUnreadPoint()
    {
        var mark = _view == View.Chat && _open is { } partner ? Markers.ReadUpTo(ReadMarkers.Dm(partner))
            : _view == View.Room && OpenEntry?.State is { } s ? Markers.ReadUpTo(ReadMarkers.Room(s.Id, RoomChannelOf(s)))
            : 0;
        _unreadAfter = mark > 0 ? mark : null;
    }

    /// <summary>Marks the chat on screen read up to its newest message, and starts the countdown of
    /// the disappearing messages it shows.</summary>
    private void MarkVisibleRead()
    {
        if (_view == View.Chat && _open is { } partner)
        {
            if (Messenger.Get(partner)?.Messages.LastOrDefault() is { } last)
                _ = Markers.MarkReadAsync(ReadMarkers.Dm(partner), last.SentAt.ToUnixTimeMilliseconds());
            if (Rooms.DirectRoomWith(partner) is { } direct) MarkShown(direct.Id, "main");
        }
        else if (_view == View.Room && OpenEntry?.State is { } s && s.IsMember(Me))
        {
            var channel = RoomChannelOf(s);
            if (s.Messages.LastOrDefault(m => m.Channel == channel) is { } last)
                _ = Markers.MarkReadAsync(ReadMarkers.Room(s.Id, channel), last.SentAt);
            MarkShown(s.Id, channel);
        }
    }

    private void MarkShown(SealedObjectId room, string channel)
    {
        if (_disappearing is { } d && d.In(room, channel).Where(m => m.Remaining is null).Select(m => m.Id).ToList() is { Count: > 0 } shown)
            _ = d.MarkShownAsync(shown);
    }

    // —————— Pointer and menus ——————

    /// <summary>Notes whether the press that leads to a click was a finger (or pen).</summary>
    private void NotePress(PointerEventArgs e) => _fingerPress = e.PointerType is "touch" or "pen";

    /// <summary>A tap on the row already open shows its menu: a finger has no right button.</summary>
    private bool TapOpensMenu(bool open) => open && _fingerPress;

    private void ShowMenu(MouseEventArgs e, List<MenuItem> items)
    {
        (_menuX, _menuY) = (e.ClientX, e.ClientY);
        _menuItems = items;
    }

    private void CloseMenu() => _menuItems = [];

    private void DmMenu(Conversation c, MouseEventArgs e) => ShowMenu(e,
    [
        new("Open chat", () => { Open(c.Partner); return Task.CompletedTask; }),
        new("Profile", () => { ShowCard(c.Partner, e.ClientX, e.ClientY, null); return Task.CompletedTask; }),
        MenuItem.Separator,
        new("Close chat", () => CloseChatAsync(new ChatItem(ClosedChats.Dm(c.Partner), c, null, LastAt(c)))),
    ]);

    private void RoomMenu(RoomEntry r, MouseEventArgs e) => ShowMenu(e,
    [
        new("Open", () => { OpenRoom(r.Id); return Task.CompletedTask; }),
        new(r.State is { } s && CanManage(s) ? "Room settings" : "Room info", () => { Show(View.RoomSettings); _room = r.Id; return Task.CompletedTask; }),
        MenuItem.Separator,
        new(IsGroupChat(r) ? "Leave group" : "Leave room", () => LeaveAsync(r), Danger: true),
    ]);

    private void ShowProfile(UserId user, SealedObjectId? room, MouseEventArgs e) => ShowCard(user, e.ClientX, e.ClientY, room);

    private void ShowCard(UserId user, double x, double y, SealedObjectId? room)
    {
        _menuItems = [];
        _card = (user, room, x, y);
    }

    private void TopbarProfile(MouseEventArgs e)
    {
        if (_open is { } partner) ShowProfile(partner, null, e);
    }

    /// <summary>The menu of one of a room's messages: edit, pin, copy, delete.</summary>
    private void RoomMessageMenu(RoomEntry r, RoomState state, MessageMenuRequest request)
    {
        var m = request.Line;
        var channel = RoomChannelOf(state);
        List<MenuItem> items = [];
        if (CanEditInRoom(state, channel, m)) items.Add(new("Edit", () => { StartEdit(m); return Task.CompletedTask; }));
        if (Rooms.CanPinMessages(state, channel))
            items.Add(new(m.Pinned ? "Unpin" : "Pin to channel", async () => _error = await Rooms.PinMessageAsync(r.Id, channel, m.Id, !m.Pinned)));
        items.AddRange(CommonMessageItems(m, request, r.Id, m.Mine && m.Links is { Count: > 0 } ? () => RemoveRoomLinksAsync(r, m) : null));
        if (CanDeleteInRoom(state, channel, m)) items.AddRange([MenuItem.Separator, new("Delete", () => DeleteRoomAsync(r, m), Danger: true)]);
        ShowMenu(new MouseEventArgs { ClientX = request.X, ClientY = request.Y }, items);
    }

    /// <summary>The menu of a direct message: edit, copy and delete are for your own.</summary>
    private void DmMessageMenu(MessageMenuRequest request)
    {
        var m = request.Line;
        List<MenuItem> items = m.Mine ? [new("Edit", () => { StartEdit(m); return Task.CompletedTask; })] : [];
        items.AddRange(CommonMessageItems(m, request, null, m.Mine && m.Links is { Count: > 0 } ? () => RemoveDirectLinksAsync(m) : null));
        if (m.Mine) items.AddRange([MenuItem.Separator, new("Delete", () => DeleteDirectAsync(m), Danger: true)]);
        ShowMenu(new MouseEventArgs { ClientX = request.X, ClientY = request.Y }, items);
    }

    private IEnumerable<MenuItem> CommonMessageItems(MessageLine m, MessageMenuRequest at, SealedObjectId? room, Func<Task>? removeLinks)
    {
        if (Services.GetService(typeof(IClipboard)) is IClipboard clipboard)
            yield return new("Copy text", async () => await clipboard.CopyAsync(_mentions.Decode(m.Text, NameOf)));
        yield return new("Profile", () => { ShowCard(m.Author, at.X, at.Y, room); return Task.CompletedTask; });
        if (removeLinks is not null) yield return new("Remove link previews", removeLinks);
    }

    // —————— Messages ——————

    private void StartEdit(MessageLine m)
    {
        DropRecording();
        _mentions.Clear();
        _editing = m;
        _draft = _mentions.Decode(m.Text, NameOf);
    }

    private void CancelEdit()
    {
        _editing = null;
        _draft = "";
        _mentions.Clear();
    }

    private async Task DeleteDirectAsync(MessageLine m)
    {
        if (_open is { } partner) _error = await Messenger.DeleteAsync(partner, m.Id);
    }

    private async Task DeleteRoomAsync(RoomEntry r, MessageLine m) => _error = await Rooms.DeleteAsync(r.Id, m.Id);

    private async Task RemoveDirectLinksAsync(MessageLine m)
    {
        if (_open is { } partner) _error = await Messenger.SetLinkPreviewsAsync(partner, m.Id, []);
    }

    private async Task RemoveRoomLinksAsync(RoomEntry r, MessageLine m) => _error = await Rooms.SetLinkPreviewsAsync(r.Id, m.Id, []);

    private bool CanEditInRoom(RoomState state, string channel, MessageLine m) =>
        state.Message(m.Id) is { } message && message.Channel == channel && RoomService.CanEdit(state, Me, message);

    private bool CanDeleteInRoom(RoomState state, string channel, MessageLine m) =>
        state.Message(m.Id) is { } message && message.Channel == channel && RoomService.CanDelete(state, Me, message);

    private async Task InteractAsync(RoomEntry r, ComponentClick click) =>
        _error = await Rooms.InteractAsync(r.Id, click.Line.Id, click.Component.Id, click.Value);

    /// <summary>The top of a channel was reached: ask other members for what came before.</summary>
    private Task LoadOlderFromMembers(SealedObjectId room, string channel) => Rooms.LoadOlderAsync(room, channel);

    private Task<string?> UnpinAsync(RoomEntry r, string channel, byte[] message) => Rooms.PinMessageAsync(r.Id, channel, message, false);

    /// <summary>A channel's messages as lines, with its disappearing messages among them.</summary>
    private List<MessageLine> RoomLines(RoomState state, string channel)
    {
        var lines = state.Messages.Where(m => m.Channel == channel).Select(m => new MessageLine(m.Author, NameOf(m.Author),
            m.Text, DateTimeOffset.FromUnixTimeMilliseconds(m.SentAt), m.Author == Me, m.Id, m.Edited, state.ColorOf(m.Author),
            ExtrasOf(state, m.Event), m.Event.Files, m.Links, m.Author != Me && Mentions.Includes(m.Text, Me),
            state.IsPinned(channel, m.Id))).ToList();
        return WithDisappearing(lines, state.Id, channel, state.ColorOf);
    }

    /// <summary>A command's name and bot, a bot message's components and what it answers.</summary>
    private MessageExtras? ExtrasOf(RoomState state, RoomEvent e) => e.Kind switch
    {
        RoomEventKind.Command => new("/" + e.Name, e.Target is { } bot ? NameOf(bot) : null, null, null),
        RoomEventKind.ComponentMessage => new(null, null, e.Components,
            e.TargetEvent.Length > 0 ? state.Message(e.TargetEvent)?.Text : null),
        _ => null,
    };

    /// <summary>The lines with the channel's disappearing messages added in time order, each with
    /// what is left of its time.</summary>
    private List<MessageLine> WithDisappearing(List<MessageLine> lines, SealedObjectId room, string channel, Func<UserId, uint> colorOf)
    {
        if (_disappearing is null) return lines;
        lines.AddRange(_disappearing.In(room, channel).Select(d => new MessageLine(d.Message.Author, NameOf(d.Message.Author),
            d.Message.Text, DateTimeOffset.FromUnixTimeMilliseconds(d.Message.SentAt), d.Mine, d.Id, Color: colorOf(d.Message.Author),
            Disappearing: "vanishes in " + DisappearLabel(d.Remaining is { } left ? (int)Math.Ceiling(left.TotalSeconds) : d.Message.ViewSeconds))));
        return [.. lines.OrderBy(l => l.At)];
    }

    // —————— Composer helpers ——————

    private IReadOnlyList<CommandChoice> CommandsIn(RoomState state) => SlashCommands.Available(state, Bots.Get, NameOf);

    private void PickCommand(CommandChoice choice)
    {
        _draft = "/" + choice.Command.Name + " ";
        _commandBot = choice.Bot;
    }

    private void AddEmoji(string emoji) => _draft += emoji;

    private Task DirectFileAsync(InputFileChangeEventArgs e) => _open is { } partner ? AttachAsync(ToPartner(partner), e) : Task.CompletedTask;

    /// <summary>Sends bytes made here (a recorded voice clip) to the open chat as a file.</summary>
    private Task DirectFileBytesAsync(byte[] clip) => _open is { } partner ? SendVoiceClipAsync(ToPartner(partner), clip) : Task.CompletedTask;

    /// <summary>A room's side: its name and menu, then the channels this account can read.</summary>
    private RenderFragment RoomSide(RoomEntry r) => b =>
    {
        b.OpenElement(900, "div");
        b.AddAttribute(901, "class", "side-head side-head-row topbar-menu");
        b.OpenElement(902, "h2");
        b.AddContent(903, RoomName(r));
        b.CloseElement();
        b.OpenElement(904, "button");
        b.AddAttribute(905, "type", "button");
        b.AddAttribute(906, "class", "ghost icon-button");
        b.AddAttribute(907, "title", "Room options");
        b.AddAttribute(908, "aria-expanded", _roomMenu);
        b.AddAttribute(909, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _roomMenu = !_roomMenu));
        b.AddContent(910, "⋯");
        b.CloseElement();
        if (_roomMenu) b.AddContent(911, RoomMenu(r));
        b.CloseElement();
        b.AddContent(912, InviteForm(r));
        if (r.State is { Kind: RoomKind.MultiChannel } state && state.IsMember(Me))
        {
            var shown = RoomChannelOf(state);
            b.OpenElement(913, "ul");
            b.AddAttribute(914, "class", "channel-list");
            foreach (var channel in state.Channels.Where(c => state.CanView(Me, c.Id)))
            {
                b.OpenElement(915, "li");
                b.OpenElement(916, "button");
                b.AddAttribute(917, "type", "button");
                b.AddAttribute(918, "class", _view == View.Room && channel.Id == shown ? "active" : null);
                b.AddAttribute(919, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenChannel(channel.Id)));
                b.AddContent(920, ChannelIcon(channel) + " " + channel.Name);
                var unread = Markers.Unread(ReadMarkers.Room(r.Id, channel.Id),
                    state.Messages.Where(m => m.Channel == channel.Id && m.Author != Me).Select(m => m.SentAt));
                if (unread > 0)
                {
                    b.OpenElement(921, "span");
                    b.AddAttribute(922, "class", "unread-badge");
                    b.AddContent(923, Badge(unread));
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }
    };
}
