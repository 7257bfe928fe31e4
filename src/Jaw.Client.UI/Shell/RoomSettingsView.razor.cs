/*
 * Renders one room's settings panel by building the Blazor render tree by hand from the room's
 * current state, and turns clicks into calls on the room service, the node connection and profile
 * name lookups. Each render reads Entry.State afresh and decides, section by section, what the
 * local user may see or change from their permissions, rank and ownership. Editing state lives in
 * private fields. OnParametersSet reseeds the detail inputs and closes open editors whenever a
 * different room id arrives, and OnParametersSetAsync loads this node's disappearing-message
 * budget once per room. Handlers store the service's returned message in _error, which is shown at
 * the end of the panel, and risky actions first open a confirmation panel driven by a nullable
 * field.
 */
using Jaw.Client.UI.Calls;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.NodeApps;
using Jaw.Core.Objects;
using static Jaw.Core.Objects.TemporaryMessages;
using Jaw.Core.Rooms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// A room's settings: its details (name, topic, description, tags, picture), roles, channels, owners, members and
/// storage. Anyone with <see cref="RoomPermissions.ManageRoom"/> can edit the details; only the most senior owner
/// can delete the room.
/// </summary>
public class RoomSettingsView : ComponentBase
{
    /// <summary>
    /// Sentinel held in _roleId while the editor is creating a role rather than editing one. Render
    /// code compares against it to choose the editor's position and button label, and SaveRoleAsync
    /// sends an empty id in its place, so it never reaches the service.
    /// </summary>
    private const string NewRole = "\0new";

    /// <summary>
    /// Maps a channel id to the people picked from "Add a person…" for that channel, so they get a
    /// row in its permission table before they have any override of their own. PeopleShown merges
    /// it with the stored overrides, and OnParametersSet empties it when a different room is
    /// loaded.
    /// </summary>
    private readonly Dictionary<string, HashSet<UserId>> _added = new();
    /// <summary>
    /// Form buffers bound to inputs. The detail fields are seeded by OnParametersSet, the channel
    /// fields by EditChannel, and _roleName by EditRole or NewRoleClicked. _error holds the last
    /// message a service call returned, or null after a call that succeeded.
    /// </summary>
    private string _newApp = "", _channelName = "", _channelTopic = "", _description = "", _error, _name = "", _newChannel = "", _roleName = "";
    /// <summary>
    /// _roleId is null when no role editor is open, NewRole while creating one, or the id of the
    /// role being edited. _tags is the comma-joined text that SaveAsync parses back into tags.
    /// </summary>
    private string _roleId, _tags = "", _topic = "";
    /// <summary>
    /// _busy disables the main action buttons while a call is in flight. _saved shows the "Saved."
    /// note after a successful details save and is cleared when the next save starts.
    /// </summary>
    private bool _busy, _saved;
    /// <summary>
    /// Sharing mode for a new app channel; it is only read when the chosen channel kind is App.
    /// </summary>
    private Jaw.Core.NodeApps.SessionMode _newAppMode = Jaw.Core.NodeApps.SessionMode.Room;
    private ChannelKind _newChannelKind;
    /// <summary>
    /// Budget shown in whole megabytes. It comes from the node's byte figure by integer division,
    /// so 5,000,000 bytes shows as 4, and SaveBudgetAsync multiplies it back by 1,048,576.
    /// </summary>
    private long _budgetMb;
    /// <summary>
    /// _budgetBusy only covers the budget form, so a slow budget call does not lock the rest of the
    /// panel; _confirmDeleteRoom swaps the Delete room button for its confirmation.
    /// </summary>
    private bool _budgetBusy, _confirmDeleteRoom;
    /// <summary>
    /// Colour and permission bits being edited in the open role editor; they are written back only
    /// when the role is saved.
    /// </summary>
    private uint _roleColor;
    private RoomPermissions _rolePermissions;
    /// <summary>
    /// Id of the channel whose permission table is expanded, or null. Because it holds a single id,
    /// opening one channel's table closes any other.
    /// </summary>
    private string? _channelOpen;

    /// <summary>
    /// Room being shown. Its State may be null, and then only the empty settings container renders.
    /// </summary>
    [Parameter, EditorRequired] public RoomEntry Entry { get; set; } = null!;
    [Parameter] public EventCallback OnLeave { get; set; }
    [Parameter] public EventCallback OnDeleted { get; set; }

