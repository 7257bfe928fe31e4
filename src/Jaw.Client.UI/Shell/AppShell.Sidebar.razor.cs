using Jaw.Client.UI.Calls;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Media;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.NodeApps;
using Jaw.Client.UI.Network;
using Jaw.Client.UI.Links;
using Jaw.Client.UI.Updates;
using Jaw.Core.Identity;
using Jaw.Core.Naming;
using Jaw.Core.Objects;
using Jaw.Core.NodeApps;
using Jaw.Core.Protocol;
using static Jaw.Core.Protocol.HandleMessages;
using static Jaw.Core.Protocol.RoomMessages;
using Jaw.Core.Profiles;
using Jaw.Core.Rooms;
using Jaw.Client.UI.Shell;
using Jaw.Client.UI.Worktrees.Sync;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Jaw.Client.UI.Shell;

/// <summary>The app's shell: a sidebar of conversations beside the chat area. Tapping a
/// conversation opens it; the sidebar's + starts a new one.</summary>
public partial class AppShell : ComponentBase, IDisposable
{
    private UserId Me => Identity.UserId;
    /// <summary>
    /// The shown name is resolved through Profiles, with a fallback chain: the partner name the
    /// conversation agreed on, then the claimed handle, then the key fingerprint. Empty strings
    /// count as missing at each step, so a user never renders with a blank name.
    /// </summary>
    private string NameOfUser(UserId user) => Profiles.NameOf(user, Messenger.Get(user)?.PartnerName is { Length: > 0 } n ? n : HandleOf(user) is { Length: > 0 } h ? h : user.Key.Fingerprint());

    /// <summary>Calls the conversation that's open, and shows what refused it.</summary>
    private async Task CallOpenAsync()
    {
        // Nothing happens when the call service isn't registered or no direct chat is open. A
        // refusal reason from CallAsync lands in _error.
        if (_calls is not null && _open is { } p)
            _error = await _calls.CallAsync(p, NameOfUser(p));
    }
    /// <summary>
    /// Falls back to "You" when the device has no display name.
    /// </summary>
    private string MyName => Profiles.NameOf(Me, Identity.Device?.DisplayName is { Length: > 0 } d ? d : "You");
    private string NameOf(UserId user) => Profiles.NameOf(user, Rooms.NameOf(user));

    /// <summary>Renders whatever app links a message carries. Only an author allowed to
    /// use apps in the channel gets the component.</summary>
    private RenderFragment<MessageLine> EmbedsFor(RoomEntry r, Jaw.Core.Rooms.RoomState state, string channel) => m => b =>
    {
        // Permission is checked per message author and per channel before the text is scanned. A
        // link posted by someone without UseApps in this channel renders as plain text and never
        // mounts the component.
        if (!state.Has(m.Author, RoomPermissions.EmbedApps, channel)) return;
        if (AppEmbeds.Find(m.Text) is not { } embed) return;
        // The sequence numbers are fixed literals so the renderer's diff matches the same embed
        // across renders. They must stay unique within this fragment.
        b.OpenComponent<AppEmbedView>(444);
        b.AddComponentParameter(445, nameof(AppEmbedView.Entry), r);
        b.AddComponentParameter(446, nameof(AppEmbedView.Channel), channel);
        b.AddComponentParameter(447, nameof(AppEmbedView.Message), m.Id);
        b.AddComponentParameter(448, nameof(AppEmbedView.Embed), embed);
        b.CloseComponent();
    };

    /// <summary>The glyph a channel shows before its name, by its kind.</summary>
    public static string ChannelIcon(RoomChannel? channel) => channel?.Kind switch
    {
        ChannelKind.Worktree => "🗂️",
        ChannelKind.Voice => "🔊",
        ChannelKind.App => "🖥️",
        _ => "#",
    };

    /// <summary>The name of the open chat: agreed contact name of a direct message,
    /// otherwise who was chosen.</summary>
    private string OpenName => _open is not null ? Profiles.NameOf(_open, Messenger.Get(_open)?.PartnerName is { Length: > 0 } n ? n : HandleOf(_open) is { Length: > 0 } h ? h : "New chat") : "New chat";

    /// <summary>Conversations, most recently spoken first.</summary>
    private IEnumerable<Conversation> Recent => Messenger.Conversations
        .OrderByDescending(c => c.Messages.LastOrDefault()?.SentAt ?? DateTimeOffset.MinValue);

