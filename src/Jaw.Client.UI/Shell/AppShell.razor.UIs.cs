/*
 * Builds the chat-list rows, the home screen, a room's action menu and its invite form by hand
 * with a RenderTreeBuilder, each as a RenderFragment that reads and sets the component's shared
 * fields such as _view, _room, _open, _chatFilter, _showInvite and _invite. HomeMain renders one
 * ChatRow per chat that passes the filter, and the room menu's invite button turns on the form
 * that InviteForm draws. Clicks only flip these fields or call the component's async handlers, and
 * the component's next render picks up the change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// The chat rows, the home page, the room menu and the invite form, built in code.
/// </summary>
public partial class AppShell
{
    /// <summary>
    /// Draws one row for a group or for a direct chat, chosen by whichever of chat.Group and
    /// chat.Dm is set, plus a trailing close button or timestamp. If neither is set, only that
    /// trailing part is drawn. Each branch uses its own sequence numbers, so the diff can tell a
    /// group row from a DM row at the same position.
    /// </summary>
    private RenderFragment ChatRow(ChatItem chat, bool closable) => (RenderTreeBuilder __b) =>
    {
        __b.OpenElement(510, "div");
        __b.AddAttribute(511, "class", "chat-row");
        if (chat.Group is { } g)
        {
            // A group counts as open only when it is the current room and the room view is
            // showing, so a selected room under another view is not marked active.
            bool groupOpen = _room == g.Id && _view == View.Room;
            __b.OpenElement(512, "button");
            __b.AddAttribute(513, "type", "button");
            // A null joined into a string becomes empty, so an open group with 3 unread gets
            // "active unread" and a closed group with none gets a lone space.
            __b.AddAttribute(514, "class", (groupOpen ? "active" : null) + " " + (UnreadRoom(g) > 0 ? "unread" : null));
            // Pointer-down fires before click, so whatever NotePress records is already in place
            // when the click handler asks TapOpensMenu.
            __b.AddAttribute(515, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, NotePress));
            __b.AddAttribute(516, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) =>
            {
                // The same tap either opens the menu or opens the room, depending on TapOpensMenu
                // and on whether this group is already open.
                if (TapOpensMenu(groupOpen)) RoomMenu(g, e); else OpenRoom(g.Id);
            }));
            // Right-click always opens the menu, whatever the tap rule decides.
            __b.AddAttribute(517, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => { RoomMenu(g, e); }));
            __b.OpenElement(518, "span");
            __b.AddAttribute(519, "class", "room-icon small");
            // The group icon shows the member count instead of an avatar.
            __b.AddContent(520, g.State.Members.Count);
            __b.CloseElement();
            __b.OpenElement(522, "span");
            __b.AddAttribute(523, "class", "who");
            __b.OpenElement(524, "span");
            __b.AddContent(525, RoomName(g));
            __b.CloseElement();
            __b.OpenElement(527, "small");
            __b.AddMarkupContent(528, "group · ");
            __b.AddContent(529, g.State.Members.Count);
            __b.AddContent(530, " people");
            __b.CloseElement();
            __b.CloseElement();
            // The unread badge is only drawn for a positive count, and Badge formats the number.
            int unread = UnreadRoom(g);
            if (unread > 0)
            {
                __b.OpenElement(531, "span");
                __b.AddAttribute(532, "class", "unread-badge");
                __b.AddContent(533, Badge(unread));
                __b.CloseElement();
            }
            __b.CloseElement();
        }
        else if (chat.Dm is { } c)
        {
            // A direct chat is active only when the chat view shows this partner.
            bool dmOpen = _view == View.Chat && _open == c.Partner;
            __b.OpenElement(534, "button");
            __b.AddAttribute(535, "type", "button");
            __b.AddAttribute(536, "class", (dmOpen ? "active" : null) + " " + (UnreadDm(c) > 0 ? "unread" : null));
            __b.AddAttribute(537, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, NotePress));
            __b.AddAttribute(538, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) =>
            {
                if (TapOpensMenu(dmOpen)) DmMenu(c, e); else Open(c.Partner);
            }));
            __b.AddAttribute(539, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => { DmMenu(c, e); }));
            __b.OpenComponent<Avatar>(540);
            __b.AddComponentParameter(541, "User", c.Partner);
            __b.AddComponentParameter(542, "Name", Name(c));
            __b.AddComponentParameter(543, "Size", 32);
            __b.AddComponentParameter(544, "ShowPresence", true);
            __b.CloseComponent();
            __b.OpenElement(546, "span");
            __b.AddAttribute(547, "class", "who");
            __b.OpenElement(548, "span");
            __b.AddContent(549, Name(c));
            __b.CloseElement();
            __b.OpenElement(551, "small");
            // Closable rows (used outside the home list) show the partner's handle under the name.
            // Home rows, and partners with no handle or an empty one, show Preview(c) instead.
            string? handle = closable ? HandleOf(c.Partner) : null;
            __b.AddContent(552, handle is { Length: > 0 } ? handle : Preview(c));
            __b.CloseElement();
            __b.CloseElement();
            int unread = UnreadDm(c);
            if (unread > 0)
            {
                __b.OpenElement(553, "span");
                __b.AddAttribute(554, "class", "unread-badge");
                __b.AddContent(555, Badge(unread));
                __b.CloseElement();
            }
            __b.CloseElement();
        }
        // Closable rows end with a close button, and other rows show the last-activity time. A
        // LastAt of zero or less means there is no time to show, so nothing is drawn.
        if (closable)
        {
            __b.OpenElement(556, "button");
            __b.AddAttribute(557, "type", "button");
            __b.AddAttribute(558, "class", "ghost close-chat");
            __b.AddAttribute(559, "title", "Close (it stays on the home page)");
            __b.AddAttribute(560, "aria-label", "Close chat");
            // The lambda returns CloseChatAsync's task, so the EventCallback awaits it before
            // re-rendering.
            __b.AddAttribute(561, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseChatAsync(chat)));
            __b.AddMarkupContent(562, "✕");
            __b.CloseElement();
        }
        else if (chat.LastAt > 0)
        {
            __b.OpenElement(563, "time");
            __b.AddAttribute(564, "class", "chat-time");
            __b.AddContent(565, When(chat.LastAt));
            __b.CloseElement();
        }
        __b.CloseElement();
    };

    /// <summary>
    /// Lays out the home screen: a header with the new-chat button, any error, the waiting section,
    /// then either the filtered chat list or a welcome panel.
    /// </summary>
    private RenderFragment HomeMain() => (RenderTreeBuilder __b) =>
    {
        __b.OpenElement(566, "div");
        __b.AddAttribute(567, "class", "settings home");
        __b.OpenElement(568, "section");
        __b.OpenElement(569, "div");
        __b.AddAttribute(570, "class", "home-head");
        __b.AddMarkupContent(571, "<h3>Chats</h3>\r\n                    <div class=\"spacer\"></div>\r\n                    ");
        __b.OpenElement(572, "button");
        __b.AddAttribute(573, "type", "button");
        __b.AddAttribute(574, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewChat));
        __b.AddContent(575, "+ New chat");
        __b.CloseElement();
        __b.CloseElement();
        if (_error is not null)
        {
            __b.OpenElement(576, "p");
            __b.AddAttribute(577, "role", "alert");
            __b.AddAttribute(578, "class", "error");
            __b.AddContent(579, _error);
            __b.CloseElement();
        }
        // The waiting section is drawn on its own, so it can appear even when AllChats is empty.
        if (AnyWaiting)
        {
            __b.OpenElement(580, "div");
            __b.AddAttribute(581, "class", "chat-list home-list home-waiting");
            __b.AddContent(582, WaitingForYou());
            __b.CloseElement();
        }
        // The filter box and list appear only when there are chats. If the filter matches none,
        // the list is empty but the box stays so the text can be changed.
        if (AllChats.Any())
        {
            __b.OpenElement(583, "input");
            __b.AddAttribute(584, "class", "home-filter");
            __b.AddAttribute(585, "placeholder", "Find a chat");
            __b.AddAttribute(586, "aria-label", "Find a chat");
            __b.AddAttribute(587, "autocomplete", "off");
            __b.AddAttribute(588, "value", BindConverter.FormatValue(_chatFilter));
            // Binding on oninput updates _chatFilter on every keystroke, so the list narrows as
            // the user types.
            __b.AddAttribute(589, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _chatFilter = value, _chatFilter));
            __b.SetUpdatesAttributeName("value");
            __b.CloseElement();
            __b.OpenElement(591, "div");
            __b.AddAttribute(592, "class", "chat-list home-list");
            // Suppresses the browser's own context menu over the list. The rows' oncontextmenu
            // handlers still run and open the app's menus.
            __b.AddEventPreventDefaultAttribute(593, "oncontextmenu", true);
            foreach (var c in AllChats.Where(MatchesFilter))
            {
                // Rows here are never closable, so they show a preview and a timestamp.
                __b.AddContent(594, ChatRow(c, false));
            }
            __b.CloseElement();
        }
        else if (!AnyWaiting)
        {
            __b.OpenElement(595, "div");
            __b.AddAttribute(596, "class", "empty-state");
            __b.OpenElement(597, "div");
            __b.OpenComponent<JawLogo>(598);
            __b.AddComponentParameter(599, "Size", 96);
            __b.CloseComponent();
            __b.OpenElement(601, "h2");
            __b.AddContent(602, "Welcome to Jaw");
            // The name is added only when MyName is non-empty, giving "Welcome to Jaw, Sam" or
            // just "Welcome to Jaw".
            __b.AddContent(603, MyName is { Length: > 0 } ? ", " + MyName : "");
            __b.CloseElement();
            __b.AddMarkupContent(605, "<p>Press <strong>+ New chat</strong> to message someone by @handle (add more people for a group), browse public rooms with the compass, or create a room with + on the left.</p>");
            __b.CloseElement();
            __b.CloseElement();
        }
        __b.CloseElement();
        __b.CloseElement();
    };

    /// <summary>
    /// Renders nothing when the room has no state. The two-argument RoomMenu called from the rows
    /// is a separate overload from this fragment.
    /// </summary>
    private RenderFragment RoomMenu(RoomEntry r) => (RenderTreeBuilder __b) =>
    {
        if (r.State is { } rs)
        {
            __b.OpenElement(693, "div");
            __b.AddAttribute(694, "class", "room-menu");
            // Only members get the invite entry, which matches the check InviteForm makes before
            // drawing.
            if (rs.IsMember(Me))
            {
                __b.OpenElement(695, "button");
                __b.AddAttribute(696, "type", "button");
                // Turns on the invite form and closes the menu in the same handler, so both change
                // in one render.
                __b.AddAttribute(697, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showInvite = true; _roomMenu = false; }));
                __b.AddContent(698, "Invite people");
                __b.CloseElement();
            }
            __b.OpenElement(699, "button");
            __b.AddAttribute(700, "type", "button");
            __b.AddAttribute(701, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Show(View.RoomSettings); _room = r.Id; }));
            // Managers and other members reach the same settings view, and only the label differs.
            __b.AddContent(702, CanManage(rs) ? "Room settings" : "Room info");
            __b.CloseElement();
            __b.AddMarkupContent(703, "\r\n                <hr>\r\n                ");
            __b.OpenElement(704, "button");
            __b.AddAttribute(705, "type", "button");
            __b.AddAttribute(706, "class", "leave");
            __b.AddAttribute(707, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LeaveAsync(r)));
            __b.AddContent(708, "Leave ");
            // The leave label names the kind of room that IsGroupChat reports.
            __b.AddContent(709, IsGroupChat(r) ? "group" : "room");
            __b.CloseElement();
            __b.CloseElement();
        }
    };

    /// <summary>The "invite people" form, shown to a room's members.</summary>
    private RenderFragment InviteForm(RoomEntry r) => (RenderTreeBuilder __b) =>
    {
        // A room with null state counts as not joined, so the form stays hidden even if
        // _showInvite is set.
        if (_showInvite && (r.State?.IsMember(Me) ?? false))
        {
            __b.OpenElement(710, "form");
            __b.AddAttribute(711, "class", "row side-form");
            __b.AddAttribute(712, "style", "padding: 0.5rem 0 0");
            // Submitting the form runs InviteAsync for this room.
            __b.AddAttribute(713, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, () => InviteAsync(r)));
            __b.OpenElement(714, "input");
            __b.AddAttribute(715, "placeholder", "@handle");
            __b.AddAttribute(716, "autocomplete", "off");
            __b.AddAttribute(717, "spellcheck", "false");
            __b.AddAttribute(718, "autofocus");
            __b.AddAttribute(719, "value", BindConverter.FormatValue(_invite));
            // Binding on onchange updates _invite when the input's value is committed, not on each
            // keystroke.
            __b.AddAttribute(720, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _invite = value, _invite));
            __b.SetUpdatesAttributeName("value");
            __b.CloseElement();
            __b.AddMarkupContent(722, "<button type=\"submit\" class=\"secondary\">Invite</button>\r\n                ");
            __b.OpenElement(723, "button");
            __b.AddAttribute(724, "type", "button");
            __b.AddAttribute(725, "class", "ghost");
            // Only hides the form, so any text in _invite is still there when the form is shown
            // again.
            __b.AddAttribute(726, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showInvite = false; }));
            __b.AddMarkupContent(727, "✕");
            __b.CloseElement();
            __b.CloseElement();
        }
    };
}