    [Inject] private NodeConnection Connection { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private ProfileService Profiles { get; set; } = null!;
    [Inject] private RoomService Rooms { get; set; } = null!;

    /// <summary>
    /// Deletes the room for everyone. The confirmation closes whatever the outcome, and OnDeleted
    /// fires only when no error came back, so the parent can leave the panel only after a real
    /// deletion.
    /// </summary>
    private async Task DeleteRoomAsync()
    {
        _busy = true;
        _error = await Rooms.DeleteAsync(Entry.Id);
        _busy = false;
        _confirmDeleteRoom = false;
        if (_error == null) await OnDeleted.InvokeAsync();
    }
    /// <summary>
    /// Stays null on nodes without temporary-entry support and until the budget has loaded, which
    /// hides the whole disappearing-messages section. _budgetError holds the message from a failed
    /// budget save.
    /// </summary>
    private Budget? _budget;
    private string? _budgetError;
    /// <summary>
    /// _assigning opens a member's role checkboxes and _personOpen their room-wide permission
    /// pickers. _confirmOwner and _confirmRemoveOwner drive the appoint and remove-owner
    /// confirmations. Each holds one user at a time.
    /// </summary>
    private Jaw.Core.Identity.UserId? _assigning, _confirmOwner, _confirmRemoveOwner, _personOpen;
    /// <summary>
    /// Admin grant waiting for confirmation. RoleId is set when it came from ticking a role that
    /// carries Administrator, and is null when it came from a person's own Administrator setting.
    /// ConfirmAdminAsync uses this to pick which call to make.
    /// </summary>
    private (UserId User, string? RoleId)? _confirmAdmin;
    /// <summary>
    /// Channel id whose name and topic form is open; EditChannel toggles it.
    /// </summary>
    private string? _channelEditing;
    /// <summary>
    /// Channel id whose delete button has been pressed once and now shows the confirm and keep
    /// buttons.
    /// </summary>
    private string? _confirmDelete;
    /// <summary>
    /// Room id the budget was last loaded for, so OnParametersSetAsync fetches it only once per
    /// room.
    /// </summary>
    private SealedObjectId? _budgetFor;
    /// <summary>
    /// _purging disables the purge button during the call, _purged shows the note after a
    /// successful purge, and _confirmStepDown opens the step-down confirmation.
    /// </summary>
    private bool _purging, _purged, _confirmStepDown;
    /// <summary>
    /// Room id whose details were last copied into the form. Re-renders for the same room keep the
    /// user's unsaved edits.
    /// </summary>
    private SealedObjectId? _loadedFor;

    /// <summary>
    /// Full permission catalogue in display order. The role editor's checkboxes, a member's
    /// room-wide pickers and Describe all walk it, so a permission that is not in this table cannot
    /// be set from those places and is not named by Describe.
    /// </summary>
    private static readonly (RoomPermissions Perm, string Label, string Help)[] AllPermissions =
    {
        (RoomPermissions.ViewChannel, "View channels", "See channels and read them; only people who can view a channel get its keys (per channel)"),
        (RoomPermissions.SendMessages, "Send messages", "Post in channels (per channel)"),
        (RoomPermissions.EditOwnMessages, "Edit own messages", "Change the text of their own messages (per channel)"),
        (RoomPermissions.DeleteOwnMessages, "Delete own messages", "Delete their own messages (per channel)"),
        (RoomPermissions.ManageMessages, "Manage messages", "Delete messages from people below them (per channel)"),
        (RoomPermissions.ManageChannel, "Edit channels", "Rename channels and change their topics, but not delete them (per channel)"),
        (RoomPermissions.ManageChannelPermissions, "Channel permissions", "Set a channel's permissions for roles and people below them (per channel)"),
        (RoomPermissions.ManageFiles, "Manage files", "Lock and unlock files in worktrees, and change locked ones (per channel)"),
        (RoomPermissions.Invite, "Invite people", "Invite others to the room"),
        (RoomPermissions.Kick, "Remove members", "Remove people below them"),
        (RoomPermissions.Ban, "Ban members", "Ban and unban people below them"),
        (RoomPermissions.ManageChannels, "Create and delete channels", "Add channels and delete them"),
        (RoomPermissions.ManageRoles, "Manage roles", "Create, edit and assign roles below their own, and set anyone's permissions below them"),
        (RoomPermissions.ManageRoom, "Manage room", "Change the name, topic, description and tags"),
        (RoomPermissions.Administrator, "Administrator", "Every permission, in every channel; nothing can limit it"),
    };

    /// <summary>
    /// Columns for channels other than voice and worktree. Summarize reads only this table, so
    /// every channel's one-line summary names just these seven permissions, whatever the channel
    /// kind.
    /// </summary>
    private static readonly (RoomPermissions Perm, string Label, string Help)[] ChannelPermissions =
    {
        (RoomPermissions.ViewChannel, "View", "See and read this channel"),
        (RoomPermissions.SendMessages, "Send", "Send messages"),
        (RoomPermissions.EditOwnMessages, "Edit own", "Edit their own messages"),
        (RoomPermissions.DeleteOwnMessages, "Delete own", "Delete their own messages"),
        (RoomPermissions.ManageMessages, "Manage messages", "Delete others' messages"),
        (RoomPermissions.ManageChannel, "Edit channel", "Rename it and change its topic"),
        (RoomPermissions.ManageChannelPermissions, "Permissions", "Set this channel's permissions"),
    };

    /// <summary>
    /// Worktree columns: file editing and deleting replace the message permissions, while
    /// ManageChannel and ManageChannelPermissions keep the same labels as in the other tables.
    /// </summary>
    private static readonly (RoomPermissions Perm, string Label, string Help)[] WorktreePermissions =
    {
        (RoomPermissions.ViewChannel, "View", "See the files and download them"),
        (RoomPermissions.EditFiles, "Edit files", "Add, edit, rename, move and restore files and folders"),
        (RoomPermissions.DeleteFiles, "Delete files", "Delete files and folders"),
        (RoomPermissions.ManageFiles, "Manage files", "Lock and unlock files, and change locked ones"),
        (RoomPermissions.ManageChannel, "Edit channel", "Rename it and change its topic"),
        (RoomPermissions.ManageChannelPermissions, "Permissions", "Set this channel's permissions"),
    };

    /// <summary>
    /// Voice columns: Connect and Speak replace the message permissions.
    /// </summary>
    private static readonly (RoomPermissions Perm, string Label, string Help)[] VoicePermissions =
    {
        (RoomPermissions.ViewChannel, "View", "See the channel and who's in it"),
        (RoomPermissions.Connect, "Connect", "Join the voice channel and listen"),
        (RoomPermissions.Speak, "Speak", "Be heard in the voice channel"),
        (RoomPermissions.ManageChannel, "Edit channel", "Rename it and change its topic"),
        (RoomPermissions.ManageChannelPermissions, "Permissions", "Set this channel's permissions"),
    };

    /// <summary>
    /// Swatch colours offered for roles. Each is drawn and titled as a six-digit hex colour, while
    /// 0 means no colour and is drawn with the theme's line colour instead.
    /// </summary>
    private static readonly uint[] Palette =
    {
        0u, 15887133u, 16098596u, 15912996u, 5030794u, 3065014u, 3909365u, 8154354u, 13135090u, 15887527u, 15026253u, 10133670u,
    };

    /// <summary>
    /// Bytes to megabytes with at most one decimal in the user's culture: 1,572,864 gives "1.5",
    /// 1,048,576 gives "1" and 0 gives "0".
    /// </summary>
    private static string Mb(long bytes) => (bytes / 1_048_576.0).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Sequence numbers are literals on purpose. Blazor's diff relies on each source position
    /// keeping one constant number, and loop bodies reuse theirs on every pass, so new output needs
    /// its own fresh literal and never a computed one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div"); b.AddAttribute(1, "class", "settings");
        // Without state, only the empty settings container renders.
        if (Entry.State is { } state)
        {
            // These room-wide checks pass null as the channel, while the channel section passes
            // each channel's id. myRank is compared with role positions and member ranks to decide
            // what this user may manage.
            var canManageRoom = state.Has(Me, RoomPermissions.ManageRoom, null);
            var canManageRoles = state.Has(Me, RoomPermissions.ManageRoles, null);
            var myRank = state.Rank(Me);

            // ---- details ------------------------------------------------------
            b.OpenElement(2, "section");
            b.AddMarkupContent(3, "<h3>Room details</h3>\n");
            // The room picture is always shown; the chooser and the remove button are added only
            // for those who can manage the room.
            b.OpenElement(4, "div"); b.AddAttribute(5, "class", "row room-picture-setting");
            b.OpenElement(6, "span"); b.AddAttribute(7, "class", "room-icon big");
            b.OpenComponent<RoomIcon>(8);
            b.AddComponentParameter(9, "Name", state.Name);
            b.AddComponentParameter(10, "Url", Rooms.PictureUrl(Entry.Id));
            b.CloseComponent();
            b.CloseElement();
            if (canManageRoom)
            {
                b.OpenElement(11, "div");
                b.OpenComponent<PictureChooser>(12);
                b.AddComponentParameter(13, "Side", 96);
                b.AddComponentParameter(14, "Disabled", _busy);
                // PictureChooser hands over the chosen image bytes; the remove button below passes
                // null to the same SetPictureAsync.
                b.AddComponentParameter(15, "OnPicked", EventCallback.Factory.Create<byte[]>(this, SetPictureAsync));
                b.CloseComponent();
                // The remove button appears only when the room has a picture, which an empty byte
                // array stands for.
                if (state.Picture.Length != 0)
                {
                    b.OpenElement(16, "button"); b.AddAttribute(17, "type", "button"); b.AddAttribute(18, "class", "ghost"); b.AddAttribute(19, "disabled", _busy);
                    b.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPictureAsync(null)));
                    b.AddContent(21, "Remove picture");
                    b.CloseElement();
                }
                b.AddMarkupContent(22, "<br>");
                b.OpenElement(23, "small"); b.AddAttribute(24, "class", "muted");
                b.AddContent(25, state.Visibility == RoomVisibility.Public ? "Anyone searching for rooms can see it." : "Only members can see it.");
                b.AddContent(26, " Any picture works: you pick the part that shows.");
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            // Managers get an editable form; everyone else gets a read-only list of name, topic,
            // kind and visibility.
            if (canManageRoom)
            {
                b.OpenElement(27, "form");
                // Submitting by button or by Enter runs SaveAsync, which sends all four fields at
                // once.
                b.AddAttribute(28, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveAsync));
                b.OpenElement(29, "label"); b.AddContent(30, "Name ");
                b.OpenElement(31, "input"); b.AddAttribute(32, "maxlength", 64);
                // The value attribute, the binder and SetUpdatesAttributeName together act as
                // @bind: the field is updated from the input's change event, which fires when the
                // input loses focus rather than on each keystroke.
                b.AddAttribute(33, "value", BindConverter.FormatValue(_name));
                b.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, value => _name = value, _name));
                b.SetUpdatesAttributeName("value");
                b.CloseElement(); b.CloseElement();
                b.AddMarkupContent(35, "\n");
                b.OpenElement(36, "label"); b.AddContent(37, "Topic ");
                b.OpenElement(38, "input"); b.AddAttribute(39, "maxlength", 256); b.AddAttribute(40, "placeholder", "One line, shown at the top");
                b.AddAttribute(41, "value", BindConverter.FormatValue(_topic));
                b.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder(this, value => _topic = value, _topic));
                b.SetUpdatesAttributeName("value");
                b.CloseElement(); b.CloseElement();
                // Description and tags are only editable for public rooms. For private rooms
                // SaveAsync still sends the values seeded from the state, unchanged.
                if (state.Visibility == RoomVisibility.Public)
                {
                    b.OpenElement(43, "label"); b.AddContent(44, "Description ");
                    b.OpenElement(45, "textarea"); b.AddAttribute(46, "rows", "3"); b.AddAttribute(47, "maxlength", 1000);
                    b.AddAttribute(48, "placeholder", "What people will find here (shown in search)");
                    b.AddAttribute(49, "value", BindConverter.FormatValue(_description));
                    b.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this, value => _description = value, _description));
                    b.SetUpdatesAttributeName("value");
                    b.CloseElement(); b.CloseElement();
                    b.AddMarkupContent(51, "\n");
                    b.OpenElement(52, "label"); b.AddContent(53, "Tags ");
                    b.OpenElement(54, "input"); b.AddAttribute(55, "placeholder", "gaming, retro, pixel-art");
                    b.AddAttribute(56, "value", BindConverter.FormatValue(_tags));
                    b.AddAttribute(57, "onchange", EventCallback.Factory.CreateBinder(this, value => _tags = value, _tags));
                    b.SetUpdatesAttributeName("value");
                    b.CloseElement(); b.CloseElement();
                    b.AddMarkupContent(58, "\n");
                    b.OpenElement(59, "p"); b.AddAttribute(60, "class", "muted");
                    b.OpenElement(61, "small");
                    // The eight-tag limit is only text here; this form does not count the tags,
                    // and they are parsed by RoomTags.Parse on save.
                    b.AddContent(62, "Up to "); b.AddContent(63, 8); b.AddContent(64, " tags. They help people find this room when searching.");
                    b.CloseElement(); b.CloseElement();
                }
                b.OpenElement(65, "button"); b.AddAttribute(66, "type", "submit"); b.AddAttribute(67, "disabled", _busy); b.AddContent(68, "Save"); b.CloseElement();
                // _saved is reset at the start of each save, so the note only reflects the latest
                // attempt.
                if (_saved) b.AddMarkupContent(69, "<span class=\"muted\" style=\"margin-left: 0.6rem\">Saved.</span>");
                b.CloseElement();
            }
            else
            {
                b.OpenElement(70, "dl");
                b.AddMarkupContent(71, "<dt>Name</dt>");
                b.OpenElement(72, "dd"); b.AddContent(73, state.Name); b.CloseElement();
                b.AddMarkupContent(74, "\n");
                b.AddMarkupContent(75, "<dt>Topic</dt>");
                b.OpenElement(76, "dd"); b.AddContent(77, state.Topic); b.CloseElement();
                b.AddMarkupContent(78, "\n");
                b.AddMarkupContent(79, "<dt>Kind</dt>");
                b.OpenElement(80, "dd");
                // MultiChannel is shown as a community and any other kind as a single chat.
                b.AddContent(81, state.Kind == RoomKind.MultiChannel ? "Community" : "Single chat");
                b.AddMarkupContent(82, " · ");
                b.AddContent(83, state.Visibility == RoomVisibility.Public ? "public" : "private");
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(84, "\n");
                b.AddMarkupContent(85, "<p class=\"muted\"><small>You don't have permission to change these.</small></p>");
            }
            b.CloseElement();

            // ---- roles --------------------------------------------------------
            b.OpenElement(86, "section");
            b.AddMarkupContent(87, "<h3>Roles</h3>\n");
            b.AddMarkupContent(88, "<p class=\"muted\"><small>\n                Everyone in the room gets <strong>@everyone</strong>'s permissions, plus those of any roles they hold. Higher roles\n                outrank lower ones: you can only manage people and roles below your own, and only hand out permissions you have.\n                The owner can do everything.\n            </small></p>\n");
            b.OpenElement(89, "ul"); b.AddAttribute(90, "class", "node-list role-list");
            // @everyone is appended after the defined roles, so it is always the last row.
            foreach (var role in state.Roles.Append(state.Everyone))
            {
                // @everyone is recognised by its fixed id "everyone", not by its name.
                var everyone = role.Id == "everyone";
                // A manager may edit @everyone and any role placed below their own rank. With
                // myRank 5, a role at position 4 is editable and one at position 5 is not.
                var canEdit = canManageRoles && (everyone || role.Position < myRank);
                // @everyone counts every member. Other roles count members whose role set holds
                // the id, so with 3 members of whom 2 hold the role it reads "2 members", and with
                // one it reads "1 member".
                var count = everyone ? state.Members.Count : state.Members.Count(m => m.Value.Contains(role.Id));
                b.OpenElement(91, "li");
                b.OpenElement(92, "span"); b.AddAttribute(93, "class", "role-dot"); b.AddAttribute(94, "style", DotStyle(role.Color)); b.CloseElement();
                b.AddMarkupContent(95, "\n");
                b.OpenElement(96, "div"); b.AddAttribute(97, "class", "node-meta");
                b.OpenElement(98, "strong"); b.AddAttribute(99, "style", AppShell.NameStyle(role.Color)); b.AddContent(100, everyone ? "@everyone" : role.Name); b.CloseElement();
                b.AddMarkupContent(101, "\n");
                b.OpenElement(102, "small"); b.AddAttribute(103, "class", "muted");
                b.AddMarkupContent(104, " · "); b.AddContent(105, count); b.AddContent(106, " member"); b.AddContent(107, count == 1 ? "" : "s");
                b.CloseElement();
                b.AddMarkupContent(108, "<br>\n");
                b.OpenElement(109, "small"); b.AddAttribute(110, "class", "muted"); b.AddContent(111, Describe(role.Permissions)); b.CloseElement();
                b.CloseElement();
                if (canEdit)
                {
                    if (!everyone)
                    {
                        b.OpenElement(112, "button"); b.AddAttribute(113, "type", "button"); b.AddAttribute(114, "class", "ghost"); b.AddAttribute(115, "title", "Move up");
                        // Moving up is blocked when the role would reach the user's own rank: with
                        // myRank 5, a role at position 4 has 4 + 1 >= 5 and its button is
                        // disabled.
                        b.AddAttribute(116, "disabled", role.Position + 1 >= myRank);
                        b.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveAsync(role.Id, true)));
                        b.AddMarkupContent(118, "▲");
                        b.CloseElement();
                        b.AddMarkupContent(119, "\n");
                        b.OpenElement(120, "button"); b.AddAttribute(121, "type", "button"); b.AddAttribute(122, "class", "ghost"); b.AddAttribute(123, "title", "Move down");
                        b.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveAsync(role.Id, false)));
                        b.AddMarkupContent(125, "▼");
                        b.CloseElement();
                    }
                    b.OpenElement(126, "button"); b.AddAttribute(127, "type", "button"); b.AddAttribute(128, "class", "secondary");
                    // EditRole toggles: pressing Edit on the role that is already open closes its
                    // editor.
                    b.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditRole(role)));
                    b.AddContent(130, "Edit");
                    b.CloseElement();
                }
                b.CloseElement();
                // The editor for an existing role renders as its own list item straight after that
                // role's row.
                if (_roleId == role.Id)
                {
                    b.OpenElement(131, "li"); b.AddAttribute(132, "class", "role-editor"); b.AddContent(133, RoleEditor(state, everyone)); b.CloseElement();
                }
            }
            b.CloseElement();
            // The Create role button is hidden while a new role is being drafted and is disabled
            // once 50 roles exist.
            if (canManageRoles && _roleId != NewRole)
            {
                b.OpenElement(134, "button"); b.AddAttribute(135, "type", "button"); b.AddAttribute(136, "class", "secondary");
                b.AddAttribute(137, "disabled", state.Roles.Count >= 50);
                b.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewRoleClicked));
                b.AddContent(139, "Create role");
                b.CloseElement();
            }
            // A new role's editor renders under the list rather than inside it, since it has no
            // row yet.
            if (_roleId == NewRole)
            {
                b.OpenElement(140, "div"); b.AddAttribute(141, "class", "role-editor"); b.AddContent(142, RoleEditor(state, false)); b.CloseElement();
            }
            b.CloseElement();

            // ---- channels -----------------------------------------------------
            b.OpenElement(143, "section");
            // Single-chat rooms list their one channel too, only under a different heading.
            b.OpenElement(144, "h3"); b.AddContent(145, state.Kind == RoomKind.MultiChannel ? "Channels" : "Channel permissions"); b.CloseElement();
            b.AddMarkupContent(146, "\n");
            b.AddMarkupContent(147, "<p class=\"muted\"><small>\n                Each permission is decided by the first setting found, in this order: the person in this channel, their roles\n                in this channel, the person for the whole room, then their roles' room-wide permissions. If nothing allows it,\n                it isn't allowed. Administrators and the owner can always do everything.\n            </small></p>\n");
            b.OpenElement(148, "ul"); b.AddAttribute(149, "class", "channel-list");
            foreach (var ch in state.Channels)
            {
                // Room-wide ManageRoles or ManageChannelPermissions on this particular channel
                // opens the permission table. Editing the name and topic needs ManageChannel on
                // the channel.
                var canSetPermissions = canManageRoles || state.Has(Me, RoomPermissions.ManageChannelPermissions, ch.Id);
                var canEditChannel = state.Has(Me, RoomPermissions.ManageChannel, ch.Id);
                // Only multi-channel rooms can delete channels, and the channel with id "main"
                // never gets a delete button.
                var canDelete = state.Kind == RoomKind.MultiChannel && ch.Id != "main" && state.Has(Me, RoomPermissions.ManageChannels, null);
                b.OpenElement(150, "li");
                b.AddContent(151, AppShell.ChannelIcon(ch));
                b.AddContent(152, " ");
                b.AddContent(153, ch.Name);
                if (ch.Kind == ChannelKind.Worktree) b.AddMarkupContent(154, "<small class=\"muted\"> · worktree</small>");
                if (ch.Topic.Length > 0)
                {
                    b.OpenElement(155, "small"); b.AddAttribute(156, "class", "muted"); b.AddMarkupContent(157, " · "); b.AddContent(158, ch.Topic); b.CloseElement();
                }
                if (canEditChannel)
                {
                    b.OpenElement(159, "button"); b.AddAttribute(160, "type", "button"); b.AddAttribute(161, "class", "ghost");
                    b.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditChannel(ch)));
                    b.AddContent(163, _channelEditing == ch.Id ? "Cancel" : "Edit");
                    b.CloseElement();
                }
                if (canSetPermissions)
                {
                    b.OpenElement(164, "button"); b.AddAttribute(165, "type", "button"); b.AddAttribute(166, "class", "ghost");
                    // The same button opens and closes this channel's table; opening it replaces
                    // any other open channel id.
                    b.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _channelOpen = _channelOpen == ch.Id ? null : ch.Id));
                    b.AddContent(168, _channelOpen == ch.Id ? "Hide permissions" : "Permissions");
                    b.CloseElement();
                }
                if (canDelete)
                {
                    // Deleting takes two clicks: the first records the channel id, and the second
                    // button actually deletes. "Keep it" clears the id.
                    if (_confirmDelete == ch.Id)
                    {
                        b.OpenElement(169, "button"); b.AddAttribute(170, "type", "button"); b.AddAttribute(171, "class", "danger");
                        b.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteChannelAsync(ch.Id)));
                        b.AddContent(173, "Delete ");
                        b.AddContent(174, ch.Name);
                        // The confirm label warns about what goes with the channel: files for a
                        // worktree, messages for text and other kinds, nothing extra for voice.
                        b.AddContent(175, ch.Kind switch
                        {
                            ChannelKind.Voice => "",
                            ChannelKind.Worktree => " and its files",
                            _ => " and its messages",
                        });
                        b.CloseElement();
                        b.AddMarkupContent(176, "\n");
                        b.OpenElement(177, "button"); b.AddAttribute(178, "type", "button"); b.AddAttribute(179, "class", "ghost");
                        b.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmDelete = null));
                        b.AddContent(181, "Keep it");
                        b.CloseElement();
                    }
                    else
                    {
                        b.OpenElement(182, "button"); b.AddAttribute(183, "type", "button"); b.AddAttribute(184, "class", "ghost");
                        b.AddAttribute(185, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmDelete = ch.Id));
                        b.AddContent(186, "Delete");
                        b.CloseElement();
                    }
                }
                // Summary line of every override on this channel; an empty string adds no line
                // break or text.
                var summary = OverrideSummary(state, ch.Id);
                if (!string.IsNullOrEmpty(summary))
                {
                    b.AddMarkupContent(187, "<br>");
                    b.OpenElement(188, "small"); b.AddAttribute(189, "class", "muted"); b.AddContent(190, summary); b.CloseElement();
                }
                b.CloseElement();

                // The channel edit form renders as its own list item under the channel's row.
                if (_channelEditing == ch.Id)
                {
                    b.OpenElement(191, "li");
                    b.OpenElement(192, "form");
                    // Saves through AddChannelAsync with the existing channel id plus the edited
                    // name and topic.
                    b.AddAttribute(193, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, () => SaveChannelAsync(ch.Id)));
                    b.OpenElement(194, "label"); b.AddContent(195, "Name ");
                    b.OpenElement(196, "input"); b.AddAttribute(197, "maxlength", 64);
                    b.AddAttribute(198, "value", BindConverter.FormatValue(_channelName));
                    b.AddAttribute(199, "onchange", EventCallback.Factory.CreateBinder(this, value => _channelName = value, _channelName));
                    b.SetUpdatesAttributeName("value");
                    b.CloseElement(); b.CloseElement();
                    b.AddMarkupContent(200, "\n");
                    b.OpenElement(201, "label"); b.AddContent(202, "Topic ");
                    b.OpenElement(203, "input"); b.AddAttribute(204, "maxlength", 256); b.AddAttribute(205, "placeholder", "What this channel is for");
                    b.AddAttribute(206, "value", BindConverter.FormatValue(_channelTopic));
                    b.AddAttribute(207, "onchange", EventCallback.Factory.CreateBinder(this, value => _channelTopic = value, _channelTopic));
                    b.SetUpdatesAttributeName("value");
                    b.CloseElement(); b.CloseElement();
                    b.AddMarkupContent(208, "\n");
                    b.OpenElement(209, "button"); b.AddAttribute(210, "type", "submit"); b.AddAttribute(211, "disabled", _busy); b.AddContent(212, "Save channel"); b.CloseElement();
                    b.CloseElement();
                    b.CloseElement();
                }

                // Permission table: one row per role or person and one column per permission from
                // the table matching the channel kind.
                if (_channelOpen == ch.Id)
                {
                    var people = PeopleShown(state, ch.Id);
                    var columns = ChannelPermissionsFor(ch);
                    b.OpenElement(213, "li");
                    b.OpenElement(214, "div"); b.AddAttribute(215, "class", "perm-scroll");
                    b.OpenElement(216, "table"); b.AddAttribute(217, "class", "perm-table");
                    b.OpenElement(218, "thead");
                    b.OpenElement(219, "tr");
                    b.AddMarkupContent(220, "<th>Role or person</th>");
                    foreach (var (_, label, help) in columns)
                    {
                        b.OpenElement(221, "th"); b.AddAttribute(222, "title", help); b.AddContent(223, label); b.CloseElement();
                    }
                    b.CloseElement();
                    b.CloseElement();
                    b.AddMarkupContent(224, "\n");
                    b.OpenElement(225, "tbody");
                    // Role rows are limited to @everyone and roles below the user's rank, so roles
                    // they cannot manage never appear.
                    foreach (var role in state.Roles.Append(state.Everyone).Where(r => r.Id == "everyone" || r.Position < myRank))
                    {
                        // Each role row reads its current allow and deny bits for this channel,
                        // and every cell shows one bit of that pair.
                        var current = state.OverrideFor(ch.Id, role.Id);
                        b.OpenElement(226, "tr");
                        b.OpenElement(227, "td"); b.AddAttribute(228, "style", AppShell.NameStyle(role.Color));
                        b.AddContent(229, role.Id == "everyone" ? "@everyone" : role.Name);
                        b.CloseElement();
                        foreach (var (perm, _, _) in columns)
                        {
                            b.OpenElement(230, "td");
                            // The role name is used as the picker's accessible label; a change
                            // rewrites the role's whole override for this channel through
                            // SetOverrideAsync.
                            b.AddContent(231, TriState(current, perm, role.Name, v => SetOverrideAsync(ch.Id, role.Id, perm, v)));
                            b.CloseElement();
                        }
                        b.CloseElement();
                    }
                    foreach (var user in people)
                    {
                        // Person rows read the user's own override for this channel, separate from
                        // any role override.
                        var current = state.UserOverrideFor(ch.Id, user);
                        b.OpenElement(232, "tr");
                        b.OpenElement(233, "td"); b.AddMarkupContent(234, "👤 "); b.AddContent(235, NameOf(user)); b.CloseElement();
                        foreach (var (perm, _, _) in columns)
                        {
                            b.OpenElement(236, "td");
                            b.AddContent(237, TriState(current, perm, NameOf(user), v => SetPersonAsync(ch.Id, user, perm, v)));
                            b.CloseElement();
                        }
                        b.CloseElement();
                    }
                    b.CloseElement();
                    b.CloseElement();
                    b.CloseElement();
                    // Only members below the user's rank who don't have a row yet can be added.
                    var addable = Below(state).Where(u => !people.Contains(u)).ToList();
                    if (addable.Count > 0)
                    {
                        b.OpenElement(238, "label"); b.AddAttribute(239, "class", "row"); b.AddAttribute(240, "style", "gap: 0.4rem");
                        b.AddMarkupContent(241, "<span class=\"muted\"><small>Settings for one person:</small></span>\n");
                        b.OpenElement(242, "select");
                        // The select is always rendered with an empty value, so after a pick and
                        // the re-render it shows the placeholder again.
                        b.AddAttribute(243, "value", "");
                        // AddPerson only adds the person to the local table; nothing is sent until
                        // one of their pickers is changed.
                        b.AddAttribute(244, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => AddPerson(state, ch.Id, e.Value?.ToString())));
                        b.AddAttribute(245, "style", "width: auto");
                        b.OpenElement(246, "option"); b.AddAttribute(247, "value"); b.AddMarkupContent(248, "Add a person…"); b.CloseElement();
                        foreach (var user in addable)
                        {
                            b.OpenElement(249, "option"); b.AddAttribute(250, "value", user.ToString()); b.AddContent(251, NameOf(user)); b.CloseElement();
                        }
                        b.CloseElement();
                        b.CloseElement();
                    }
                    b.OpenElement(252, "p"); b.AddAttribute(253, "class", "muted");
                    b.OpenElement(254, "small");
                    b.AddContent(255, "Default = no say here (the next setting in the order decides).");
                    // The footnote names the voice and worktree defaults, because those kinds
                    // allow joining, speaking, editing and deleting unless a setting says
                    // otherwise.
                    b.AddContent(256, ch.Kind switch
                    {
                        ChannelKind.Voice => " In a voice channel, everyone who can view it may join and speak unless a setting here says otherwise.",
                        ChannelKind.Worktree => " In a worktree, everyone who can view it may edit and delete files unless a setting here says otherwise.",
                        _ => "",
                    });
                    b.CloseElement();
                    b.CloseElement();
                    b.CloseElement();
                }
            }
            b.CloseElement();
            // The add-channel form is only for multi-channel rooms and users with room-wide
            // ManageChannels.
            if (state.Kind == RoomKind.MultiChannel && state.Has(Me, RoomPermissions.ManageChannels, null))
            {
                b.OpenElement(257, "form"); b.AddAttribute(258, "class", "row");
                b.AddAttribute(259, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, AddChannelAsync));
                b.OpenElement(260, "input"); b.AddAttribute(261, "placeholder", "new-channel"); b.AddAttribute(262, "maxlength", 64);
                b.AddAttribute(263, "value", BindConverter.FormatValue(_newChannel));
                b.AddAttribute(264, "onchange", EventCallback.Factory.CreateBinder(this, value => _newChannel = value, _newChannel));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();
                b.AddMarkupContent(265, "\n");
                b.OpenElement(266, "select"); b.AddAttribute(267, "style", "width: auto"); b.AddAttribute(268, "title", "What the channel is for");
                b.AddAttribute(269, "value", BindConverter.FormatValue(_newChannelKind));
                b.AddAttribute(270, "onchange", EventCallback.Factory.CreateBinder(this, value => _newChannelKind = value, _newChannelKind));
                b.SetUpdatesAttributeName("value");
                b.OpenElement(271, "option"); b.AddAttribute(272, "value", ChannelKind.Text); b.AddContent(273, "Text"); b.CloseElement();
                b.AddMarkupContent(274, "\n");
                b.OpenElement(275, "option"); b.AddAttribute(276, "value", ChannelKind.Worktree); b.AddContent(277, "Worktree (shared files)"); b.CloseElement();
                // The App kind is offered only to users who may manage apps.
                if (state.Has(Me, RoomPermissions.ManageApps, null))
                {
                    b.OpenElement(278, "option"); b.AddAttribute(279, "value", ChannelKind.App); b.AddContent(280, "App"); b.CloseElement();
                }
                // Voice is offered only when a CallService is registered and reports that channels
                // are available. GetService returns null when the service is not registered, so
                // the pattern test then fails.
                if (Services.GetService(typeof(CallService)) is CallService calls && calls.ChannelsAvailable)
                {
                    b.OpenElement(281, "option"); b.AddAttribute(282, "value", ChannelKind.Voice); b.AddContent(283, "Voice"); b.CloseElement();
                }
                b.CloseElement();
                // App channels need the app's key or id and a sharing mode, so those inputs appear
                // only while App is the chosen kind.
                if (_newChannelKind == ChannelKind.App)
                {
                    b.OpenElement(284, "input"); b.AddAttribute(285, "placeholder", "nodeapp://name or the app's key"); b.AddAttribute(286, "aria-label", "Which app");
                    b.AddAttribute(287, "value", BindConverter.FormatValue(_newApp));
                    b.AddAttribute(288, "onchange", EventCallback.Factory.CreateBinder(this, value => _newApp = value, _newApp));
                    b.SetUpdatesAttributeName("value");
                    b.CloseElement();
                    b.AddMarkupContent(289, "\n");
                    b.OpenElement(290, "select"); b.AddAttribute(291, "style", "width: auto"); b.AddAttribute(292, "title", "How the room shares the app");
                    b.AddAttribute(293, "value", BindConverter.FormatValue(_newAppMode));
                    b.AddAttribute(294, "onchange", EventCallback.Factory.CreateBinder(this, value => _newAppMode = value, _newAppMode));
                    b.SetUpdatesAttributeName("value");
                    b.OpenElement(295, "option"); b.AddAttribute(296, "value", Jaw.Core.NodeApps.SessionMode.Room); b.AddContent(297, "Shared"); b.CloseElement();
                    b.AddMarkupContent(298, "\n");
                    b.OpenElement(299, "option"); b.AddAttribute(300, "value", Jaw.Core.NodeApps.SessionMode.RoomPseudonyms); b.AddContent(301, "Shared, telling members apart"); b.CloseElement();
                    b.CloseElement();
                }
                // The add button carries no disabled state; AddChannelAsync ignores blank names
                // itself.
                b.AddMarkupContent(302, "<button type=\"submit\" class=\"secondary\">Add channel</button>");
                b.CloseElement();
            }
            b.CloseElement();

            // ---- owners -------------------------------------------------------
            b.OpenElement(303, "section");
            b.AddMarkupContent(304, "<h3>Owners</h3>\n");
            b.AddMarkupContent(305, "<p class=\"muted\"><small>\n                Owners can do everything, can't be removed by admins, and look after the room on its nodes. They rank by\n                seniority: the creator first, then by who appointed whom.\n            </small></p>\n");
            b.OpenElement(306, "ol"); b.AddAttribute(307, "class", "owner-list");
            // Owners are listed in the order the state gives them, inside an ordered list.
            foreach (var owner in state.Owners)
            {
                b.OpenElement(308, "li");
                b.OpenElement(309, "strong"); b.AddContent(310, NameOf(owner)); b.CloseElement();
                b.AddContent(311, owner == Me ? " (you)" : "");
                b.AddMarkupContent(312, "\n");
                b.OpenElement(313, "small"); b.AddAttribute(314, "class", "muted");
                string appointed;
                // The creator is labelled as such. Any other owner is credited to the author of
                // the last entry in their ownership proof, and an owner without a proof gets no
                // label.
                if (owner == state.Creator) appointed = " · created the room";
                else if (state.OwnershipProof(owner) is { Count: >= 1 } proof) appointed = " · appointed by " + NameOf(proof[proof.Count - 1].Author);
                else appointed = "";
                b.AddContent(315, appointed);
                b.AddMarkupContent(316, "\n");
                // Owners who are no longer members stay listed, with a note.
                b.AddContent(317, state.IsMember(owner) ? "" : " · not in the room now");
                b.CloseElement();
                // An owner may start removing any other owner, but the button is hidden while they
                // already have a pending removal against that owner.
                if (state.IsOwner(Me) && owner != Me && !state.PendingRemovals.Any(p => p.Item1.Target == owner && p.Item1.Author == Me))
                {
                    b.OpenElement(318, "button"); b.AddAttribute(319, "type", "button"); b.AddAttribute(320, "class", "ghost");
                    b.AddAttribute(321, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmRemoveOwner = owner));
                    b.AddContent(322, "Remove as owner");
                    b.CloseElement();
                }
                // Stepping down is offered only while another owner remains.
                if (owner == Me && state.Owners.Count > 1)
                {
                    b.OpenElement(323, "button"); b.AddAttribute(324, "type", "button"); b.AddAttribute(325, "class", "ghost");
                    b.AddAttribute(326, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmStepDown = true));
                    b.AddContent(327, "Step down");
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
            // Each pending removal is shown with the time it takes effect.
            foreach (var (removal, takesEffect) in state.PendingRemovals)
            {
                // Cancelling needs the user to be senior to whoever started the removal, and
                // either an owner or the person being removed.
                var canCancel = state.Senior(Me, removal.Author) && (state.IsOwner(Me) || removal.Target == Me);
                b.OpenElement(328, "div"); b.AddAttribute(329, "class", "notice warning");
                b.OpenElement(330, "strong"); b.AddContent(331, NameOf(removal.Author)); b.CloseElement();
                b.AddContent(332, " is removing ");
                b.OpenElement(333, "strong"); b.AddContent(334, NameOf(removal.Target)); b.CloseElement();
                b.AddMarkupContent(335, " as an owner.\n                    It takes effect ");
                // The effect time is converted to local time and shown as the short weekday, day,
                // short month and 24-hour time.
                b.AddContent(336, takesEffect.ToLocalTime().ToString("ddd d MMM, HH:mm"));
                b.AddContent(337, canCancel ? "." : ", unless someone senior to them cancels it.");
                if (canCancel)
                {
                    b.OpenElement(338, "button"); b.AddAttribute(339, "type", "button"); b.AddAttribute(340, "class", "secondary");
                    b.AddAttribute(341, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CancelRemovalAsync(removal.Id)));
                    b.AddContent(342, "Cancel it");
                    b.CloseElement();
                }
                b.CloseElement();
            }
            // The confirmation stays hidden if the chosen person has stopped being an owner since
            // the button was pressed.
            if (_confirmRemoveOwner is { } leaving && state.Owners.Contains(leaving))
            {
                b.OpenElement(343, "div"); b.AddAttribute(344, "class", "notice warning"); b.AddAttribute(345, "role", "alert");
                b.OpenElement(346, "p");
                b.OpenElement(347, "strong"); b.AddContent(348, "Remove "); b.AddContent(349, NameOf(leaving)); b.AddContent(350, " as an owner?"); b.CloseElement();
                b.AddMarkupContent(351, " It takes effect in 3 days.\n");
                // The warning depends on seniority: an owner senior to the user can cancel the
                // removal, and a junior one cannot.
                b.AddContent(352, state.Senior(leaving, Me)
                    ? NameOf(leaving) + " is senior to you, so they can cancel it if they're around."
                    : "They're junior to you, so they can't cancel it.");
                b.AddMarkupContent(353, "\n                        The co-owners they appointed stay owners.");
                b.CloseElement();
                b.AddMarkupContent(354, "\n");
                b.OpenElement(355, "div"); b.AddAttribute(356, "class", "row");
                b.OpenElement(357, "button"); b.AddAttribute(358, "type", "button"); b.AddAttribute(359, "class", "danger"); b.AddAttribute(360, "disabled", _busy);
                b.AddAttribute(361, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveOwnerAsync(leaving)));
                b.AddContent(362, "Start removing them");
                b.CloseElement();
                b.AddMarkupContent(363, "\n");
                b.OpenElement(364, "button"); b.AddAttribute(365, "type", "button"); b.AddAttribute(366, "class", "ghost");
                b.AddAttribute(367, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmRemoveOwner = null));
                b.AddContent(368, "Cancel");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            if (_confirmStepDown)
            {
                b.OpenElement(369, "div"); b.AddAttribute(370, "class", "notice warning"); b.AddAttribute(371, "role", "alert");
                b.AddMarkupContent(372, "<p><strong>Step down as an owner?</strong> You'll stay in the room with your roles, but stop being an owner\n                        straight away. Another owner would have to appoint you again. The co-owners you appointed stay.</p>\n");
                b.OpenElement(373, "div"); b.AddAttribute(374, "class", "row");
                b.OpenElement(375, "button"); b.AddAttribute(376, "type", "button"); b.AddAttribute(377, "class", "danger"); b.AddAttribute(378, "disabled", _busy);
                b.AddAttribute(379, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StepDownAsync));
                b.AddContent(380, "Step down");
                b.CloseElement();
                b.AddMarkupContent(381, "\n");
                b.OpenElement(382, "button"); b.AddAttribute(383, "type", "button"); b.AddAttribute(384, "class", "ghost");
                b.AddAttribute(385, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmStepDown = false));
                b.AddContent(386, "Cancel");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            // The appoint confirmation shows only while the candidate is still a member.
            if (_confirmOwner is { } candidate && state.IsMember(candidate))
            {
                b.OpenElement(387, "div"); b.AddAttribute(388, "class", "notice warning"); b.AddAttribute(389, "role", "alert");
                b.OpenElement(390, "p");
                b.OpenElement(391, "strong"); b.AddContent(392, "Make "); b.AddContent(393, NameOf(candidate)); b.AddContent(394, " a co-owner?"); b.CloseElement();
                b.AddMarkupContent(395, " They'll own this room as much as you do: they can do\n                        everything, appoint and remove other owners (anyone junior to them can't stop it, and someone senior to\n                        them has 3 days to cancel), and look after the room on its nodes. Only do this for someone you trust\n                        completely.\n");
                // A non-null RemovedBy marks someone who was an owner before, and the extra text
                // says where they come back in the order.
                if (state.RemovedBy(candidate) != null)
                    b.AddContent(396, " They were an owner before; they come back ranked below you, as your newest appointee.");
                b.CloseElement();
                b.AddMarkupContent(397, "\n");
                b.OpenElement(398, "div"); b.AddAttribute(399, "class", "row");
                b.OpenElement(400, "button"); b.AddAttribute(401, "type", "button"); b.AddAttribute(402, "class", "danger"); b.AddAttribute(403, "disabled", _busy);
                b.AddAttribute(404, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AppointAsync(candidate)));
                b.AddContent(405, "Make them a co-owner");
                b.CloseElement();
                b.AddMarkupContent(406, "\n");
                b.OpenElement(407, "button"); b.AddAttribute(408, "type", "button"); b.AddAttribute(409, "class", "ghost");
                b.AddAttribute(410, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmOwner = null));
                b.AddContent(411, "Cancel");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();

            // Shown for both kinds of admin grant; only the user matters here, and the role id is
            // used later by ConfirmAdminAsync.
            if (_confirmAdmin is (var adminCandidate, _) && state.IsMember(adminCandidate))
            {
                b.OpenElement(412, "div"); b.AddAttribute(413, "class", "notice warning"); b.AddAttribute(414, "role", "alert");
                b.OpenElement(415, "p");
                b.OpenElement(416, "strong"); b.AddContent(417, "Make "); b.AddContent(418, NameOf(adminCandidate)); b.AddContent(419, " an admin?"); b.CloseElement();
                b.AddMarkupContent(420, " Admins can change everything in the room: roles, channels,\n                    permissions, removing and banning people, and removing other admins. Only owners are out of their reach.\n                    Only do this for someone you trust completely.");
                b.CloseElement();
                b.AddMarkupContent(421, "\n");
                b.OpenElement(422, "div"); b.AddAttribute(423, "class", "row");
                b.OpenElement(424, "button"); b.AddAttribute(425, "type", "button"); b.AddAttribute(426, "class", "danger");
                b.AddAttribute(427, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAdminAsync));
                b.AddContent(428, "Make them an admin");
                b.CloseElement();
                b.AddMarkupContent(429, "\n");
                b.OpenElement(430, "button"); b.AddAttribute(431, "type", "button"); b.AddAttribute(432, "class", "ghost");
                b.AddAttribute(433, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmAdmin = null));
                b.AddContent(434, "Cancel");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }

            // ---- members ------------------------------------------------------
            b.OpenElement(435, "section");
            b.OpenElement(436, "h3"); b.AddMarkupContent(437, "Members · "); b.AddContent(438, state.Members.Count); b.CloseElement();
            b.AddMarkupContent(439, "\n");
            b.AddMarkupContent(440, "<p class=\"muted\"><small>Tip: right-click (or long-press) a member anywhere for the same options.</small></p>\n");
            b.OpenElement(441, "ul"); b.AddAttribute(442, "class", "node-list");
            // Members are sorted highest rank first, then by display name.
            foreach (var user in state.Members.Keys.OrderByDescending(u => state.Rank(u)).ThenBy(u => NameOf(u)))
            {
                // outranks lets the user manage someone. Managers may also change their own roles,
                // but may set other people's permissions only when they outrank them.
                var outranks = state.Outranks(Me, user);
                var canAssign = canManageRoles && (outranks || user == Me);
                // The set of role ids this member holds, used for both the checkboxes and the
                // assignable filter.
                var held = state.Members[user];
                b.OpenElement(443, "li"); b.AddAttribute(444, "class", "member-item");
                b.OpenComponent<Avatar>(445);
                b.AddComponentParameter(446, "User", user);
                b.AddComponentParameter(447, "Name", NameOf(user));
                b.AddComponentParameter(448, "Size", 32);
                b.CloseComponent();
                b.AddMarkupContent(449, "\n");
                b.OpenElement(450, "div"); b.AddAttribute(451, "class", "node-meta");
                b.OpenElement(452, "strong"); b.AddAttribute(453, "style", AppShell.NameStyle(state.ColorOf(user)));
                b.AddContent(454, NameOf(user));
                b.AddContent(455, user == Me ? " (you)" : "");
                b.OpenComponent<BotTag>(456); b.AddComponentParameter(457, "User", user); b.CloseComponent();
                b.CloseElement();
                b.AddMarkupContent(458, "\n");
                b.OpenElement(459, "div"); b.AddAttribute(460, "class", "role-chips");
                // Owners get a chip before their roles: "Owner" for the creator and "Co-owner" for
                // any other owner.
                if (state.IsOwner(user))
                {
                    b.OpenElement(461, "span"); b.AddAttribute(462, "class", "role-chip"); b.AddContent(463, user == state.Creator ? "Owner" : "Co-owner"); b.CloseElement();
                }
                foreach (var role in state.RolesOf(user))
                {
                    b.OpenElement(464, "span"); b.AddAttribute(465, "class", "role-chip");
                    b.OpenElement(466, "span"); b.AddAttribute(467, "class", "role-dot"); b.AddAttribute(468, "style", DotStyle(role.Color)); b.CloseElement();
                    b.AddContent(469, role.Name);
                    b.CloseElement();
                }
                b.CloseElement();
                if (canAssign && _assigning == user)
                {
                    b.OpenElement(470, "div"); b.AddAttribute(471, "class", "role-picks");
                    // Only roles below your ceiling, and only those you could hand out (or that they already hold).
                    var assignable = state.Roles.Where(r => r.Position < state.RoleCeiling(Me)
                        && (held.Contains(r.Id) || (r.Permissions & ~state.PermissionsOf(Me)) == 0));
                    // For example, if the user has View and Send and a role grants View and Kick,
                    // the Kick bit survives the mask and the role is hidden unless the member
                    // already holds it, so the user can still remove it.
                    foreach (var role in assignable)
                    {
                        b.OpenElement(472, "label"); b.AddAttribute(473, "class", "check");
                        b.OpenElement(474, "input"); b.AddAttribute(475, "type", "checkbox"); b.AddAttribute(476, "checked", held.Contains(role.Id));
                        // The checkbox only reflects held; ToggleAsync flips the role through the
                        // service or first asks about an Administrator grant.
                        b.AddAttribute(477, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleAsync(user, role)));
                        b.CloseElement();
                        b.AddContent(478, " ");
                        b.OpenElement(479, "span"); b.AddAttribute(480, "style", AppShell.NameStyle(role.Color)); b.AddContent(481, role.Name); b.CloseElement();
                        b.CloseElement();
                    }
                    b.CloseElement();
                }
                if (_personOpen == user)
                {
                    // Room-wide personal settings use the empty string as the channel id;
                    // SetPersonAsync and ConfirmAdminAsync use the same key.
                    var current = state.UserOverrideFor("", user);
                    b.OpenElement(482, "div"); b.AddAttribute(483, "class", "person-perms");
                    b.OpenElement(484, "small"); b.AddAttribute(485, "class", "muted");
                    b.AddContent(486, NameOf(user));
                    b.AddContent(487, "'s own settings for the whole room (channels can still change the per-channel ones):");
                    b.CloseElement();
                    foreach (var (perm, label, help) in AllPermissions)
                    {
                        b.OpenElement(488, "label"); b.AddAttribute(489, "class", "row"); b.AddAttribute(490, "title", help); b.AddAttribute(491, "style", "gap: 0.5rem; margin: 0.15rem 0");
                        b.AddContent(492, TriState(current, perm, label, v => SetPersonAsync("", user, perm, v)));
                        b.AddMarkupContent(493, "\n");
                        b.OpenElement(494, "span"); b.AddContent(495, label); b.CloseElement();
                        b.CloseElement();
                    }
                    b.OpenElement(496, "small"); b.AddAttribute(497, "class", "muted");
                    b.AddContent(498, "Can now: ");
                    // Shows the member's resulting room-wide permissions, roles and personal
                    // settings together, after the changes made above.
                    b.AddContent(499, Describe(state.PermissionsOf(user, null)));
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
                // The Roles button needs at least one role below the user's rank to assign.
                if (canAssign && state.Roles.Any(r => r.Position < myRank))
                {
                    b.OpenElement(500, "button"); b.AddAttribute(501, "type", "button"); b.AddAttribute(502, "class", "secondary");
                    b.AddAttribute(503, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _assigning = _assigning == user ? null : user));
                    b.AddContent(504, _assigning == user ? "Done" : "Roles");
                    b.CloseElement();
                }
                // Personal permissions can only be set for people the user outranks, never for
                // themselves.
                if (canManageRoles && outranks)
                {
                    b.OpenElement(505, "button"); b.AddAttribute(506, "type", "button"); b.AddAttribute(507, "class", "ghost");
                    b.AddAttribute(508, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _personOpen = _personOpen == user ? null : user));
                    b.AddContent(509, _personOpen == user ? "Done" : "Permissions");
                    b.CloseElement();
                }
                // Only owners see appoint buttons, and not for people who are already owners.
                if (state.IsOwner(Me) && !state.Owners.Contains(user))
                {
                    var removedBy = state.RemovedBy(user);
                    // Someone removed as an owner before can be brought back only when
                    // MayBringBack allows it for that removal; people never removed always get the
                    // button.
                    if (removedBy == null || state.MayBringBack(Me, user, removedBy.Id))
                    {
                        b.OpenElement(510, "button"); b.AddAttribute(511, "type", "button"); b.AddAttribute(512, "class", "ghost");
                        b.AddAttribute(513, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmOwner = user));
                        b.AddContent(514, state.RemovedBy(user) == null ? "Make co-owner" : "Make co-owner again");
                        b.CloseElement();
                    }
                }
                // Remove and Ban need both the room-wide permission and a higher rank than the
                // member.
                if (outranks && state.Has(Me, RoomPermissions.Kick, null))
                {
                    b.OpenElement(515, "button"); b.AddAttribute(516, "type", "button"); b.AddAttribute(517, "class", "ghost");
                    b.AddAttribute(518, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(user)));
                    b.AddContent(519, "Remove");
                    b.CloseElement();
                }
                if (outranks && state.Has(Me, RoomPermissions.Ban, null))
                {
                    b.OpenElement(520, "button"); b.AddAttribute(521, "type", "button"); b.AddAttribute(522, "class", "danger");
                    b.AddAttribute(523, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BanAsync(user)));
                    b.AddContent(524, "Ban");
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
            // The banned list appears only when someone is banned; Unban needs room-wide Ban but
            // no rank check.
            if (state.Banned.Count > 0)
            {
                b.OpenElement(525, "h3"); b.AddAttribute(526, "style", "margin-top: 1rem");
                b.AddMarkupContent(527, "Banned · "); b.AddContent(528, state.Banned.Count);
                b.CloseElement();
                b.AddMarkupContent(529, "\n");
                b.OpenElement(530, "ul"); b.AddAttribute(531, "class", "node-list");
                foreach (var user in state.Banned)
                {
                    b.OpenElement(532, "li");
                    b.OpenComponent<Avatar>(533);
                    b.AddComponentParameter(534, "User", user);
                    b.AddComponentParameter(535, "Name", NameOf(user));
                    b.AddComponentParameter(536, "Size", 32);
                    b.CloseComponent();
                    b.AddMarkupContent(537, "\n");
                    b.OpenElement(538, "div"); b.AddAttribute(539, "class", "node-meta");
                    b.OpenElement(540, "strong"); b.AddContent(541, NameOf(user));
                    b.OpenComponent<BotTag>(542); b.AddComponentParameter(543, "User", user); b.CloseComponent();
                    b.CloseElement();
                    b.CloseElement();
                    if (state.Has(Me, RoomPermissions.Ban, null))
                    {
                        b.OpenElement(544, "button"); b.AddAttribute(545, "type", "button"); b.AddAttribute(546, "class", "secondary");
                        b.AddAttribute(547, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UnbanAsync(user)));
                        b.AddContent(548, "Unban");
                        b.CloseElement();
                    }
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();

            // ---- storage ------------------------------------------------------
            if (state.IsOwner(Me))
            {
                // The storage section is shown only to owners.
                b.OpenElement(549, "section");
                b.AddMarkupContent(550, "<h3>Room storage</h3>");
                // JunkCount comes from the room entry; the purge button appears only when it is
                // above zero.
                if (Entry.JunkCount > 0)
                {
                    b.OpenElement(551, "p");
                    b.OpenElement(552, "strong"); b.AddContent(553, Entry.JunkCount); b.AddContent(554, " unreadable item(s)"); b.CloseElement();
                    b.AddMarkupContent(555, " are stored in this room. Nobody can read them: they\n                        were sent without the room's key, were tampered with, or are messages disguised as room settings to\n                        avoid being trimmed.");
                    b.CloseElement();
                    b.AddMarkupContent(556, "\n");
                    b.OpenElement(557, "button"); b.AddAttribute(558, "type", "button"); b.AddAttribute(559, "disabled", _purging);
                    b.AddAttribute(560, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PurgeJunkAsync));
                    b.AddContent(561, "Remove them from the room's nodes");
                    b.CloseElement();
                }
                else
                {
                    b.AddMarkupContent(562, "<p class=\"muted\">No unreadable items seen in this room. As the creator, messages you delete are also removed\n                        from the nodes hosting the room.</p>");
                }
                // The success note stays until the next purge attempt, even after the count drops
                // to zero.
                if (_purged) b.AddMarkupContent(563, "<p>Removed. The room's other nodes are told too.</p>");
                b.CloseElement();
            }

            // Only present when OnParametersSetAsync found a budget on this node.
            if (_budget is { } budget)
            {
                b.OpenElement(564, "section");
                b.AddMarkupContent(565, "<h3>Disappearing messages on this node</h3>\n");
                b.OpenElement(566, "p"); b.AddAttribute(567, "class", "muted");
                // Used and total are shown in megabytes through Mb, such as "1.5 MB of 8 MB used".
                b.AddContent(568, Mb(budget.Used));
                b.AddContent(569, " MB of ");
                b.AddContent(570, Mb(budget.Bytes));
                b.AddContent(571, " MB used");
                b.AddContent(572, budget.OwnerSet ? "" : " (this node's default)");
                b.AddMarkupContent(573, ".\n                    When it's full, new disappearing messages wait until older ones are collected or expire.");
                b.CloseElement();
                b.AddMarkupContent(574, "\n");
                b.OpenElement(575, "form"); b.AddAttribute(576, "class", "row");
                b.AddAttribute(577, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveBudgetAsync));
                b.OpenElement(578, "label"); b.AddContent(579, "Space ");
                b.OpenElement(580, "input");
                b.AddAttribute(581, "type", "number"); b.AddAttribute(582, "min", "0"); b.AddAttribute(583, "max", "256"); b.AddAttribute(584, "step", "1");
                b.AddAttribute(585, "aria-label", "Space in MB");
                // The number input is formatted and parsed with the invariant culture, because
                // browsers exchange number input values in that form whatever the user's locale.
                b.AddAttribute(586, "value", BindConverter.FormatValue(_budgetMb, System.Globalization.CultureInfo.InvariantCulture));
                b.AddAttribute(587, "onchange", EventCallback.Factory.CreateBinder(this, value => _budgetMb = value, _budgetMb, System.Globalization.CultureInfo.InvariantCulture));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();
                b.AddContent(588, " MB");
                b.CloseElement();
                b.AddMarkupContent(589, "\n");
                b.OpenElement(590, "button"); b.AddAttribute(591, "type", "submit"); b.AddAttribute(592, "disabled", _budgetBusy); b.AddContent(593, "Save"); b.CloseElement();
                // "Use the default" appears only when an owner-set value exists; it sends null to
                // clear it.
                if (budget.OwnerSet)
                {
                    b.OpenElement(594, "button"); b.AddAttribute(595, "type", "button"); b.AddAttribute(596, "class", "secondary"); b.AddAttribute(597, "disabled", _budgetBusy);
                    b.AddAttribute(598, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetBudgetAsync(null)));
                    b.AddContent(599, "Use the default");
                    b.CloseElement();
                }
                b.CloseElement();
                if (_budgetError != null)
                {
                    b.OpenElement(600, "p"); b.AddAttribute(601, "role", "alert"); b.AddAttribute(602, "class", "error"); b.AddContent(603, _budgetError); b.CloseElement();
                }
                b.CloseElement();
            }

            // ---- leave / delete -----------------------------------------------
            var roomName = state.Name.Length > 0 ? state.Name : "this room";
            // An unnamed room is called "this room" in the Leave and Delete labels.
            b.OpenElement(604, "section");
            b.AddMarkupContent(605, "<h3>Leave</h3>\n");
            b.OpenElement(606, "p"); b.AddAttribute(607, "class", "muted");
            b.AddContent(608, "You'll stop getting this room's messages on all your devices.");
            b.AddContent(609, state.Visibility == RoomVisibility.Private ? " You'd need a new invite to come back." : "");
            b.CloseElement();
            b.AddMarkupContent(610, "\n");
            b.OpenElement(611, "button"); b.AddAttribute(612, "type", "button"); b.AddAttribute(613, "class", "danger");
            // The button passes the parent's OnLeave straight through; leaving is handled by the
            // parent.
            b.AddAttribute(614, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnLeave));
            b.AddContent(615, "Leave ");
            b.AddContent(616, roomName);
            b.CloseElement();
            b.CloseElement();
            // The Delete section appears only when the service says this user may delete the room.
            if (Rooms.CanDelete(Entry.Id))
            {
                b.OpenElement(617, "section");
                b.AddMarkupContent(618, "<h3>Delete</h3>\n");
                b.AddMarkupContent(619, "<p class=\"muted\">As the room's most senior owner, you can delete it for everyone: its nodes drop it and its history,\n                    and everyone's apps remove it. This can't be undone.</p>");
                // Like channel deletion, room deletion takes two clicks, tracked by
                // _confirmDeleteRoom.
                if (_confirmDeleteRoom)
                {
                    b.OpenElement(620, "div"); b.AddAttribute(621, "class", "notice warning"); b.AddAttribute(622, "role", "alert");
                    b.OpenElement(623, "p");
                    b.OpenElement(624, "strong"); b.AddContent(625, "Delete "); b.AddContent(626, roomName); b.AddContent(627, " for everyone?"); b.CloseElement();
                    b.AddMarkupContent(628, " Every member loses it and\n                            its messages, and nobody can bring it back.");
                    b.CloseElement();
                    b.AddMarkupContent(629, "\n");
                    b.OpenElement(630, "div"); b.AddAttribute(631, "class", "row");
                    b.OpenElement(632, "button"); b.AddAttribute(633, "type", "button"); b.AddAttribute(634, "class", "danger"); b.AddAttribute(635, "disabled", _busy);
                    b.AddAttribute(636, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteRoomAsync));
                    b.AddContent(637, "Delete for everyone");
                    b.CloseElement();
                    b.AddMarkupContent(638, "\n");
                    b.OpenElement(639, "button"); b.AddAttribute(640, "type", "button"); b.AddAttribute(641, "class", "ghost");
                    b.AddAttribute(642, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmDeleteRoom = false));
                    b.AddContent(643, "Keep it");
                    b.CloseElement();
                    b.CloseElement();
                    b.CloseElement();
                }
                else
                {
                    b.OpenElement(644, "button"); b.AddAttribute(645, "type", "button"); b.AddAttribute(646, "class", "danger");
                    b.AddAttribute(647, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmDeleteRoom = true));
                    b.AddContent(648, "Delete room");
                    b.CloseElement();
                }
                b.CloseElement();
            }
            // One shared error line at the end shows the last failed action from any section.
            if (_error != null)
            {
                b.OpenElement(649, "p"); b.AddAttribute(650, "role", "alert"); b.AddAttribute(651, "class", "error notice"); b.AddContent(652, _error); b.CloseElement();
            }
        }
        b.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Returning early for the same room id keeps the loaded budget across re-renders. The id
        // is recorded before any await, so parameter updates that arrive during the load do not
        // start a second one.
        if (_budgetFor == Entry.Id) return;
        _budgetFor = Entry.Id;
        // The old room's budget and error are cleared first, so a node without support shows no
        // stale section.
        _budget = null;
        _budgetError = null;
        // Only offer it to nodes that have it.
        var enabled = Connection.Supports("temporary-entries")
            && await Connection.GetNodeSettingsAsync() != null;
        // Without the feature, or when the node returns no settings, _budget stays null and the
        // section is hidden.
        if (!enabled) return;
        _budget = await Connection.GetTemporaryBudgetAsync(Entry.Id);
        // Whole megabytes by integer division; a missing budget gives 0.
        _budgetMb = (_budget?.Bytes ?? 0) / (1024 * 1024);
    }

    /// <summary>
    /// Negative entries are raised to 0 before converting: -3 saves 0 bytes and 4 saves 4,194,304.
    /// </summary>
    private Task SaveBudgetAsync() => SetBudgetAsync(Math.Max(0, _budgetMb) * 1024 * 1024);

    /// <summary>
    /// Passing null asks the node to go back to its default. The budget is re-read after every
    /// attempt, failed or not, so the form shows the node's actual value.
    /// </summary>
    private async Task SetBudgetAsync(long? bytes)
    {
        _budgetBusy = true;
        try
        {
            var r = await Connection.SetTemporaryBudgetAsync(Entry.Id, bytes);
            _budgetError = r.Ok ? null : r.Message;
            _budget = await Connection.GetTemporaryBudgetAsync(Entry.Id);
            _budgetMb = (_budget?.Bytes ?? 0) / (1024 * 1024);
        }
        finally { _budgetBusy = false; }
    }

    /// <summary>
    /// Runs before OnParametersSetAsync on each parameter update. It reseeds the form only when the
    /// room id changes, so edits in progress survive re-renders of the same room.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (_loadedFor == Entry.Id) return;
        var state = Entry.State;
        // The room id is recorded only once state exists, so a room whose state arrives later is
        // still seeded when it does.
        if (state == null) return;
        _loadedFor = Entry.Id;
        _name = state.Name;
        _topic = state.Topic;
        _description = state.Description;
        // Tags are shown as one comma-separated string, and SaveAsync parses them back.
        _tags = string.Join(", ", state.Tags);
        _saved = false;
        _error = null;
        // Open editors, pickers and added table rows belong to the previous room, so they are
        // closed and cleared.
        _roleId = null;
        _channelOpen = null;
        _assigning = null;
        _personOpen = null;
        _channelEditing = null;
        _confirmDelete = null;
        _added.Clear();
    }

    /// <summary>
    /// The local user's id, read from the room service on each use.
    /// </summary>
    private UserId Me => Rooms.Me;

    /// <summary>
    /// The profile name is preferred; the room service's name for the user is the fallback passed
    /// along.
    /// </summary>
    private string NameOf(UserId user) => Profiles.NameOf(user, Rooms.NameOf(user));

    /// <summary>
    /// Voice and worktree channels get their own columns, and every other kind uses
    /// ChannelPermissions.
    /// </summary>
    private static (RoomPermissions Perm, string Label, string Help)[] ChannelPermissionsFor(RoomChannel channel) => channel.Kind switch
    {
        ChannelKind.Voice => VoicePermissions,
        ChannelKind.Worktree => WorktreePermissions,
        _ => ChannelPermissions,
    };

    /// <summary>A Default / Allow / Deny picker for one permission of one override.</summary>
    private RenderFragment TriState((RoomPermissions, RoomPermissions) o, RoomPermissions perm, string label, Func<string?, Task> changed) => b =>
    {
        // Allow is tested first, so a bit set in both halves shows as allow. With allow = View and
        // deny = Send, the Send picker shows "deny", and a permission in neither half shows
        // "inherit", labelled Default.
        var value = (o.Item1 & perm) != 0 ? "allow" : (o.Item2 & perm) != 0 ? "deny" : "inherit";
        b.OpenElement(0, "select");
        b.AddAttribute(1, "value", value);
        b.AddAttribute(2, "class", "tri " + value);
        // The chosen option's value, "inherit", "allow" or "deny", is passed to the caller's
        // handler as a string.
        b.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => changed(e.Value?.ToString())));
        b.AddAttribute(4, "aria-label", label);
        b.OpenElement(5, "option"); b.AddAttribute(6, "value", "inherit"); b.AddContent(7, "Default"); b.CloseElement();
        b.AddMarkupContent(8, "\n");
        b.OpenElement(9, "option"); b.AddAttribute(10, "value", "allow"); b.AddContent(11, "Allow"); b.CloseElement();
        b.AddMarkupContent(12, "\n");
        b.OpenElement(13, "option"); b.AddAttribute(14, "value", "deny"); b.AddContent(15, "Deny"); b.CloseElement();
        b.CloseElement();
    };

    /// <summary>Members ranked below me, by name.</summary>
    private IEnumerable<UserId> Below(RoomState state)
        => state.Members.Keys.Where(u => u != Me && state.Rank(u) < state.Rank(Me)).OrderBy(u => NameOf(u));

    /// <summary>The people with their own settings in a channel, plus those just added to the table.</summary>
    private List<UserId> PeopleShown(RoomState state, string channel)
        => state.UserOverrides.Keys.Where(k => k.Item1 == channel).Select(k => k.Item2)
            .Concat(_added.GetValueOrDefault(channel) ?? new HashSet<UserId>())
            .Where(u => state.IsMember(u))
            .Distinct()
            .OrderBy(u => NameOf(u))
            .ToList();

    private void AddPerson(RoomState state, string channel, string? id)
    {
        // The option value is the user id's string form, matched back to a current member; the
        // placeholder or an unknown id leaves everything unchanged.
        var user = state.Members.Keys.FirstOrDefault(u => u.ToString() == id);
        if (user == null) return;
        // The channel's set is created on first use; adding the same person twice has no effect,
        // since it is a set.
        if (!_added.TryGetValue(channel, out var people)) _added[channel] = people = new HashSet<UserId>();
        people.Add(user);
    }

    private RenderFragment RoleEditor(RoomState state, bool everyone) => b =>
    {
        // The user's own room-wide permissions decide which unticked checkboxes they may tick.
        var mine = state.PermissionsOf(Me);
        b.OpenElement(0, "form");
        b.AddAttribute(1, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, () => SaveRoleAsync(everyone)));
        // @everyone keeps a fixed name and no colour, so its editor shows only the permission
        // checkboxes.
        if (!everyone)
        {
            b.OpenElement(2, "label"); b.AddContent(3, "Name "); b.OpenElement(4, "input");
            b.AddAttribute(5, "maxlength", 32);
            b.AddAttribute(6, "placeholder", "e.g. Helpers");
            b.AddAttribute(14, "value", BindConverter.FormatValue(_roleName));
            b.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, __value => _roleName = __value, _roleName));
            b.SetUpdatesAttributeName("value");
            b.CloseElement(); b.CloseElement();
            b.AddMarkupContent(7, "\n                ");
            b.OpenElement(8, "div"); b.AddAttribute(9, "class", "swatches"); b.AddAttribute(10, "role", "radiogroup"); b.AddAttribute(11, "aria-label", "Name colour");
            foreach (var color in Palette)
            {
                b.OpenElement(12, "button");
                b.AddAttribute(13, "type", "button");
                // The selected swatch gets the "on" class and aria-pressed; a click only changes
                // _roleColor until the role is saved.
                b.AddAttribute(16, "class", "swatch " + (color == _roleColor ? "on" : null));
                b.AddAttribute(17, "style", DotStyle(color));
                b.AddAttribute(18, "title", color == 0 ? "No colour" : $"#{color:X6}");
                b.AddAttribute(19, "aria-pressed", color == _roleColor);
                b.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _roleColor = color));
                b.AddContent(21, color == 0 ? "∅" : "");
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.OpenElement(22, "div"); b.AddAttribute(23, "class", "perm-checks");
        foreach (var (perm, label, help) in AllPermissions)
        {
            // Ticks come from the editor's working bits, not from the stored role, so unsaved
            // changes stay visible.
            var granted = (_rolePermissions & perm) != 0;
            b.OpenElement(24, "label"); b.AddAttribute(25, "class", "check"); b.AddAttribute(26, "title", help);
            b.OpenElement(27, "input");
            b.AddAttribute(28, "type", "checkbox");
            b.AddAttribute(29, "checked", granted);
            // Can't hand out more than you have: you can take away what you see.
            b.AddAttribute(30, "disabled", !granted && (mine & perm) == 0);
            // XOR flips just this permission's bit in the draft, which stays local until
            // SaveRoleAsync.
            b.AddAttribute(31, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => _rolePermissions ^= perm));
            b.CloseElement();
            b.AddMarkupContent(32, "\n                        ");
            b.OpenElement(33, "span"); b.AddContent(34, label); b.AddContent(35, " "); b.OpenElement(36, "small"); b.AddAttribute(37, "class", "muted"); b.AddContent(38, help); b.CloseElement(); b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(39, "\n            ");
        b.OpenElement(40, "div"); b.AddAttribute(41, "class", "row");
        // The submit label follows the sentinel: "Create role" for a draft and "Save role" for an
        // existing role.
        b.OpenElement(42, "button"); b.AddAttribute(43, "type", "submit"); b.AddAttribute(44, "disabled", _busy); b.AddContent(45, _roleId == NewRole ? "Create role" : "Save role"); b.CloseElement();
        b.AddMarkupContent(46, "\n                ");
        b.OpenElement(47, "button"); b.AddAttribute(48, "type", "button"); b.AddAttribute(49, "class", "ghost"); b.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _roleId = null)); b.AddContent(51, "Cancel"); b.CloseElement();
        // Delete is offered only for existing roles other than @everyone.
        if (!everyone && _roleId != NewRole)
        {
            b.OpenElement(52, "button"); b.AddAttribute(53, "type", "button"); b.AddAttribute(54, "class", "danger"); b.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteRoleAsync)); b.AddContent(56, "Delete role"); b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    };

    private void EditRole(RoomRoleDefinition role)
    {
        // Pressing Edit on the open role closes it; otherwise the draft is loaded from the role
        // and any old error is cleared.
        if (_roleId == role.Id) { _roleId = null; return; }
        _roleId = role.Id;
        _roleName = role.Name;
        _roleColor = role.Color;
        _rolePermissions = role.Permissions;
        _error = null;
    }

    private void NewRoleClicked()
    {
        // Starts a blank draft: no name, no colour (0) and no permissions.
        _roleId = NewRole;
        _roleName = "";
        _roleColor = 0;
        _rolePermissions = 0;
        _error = null;
    }

    private async Task SaveRoleAsync(bool everyone)
    {
        // Nothing happens without an open editor or room state.
        if (_roleId is not { } id || Entry.State is not { } state) return;
        _busy = true;
        // A draft under the NewRole sentinel usually finds no role here, so its position goes as
        // null; an edited role keeps its current position.
        var existing = state.Role(id);
        // The sentinel becomes an empty id for the service. @everyone is always saved under the
        // default everyone name with colour 0, whatever is in the name and colour fields.
        _error = await Rooms.UpsertRoleAsync(Entry.Id, id == NewRole ? "" : id,
            everyone ? RoomRoleDefinition.DefaultEveryone.Name : _roleName,
            everyone ? 0u : _roleColor, _rolePermissions, existing?.Position);
        _busy = false;
        // The editor stays open on failure, so the draft can be corrected and saved again.
        if (_error == null) _roleId = null;
    }

    private async Task DeleteRoleAsync()
    {
        // Deletes the role whose editor is open and closes the editor only on success.
        if (_roleId is not { } id) return;
        _error = await Rooms.DeleteRoleAsync(Entry.Id, id);
        if (_error == null) _roleId = null;
    }

    /// <summary>
    /// The outcome of the move is reported through the shared error line.
    /// </summary>
    private async Task MoveAsync(string id, bool up)
        => _error = await Rooms.MoveRoleAsync(Entry.Id, id, up);

    private async Task ToggleAsync(UserId user, RoomRoleDefinition role)
    {
        // Asks first only when the member exists, does not already hold the role, the role carries
        // Administrator, and they are not already an admin. If the state or the member is missing,
        // the comparisons with false fail and the toggle goes straight to the service.
        if (Entry.State?.Members.GetValueOrDefault(user)?.Contains(role.Id) == false
            && role.Permissions.HasFlag(RoomPermissions.Administrator)
            && Entry.State?.IsAdmin(user) == false)
        {
            _confirmAdmin = (user, role.Id);
            return;
        }
        _error = await Rooms.ToggleRoleAsync(Entry.Id, user, role.Id);
    }

    private async Task ConfirmAdminAsync()
    {
        // The pending grant is cleared before any await, so the panel closes straight away and a
        // second click finds nothing to confirm.
        if (_confirmAdmin is not (var who, var roleId)) return;
        _confirmAdmin = null;
        // A role grant toggles the role on. A personal grant adds Administrator to the person's
        // room-wide allow bits and removes it from their deny bits, keeping every other bit; with
        // no state both start from 0.
        if (roleId != null) _error = await Rooms.ToggleRoleAsync(Entry.Id, who, roleId);
        else _error = await Rooms.SetUserPermissionsAsync(Entry.Id, "", who,
            allow: (Entry.State?.UserOverrideFor("", who).Allow ?? 0) | RoomPermissions.Administrator,
            deny: (Entry.State?.UserOverrideFor("", who).Deny ?? 0) & ~RoomPermissions.Administrator);
    }

    // ---- owners -------------------------------------------------------------

    private async Task AppointAsync(UserId user)
    {
        // _busy disables the confirm button during the call, and the confirmation closes whatever
        // the outcome.
        _busy = true;
        _error = await Rooms.AppointOwnerAsync(Entry.Id, user);
        _busy = false;
        _confirmOwner = null;
    }
    private async Task RemoveOwnerAsync(UserId owner)
    {
        _busy = true;
        _error = await Rooms.RemoveOwnerAsync(Entry.Id, owner);
        _busy = false;
        _confirmRemoveOwner = null;
    }
    /// <summary>
    /// The removal is identified by its id bytes from the pending-removal entry.
    /// </summary>
    private async Task CancelRemovalAsync(byte[] removal)
        => _error = await Rooms.CancelOwnerRemovalAsync(Entry.Id, removal);
    private async Task StepDownAsync()
    {
        // The step-down confirmation closes after the call even when it fails; the error line
        // reports the failure.
        _busy = true;
        _error = await Rooms.StepDownAsync(Entry.Id);
        _busy = false;
        _confirmStepDown = false;
    }

    // ---- channels -----------------------------------------------------------

    private static (RoomPermissions allow, RoomPermissions deny) With((RoomPermissions, RoomPermissions) o, RoomPermissions perm, string? value)
    {
        // The permission is first cleared from both halves, so a bit is never both allowed and
        // denied. With allow = View|Send, deny = 0, perm = Send and value "deny", the result is
        // allow = View and deny = Send.
        var allow = o.Item1 & ~perm;
        var deny = o.Item2 & ~perm;
        // Any value other than "allow" or "deny", including null, leaves the bit cleared in both
        // halves.
        return value switch
        {
            "allow" => (allow | perm, deny),
            "deny" => (allow, deny | perm),
            _ => (allow, deny), // default: no override for this one
        };
    }

    private async Task SetOverrideAsync(string channel, string role, RoomPermissions perm, string? value)
    {
        if (Entry.State is not { } state) return;
        // The whole override pair is rebuilt from the current state and sent, so the other
        // permissions in the role's override are kept.
        var (allow, deny) = With(state.OverrideFor(channel, role), perm, value);
        _error = await Rooms.SetChannelPermissionsAsync(Entry.Id, channel, role, allow, deny);
    }

    private async Task SetPersonAsync(string channel, UserId user, RoomPermissions perm, string? value)
    {
        if (Entry.State is not { } state) return;
        // Administrator: ask first, like a role does, so an admin can't hand out admin by accident.
        if (perm == RoomPermissions.Administrator && value == "allow" && !state.IsAdmin(user))
        {
            _confirmAdmin = (user, null);
            return;
        }
        // The same read-modify-write as for roles, on the person's override for this channel or,
        // with the empty channel id, for the whole room.
        var (allow, deny) = With(state.UserOverrideFor(channel, user), perm, value);
        _error = await Rooms.SetUserPermissionsAsync(Entry.Id, channel, user, allow, deny);
    }

    private void EditChannel(RoomChannel channel)
    {
        // Pressing Edit on the channel being edited closes the form; otherwise its name and topic
        // are loaded and old errors are cleared.
        if (_channelEditing == channel.Id) { _channelEditing = null; return; }
        _channelEditing = channel.Id;
        _channelName = channel.Name;
        _channelTopic = channel.Topic;
        _error = null;
    }

    private async Task SaveChannelAsync(string channel)
    {
        _busy = true;
        // Editing goes through AddChannelAsync with the existing id and the edited name and topic.
        _error = await Rooms.AddChannelAsync(Entry.Id, channel, _channelName, _channelTopic);
        _busy = false;
        if (_error == null) _channelEditing = null;
    }

    private async Task DeleteChannelAsync(string channel)
    {
        // The confirmation is cleared before the call, so a failed delete shows its error with the
        // plain Delete button back.
        _confirmDelete = null;
        _error = await Rooms.DeleteChannelAsync(Entry.Id, channel);
    }

    /// <summary>One line describing a channel's overrides, for roles and then people.</summary>
    private string OverrideSummary(RoomState state, string channel)
    {
        // Collects "name: summary" parts, roles first in list order with @everyone last, then
        // people with an override in this channel.
        var parts = new List<string>();
        foreach (var role in state.Roles.Append(state.Everyone))
        {
            var text = Summarize(state.OverrideFor(channel, role.Id));
            if (!string.IsNullOrEmpty(text)) parts.Add((role.Id == "everyone" ? "@everyone" : role.Name) + ": " + text);
        }
        // Person overrides are keyed by a channel id and user pair; only keys for this channel are
        // read.
        foreach (var (key, o) in state.UserOverrides.Where(k => k.Key.Item1 == channel))
        {
            var text = Summarize(o);
            if (!string.IsNullOrEmpty(text)) parts.Add(NameOf(key.Item2) + ": " + text);
        }
        // Roles or people whose override names none of the ChannelPermissions entries add nothing,
        // giving for example "@everyone: View, no Send · Helpers: Send".
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Allowed labels come first, then denied ones prefixed with "no". Bits outside
    /// ChannelPermissions, such as EditFiles or Connect, are not mentioned.
    /// </summary>
    internal static string Summarize((RoomPermissions, RoomPermissions) o)
        => string.Join(", ",
            ChannelPermissions.Where(p => (o.Item1 & p.Perm) != 0).Select(p => p.Label)
                .Concat(ChannelPermissions.Where(p => (o.Item2 & p.Perm) != 0).Select(p => "no " + p.Label)));

    private static string Describe(RoomPermissions permissions)
    {
        // Administrator wins over every other bit, so the rest are not listed.
        if (permissions.HasFlag(RoomPermissions.Administrator)) return "Administrator (everything)";
        // A value with no bits at all is described explicitly rather than as an empty string.
        if (permissions == 0) return "No permissions";
        // Labels follow AllPermissions order. Bits not in that table are skipped, so a value
        // holding only such bits comes out as an empty string.
        return string.Join(", ", AllPermissions
            .Where(p => p.Perm != RoomPermissions.Administrator && permissions.HasFlag(p.Perm))
            .Select(p => p.Label));
    }

    /// <summary>
    /// A zero colour falls back to the theme's strong line colour; any other value is written as a
    /// six-digit hex CSS colour.
    /// </summary>
    private static string DotStyle(uint color) => color != 0 ? $"background: #{color:X6}" : "background: var(--line-strong)";

    private async Task SetPictureAsync(byte[]? picture)
    {
        _busy = true;
        _error = null;
        // The finally block re-enables the controls even if the call throws.
        try { _error = await Rooms.SetPictureAsync(Entry.Id, picture); }
        finally { _busy = false; }
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _saved = false;
        // All four detail fields are sent together, with the tag text parsed by RoomTags.Parse.
        _error = await Rooms.UpdateAsync(Entry.Id, _name, _topic, _description, RoomTags.Parse(_tags));
        _saved = _error == null;
        _busy = false;
    }

    /// <summary>Delete what nobody can read (and mirror it on the nodes hosting the room).</summary>
    private async Task PurgeJunkAsync()
    {
        // _purged is set only when no error came back.
        _purging = true;
        _error = await Rooms.PurgeJunkAsync(Entry.Id);
        _purged = _error == null;
        _purging = false;
    }

    /// <summary>Remove a member.</summary>
    private async Task RemoveAsync(UserId user) => _error = await Rooms.KickAsync(Entry.Id, user);

    /// <summary>
    /// Ban and unban report through the shared error line, like the other one-line actions.
    /// </summary>
    private async Task BanAsync(UserId user) => _error = await Rooms.BanAsync(Entry.Id, user);

    private async Task UnbanAsync(UserId user) => _error = await Rooms.UnbanAsync(Entry.Id, user);

    private async Task AddChannelAsync()
    {
        // Blank or whitespace-only names are ignored and the inputs are kept.
        if (_newChannel.Trim().Length == 0) return;
        if (_newChannelKind == ChannelKind.App)
        {
            // App channels need a resolvable app key. When none is found the error is shown and
            // the inputs are kept for correction.
            var app = await AppKeyOfAsync(_newApp.Trim());
            if (app == null)
            {
                _error = "No app holds that AppID (or that isn't an app key).";
                return;
            }
            _error = await Rooms.CreateAppChannelAsync(Entry.Id, _newChannel, app, _newAppMode);
        }
        else
        {
            _error = await Rooms.CreateChannelAsync(Entry.Id, _newChannel, _newChannelKind);
        }
        // After a create attempt, successful or not, the name and app fields are cleared and the
        // kind goes back to Text.
        _newChannel = "";
        _newApp = "";
        _newChannelKind = ChannelKind.Text;
    }

    /// <summary>An app's key, typed directly or looked up by its AppID.</summary>
    private async Task<PublicKey?> AppKeyOfAsync(string typed)
    {
        // A 52-character entry is first tried as a key. If it does not parse, it falls through to
        // the app id lookup below.
        if (typed.Length == 52)
        {
            try { return PublicKey.Parse(typed); }
            catch (FormatException) { }
        }
        return typed.Length == 0
            ? null
            : await Connection.LookupAppIdAsync(typed.Replace("nodeapp://", "", StringComparison.OrdinalIgnoreCase));
    }
}