    /// <summary>The open room, for rendering its chat.</summary>
    private RoomEntry? OpenEntry => _room is null ? null : Rooms.Get(_room);

    /// <summary>True when the open room is a group chat.</summary>
    private bool IsGroupChatOpen => _view == View.Room && OpenEntry is not null && IsGroupChat(OpenEntry);

    /// <summary>True when this entry is shaped like a group chat: multi-member and
    /// invite-only.</summary>
    private static bool IsGroupChat(RoomEntry e)
    {
        var s = e.State;
        // A room whose state hasn't loaded is never a group chat, so it falls to neither list
        // until it has state.
        return s is not null && s.Kind == RoomKind.SingleChannel && s.Visibility == RoomVisibility.Private;
    }

    /// <summary>Rooms the identity holds that are neither group chats, pending invitations
    /// nor featured, sorted by name.</summary>
    private IEnumerable<RoomEntry> Communities =>
        Rooms.Rooms.Where(r => r.State is not null && !IsGroupChat(r) && r.InvitedBy is null
                && !Pinned.Any(p => p.Id == r.Id))
            .OrderBy(r => RoomName(r), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The saved order is shared by all three rail sections. People are keyed by ClosedChats.Dm,
    /// and rooms and featured listings by SidebarOrder.RailKey, so the key formats must not
    /// collide.
    /// </summary>
    private IReadOnlyList<string> RailOrder => SidebarOrder.Decode(Rooms.Setting("rail-order"));
    /// <summary>
    /// Only the five most recent direct chats are considered, and closed ones are dropped before
    /// the cut. A chat marked closed still counts as open again when its last message is newer than
    /// the close, since LastAt is passed along.
    /// </summary>
    private List<Conversation> RailPeople => SidebarOrder.Apply(Recent.Where(c => !Closed.IsClosed(ClosedChats.Dm(c.Partner), LastAt(c))).Take(5), c => ClosedChats.Dm(c.Partner), RailOrder);
    private List<RoomListing> RailFeatured => SidebarOrder.Apply(Pinned, l => SidebarOrder.RailKey(l.Id), RailOrder);
    private List<RoomEntry> RailRooms => SidebarOrder.Apply(Communities, r => SidebarOrder.RailKey(r.Id), RailOrder);

    /// <summary>Writes the sidebar's current shape, so what was dragged is what comes back.
    /// Keys not shown now keep their place after the shown ones.</summary>
    private async Task SaveRailOrderAsync(IReadOnlyList<string> shown)
    {
        // The order is read again here rather than taken from RailOrder, so keys for entries not
        // currently shown are kept. For example, saved [a, b, c] with shown [c, a] becomes [c, a,
        // b].
        var saved = SidebarOrder.Decode(Rooms.Setting("rail-order"));
        // A failed save leaves its message in _error, and the previous order stays stored.
        _error = await Rooms.SetSettingAsync("rail-order", SidebarOrder.Encode([.. shown, .. saved.Where(k => !shown.Contains(k))]));
    }

    /// <summary>The group chats the identity is in, most recently active first.</summary>
    private IEnumerable<RoomEntry> GroupChats => Rooms.Rooms
        .Where(r => IsGroupChat(r) && r.InvitedBy is null && r.State.IsMember(Me))
        .OrderByDescending(r => r.State.Messages.LastOrDefault()?.SentAt ?? 0);

    /// <summary>Rooms this identity was asked into and hasn't answered: an invitation
    /// waits on this side of the fence until answered.</summary>
    private IEnumerable<RoomEntry> Invitations =>
        Rooms.Rooms.Where(r => r.InvitedBy is not null && r.State?.IsMember(Me) != true);

    /// <summary>Featured rooms, in the order the node's directory lists them.</summary>
    private IReadOnlyList<RoomListing> Pinned =>
        _directory is not { } d ? [] : [.. d.Listings.Where(l => d.Pinned.Contains(l.Id))];

    /// <summary>The name of the node this identity is connected to, from its profile;
    /// null when it has none.</summary>
    private string? HomeNodeName =>
        Connection.Node?.Id is { } id && Profiles.Node(id) is { Name.Length: > 0 } p ? p.Name : null;

    /// <summary>
    /// Registered and Connected look the same in the status dot; only the text tells them apart.
    /// </summary>
    private string StatusClass => Connection.State switch
    {
        ConnectionState.Registered or ConnectionState.Connected => "online",
        ConnectionState.Connecting => "connecting",
        _ => "",
    };

    private string StatusText => Connection.State switch
    {
        ConnectionState.Registered => "Connected to your home node",
        ConnectionState.Connected => "Connected",
        ConnectionState.Connecting => "Connecting…",
        _ => "Offline",
    };

    protected override async Task OnInitializedAsync()
    {
        // Handlers are attached before any loading, so changes raised while the services start
        // still cause a re-render.
        Messenger.Changed += OnChanged;
        Markers.Changed += OnMarkersChanged;
        Closed.Changed += OnMarkersChanged;
        Rooms.Changed += OnChanged;
        Rooms.Left += OnLeftRoom;
        Rooms.Deleted += OnRoomDeleted;
        Bots.Changed += OnChanged;
        Profiles.Changed += OnChanged;
        Connection.Changed += OnChanged;
        // Updates are optional; the app may not register them.
        _updates = Services.GetService(typeof(UpdateService)) as UpdateService;
        if (_updates is not null)
        {
            _updates.Changed += OnChanged;
            // The update check is not awaited, so a slow or failing check never holds up the
            // shell's start.
            _ = _updates.CheckAsync();
        }
        if (Services.GetService(typeof(LinkPreviewSender)) is LinkPreviewSender lp) _ = lp.LoadAsync();
        // Navigation is optional: a shell that doesn't register one simply never jumps.
        _navigation = Services.GetService(typeof(ShellNavigation)) as ShellNavigation;
        if (_navigation is not null)
        {
            _navigation.OpenChatRequested += OnOpenChatRequested;
            // A jump that arrived before the shell subscribed is handed over now.
            if (_navigation.TakePending() is { } waiting) Open(waiting);
        }
        // The runtime's audio tools, if there are any; apps without them simply can't record.
        _sound = Services.GetService(typeof(IAudioTools)) as IAudioTools;
        if (_sound is not null)
            try { _canRecord = await _sound.CanRecordAsync(); }
            catch (JSException) { _canRecord = false; }
        // Calls are optional, like updates. Wiring it here is what makes a call open a window.
        _calls = Services.GetService(typeof(CallService)) as CallService;
        if (_calls is not null)
        {
            _calls.Changed += OnChanged;
            // The service is started after the Changed handler is attached, so its first state
            // change is not missed.
            _calls.Start();
            (Services.GetService(typeof(ISystemCalls)) as ISystemCalls)?.Attach(_calls);
        }
        // Local state first, so the page paints from memory; then the network settles it.
        await Markers.LoadAsync();
        await Closed.LoadAsync();
        // Rooms is started before Messenger and before ListAsync; the directory query relies on
        // the room service being up.
        await Rooms.StartAsync();
        await Messenger.StartAsync();
        // Optional, like updates.
        _disappearing = Services.GetService(typeof(DisappearingMessages)) as DisappearingMessages;
        if (_disappearing is not null)
        {
            _disappearing.Changed += OnChanged;
            // Disappearing messages start only after Messenger has loaded, so there are messages
            // to expire.
            await _disappearing.StartAsync();
        }
        // Optional, like Updates: the runtime registers it, a plain shell finds nothing.
        if (Services.GetService(typeof(FolderSyncService)) is FolderSyncService sync)
            sync.StartAsync();
        // The directory is fetched once per initialization. Pinned and Communities stay on this
        // snapshot until it is fetched again.
        _directory = await Rooms.ListRoomsAsync();
        // The device's own identity: a handle the node has claimed for it is shown
        // rather than the fingerprint.
        if (Me is { } me
            && (await Connection.QueryHandleAsync(me.ToString())).Handle is { Holder.Id: var held, State: not HandleState.Free } held_)
        {
            // The handle is shown only when the node reports it held by this same identity. A
            // handle held by someone else, or free, leaves the fingerprint in place.
            if (held == me) _myHandle = held_.Holder.Handle;
        }
        // Best-effort: renews the identity's handle when it's due.
        if (Me is not null)
            _ = HandleRenewal.RenewIfDueAsync(Connection, Identity);
    }

    /// <summary>The direct-messages side: its header with the new-chat button, what waits
    /// for an answer, and the open chats.</summary>
    private RenderFragment DirectSide() => b =>
    {
        b.OpenElement(449, "div");
        b.AddAttribute(450, "class", "side-head side-head-row");
        b.AddMarkupContent(451, "<h2>Direct messages</h2>");
        b.OpenElement(452, "button");
        b.AddAttribute(453, "type", "button");
        b.AddAttribute(454, "class", "ghost icon-button");
        b.AddAttribute(455, "title", "New chat");
        b.AddAttribute(456, "aria-label", "New chat");
        b.AddAttribute(457, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewChat));
        b.AddMarkupContent(458, "<svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"currentColor\" aria-hidden=\"true\"><path d=\"M11 5h2v6h6v2h-6v6h-2v-6H5v-2h6z\"></path></svg>");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(460, "div");
        b.AddAttribute(461, "class", "chat-list");
        // The context menu is suppressed on the whole list, so rows can offer their own menu.
        b.AddEventPreventDefaultAttribute(462, "oncontextmenu", true);
        b.AddContent(463, WaitingForYou());
        // The empty message distinguishes "all chats closed" from "no chats at all". Requests and
        // invitations above may still show in either case.
        if (!OpenChats.Any())
        {
            b.OpenElement(464, "p");
            b.AddAttribute(465, "class", "empty-list");
            b.AddContent(466, AllChats.Any()
                ? "No open chats. Your chats are on the home page (the Jaw icon)."
                : "No chats yet. Press + to start one.");
            b.CloseElement();
        }
        foreach (var chat in OpenChats)
            b.AddContent(467, ChatRow(chat, true));
        b.CloseElement();
    };

    /// <summary>True when a message request or a room invitation waits for an answer.</summary>
    private bool AnyWaiting => Messenger.Requests.Count > 0 || Invitations.Any();

    /// <summary>Message requests to accept or decline, then room invitations to open.</summary>
    private RenderFragment WaitingForYou() => b =>
    {
        // Message requests render before room invitations.
        if (Messenger.Requests is { Count: > 0 } requests)
        {
            b.AddMarkupContent(468, "<h3>Message requests</h3>");
            foreach (var from in requests)
            {
                b.OpenElement(469, "div");
                b.AddAttribute(470, "class", "request-row");

                b.OpenElement(471, "span");
                b.AddAttribute(472, "class", "who");
                b.OpenElement(473, "span");
                b.AddContent(474, NameOf(from));
                b.CloseElement();
                b.AddMarkupContent(476, "<small>wants to message you</small>");
                b.CloseElement();

                b.OpenElement(478, "span");
                b.AddAttribute(479, "class", "request-actions");
                b.OpenElement(480, "button");
                b.AddAttribute(481, "type", "button");
                b.AddAttribute(482, "class", "ghost");
                // The lambdas capture the loop variable. With foreach each iteration gets its own,
                // so each button answers its own request.
                b.AddAttribute(483, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AcceptRequestAsync(from)));
                b.AddContent(484, "Accept");
                b.CloseElement();
                b.OpenElement(486, "button");
                b.AddAttribute(487, "type", "button");
                b.AddAttribute(488, "class", "ghost");
                b.AddAttribute(489, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Messenger.DeclineRequestAsync(from)));
                b.AddContent(490, "Decline");
                b.CloseElement();
                b.CloseElement();

                b.CloseElement();
            }
        }
        if (Invitations.Any())
        {
            b.AddMarkupContent(491, "<h3>Invitations</h3>");
            foreach (var inv in Invitations)
            {
                b.OpenElement(492, "button");
                b.AddAttribute(493, "type", "button");
                // For an inactive row the null concatenates to " unread". Invitations are always
                // styled unread.
                b.AddAttribute(494, "class", (_room == inv.Id && _view == View.Room ? "active" : null) + " unread");
                b.AddAttribute(495, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenRoom(inv.Id)));

                b.OpenElement(496, "span");
                b.AddAttribute(497, "class", "room-icon small");
                b.OpenComponent<RoomIcon>(498);
                b.AddComponentParameter(499, nameof(RoomIcon.Name), RoomName(inv));
                b.AddComponentParameter(500, nameof(RoomIcon.Url), Rooms.PictureUrl(inv.Id));
                b.CloseComponent();
                b.CloseElement();

                b.OpenElement(502, "span");
                b.AddAttribute(503, "class", "who");
                b.OpenElement(504, "span");
                b.AddContent(505, RoomName(inv));
                b.CloseElement();
                b.OpenElement(507, "small");
                b.AddContent(508, "from ");
                b.AddContent(509, NameOf(inv.InvitedBy));
                b.CloseElement();
                b.CloseElement();

                b.CloseElement();
            }
        }
    };
}
