/*
 * Shows the approval step for putting a bot in a room, or for giving a bot already in the room
 * more permissions. It renders the bot's header and, when no room is passed in, a picker of
 * eligible rooms. Once a target room's state resolves, it lists each requested permission as a
 * checkbox that is enabled only when BotApproval.Grantable includes that flag. The checked set
 * lives in _granted: OnParametersSet seeds it, Toggle edits it, and ApproveAsync sends it to
 * Rooms.ApproveBotAsync. OnDone fires after a successful approval or on cancel, and cancelling
 * also dismisses a bot that has already joined.
 */
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Core.Bots;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// Approving a bot into a room. This shows the bot itself (developer named, identity to
/// compare against the one its developer publishes), what it can read in the room, and each
/// requested permission, with a plain reason beside the checkbox when this user can't grant
/// it. Used both from bot discovery (add this bot somewhere) and, with <see cref="Room"/> set,
/// for a bot already in a room that asks for more.
/// </summary>
public class BotApprovalPanel : ComponentBase
{
    /// <summary>
    /// Required: every render reads its Id, Name, Developer, Description, Commands and
    /// RequestedPermissions without a null check.
    /// </summary>
    [Parameter, EditorRequired] public BotProfile Bot { get; set; } = null!;

    /// <summary>
    /// The room, when approving for a bot already asking in one. When null the panel lets the
    /// user choose the room.
    /// </summary>
    [Parameter] public SealedObjectId? Room { get; set; }

    /// <summary>Raised when the bot was approved or the panel was cancelled.</summary>
    [Parameter] public EventCallback OnDone { get; set; }

    [Inject] private IdentityService Identity { get; set; } = null!;
    [Inject] private RoomService Rooms { get; set; } = null!;

    /// <summary>
    /// Holds the permission flags currently ticked. It starts as the bot's whole requested set and
    /// is what ApproveAsync passes to Rooms.ApproveBotAsync.
    /// </summary>
    private RoomPermissions _granted;
    /// <summary>
    /// A nullable value tuple, so Equals compares the bot id and the requested flags by value.
    /// </summary>
    private (UserId Bot, RoomPermissions Requested)? _grantedFor;   // the request _granted was last reset from
    /// <summary>
    /// Holds the value of the selected option, which is a room id as text; an empty string means no
    /// room is chosen yet.
    /// </summary>
    private string _roomText = "";     // the picker, when no room was given
    private string? _error;
    private bool _busy;

    private UserId Me => Identity.UserId;

    /// <summary>The rooms this user could add a bot to: a member, and allowed to say who joins.</summary>
    private IEnumerable<RoomEntry> EligibleRooms =>
        Rooms.Rooms.Where(r => r.State is { } state && state.IsMember(Me)
                               && !state.IsMember(Bot.Id) && BotApproval.CanApprove(state, Me, Bot.Id))
             .OrderBy(r => r.State.Name, StringComparer.CurrentCulture);

    /// <summary>
    /// A Room parameter always wins over the picker. Otherwise the picker text is parsed again on
    /// every read, and empty text gives null.
    /// </summary>
    private SealedObjectId? TargetRoom => Room ?? (_roomText.Length > 0 ? SealedObjectId.Parse(_roomText) : null);
    /// <summary>
    /// Null when there is no target room, when Rooms.Get finds no entry, or when the entry has no
    /// state; the permission list and the primary button depend on this.
    /// </summary>
    private RoomState? TargetState => TargetRoom is { } id ? Rooms.Get(id)?.State : null;
    /// <summary>
    /// True only when the target room already counts the bot as a member. It switches the heading,
    /// both button labels and what CancelAsync does, and it is false while no room resolves.
    /// </summary>
    private bool Joined => TargetState?.IsMember(Bot.Id) ?? false;

    /// <summary>
    /// Blazor calls this each time the parent passes parameters, not only on first render.
    /// _granted is reset to the full requested set only when the bot or its request changes.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Builds the key that decides whether the ticks must be reset.
        var request = (Bot.Id, Bot.RequestedPermissions);
        // A parent re-render with the same bot and the same request returns here, so the user's
        // unticked boxes survive. A new bot, or the same bot asking for a different set, falls
        // through and resets them.
        if (_grantedFor is { } last && last.Equals(request)) { return; }
        _grantedFor = request;
        _granted = Bot.RequestedPermissions;
    }

    /// <summary>
    /// Sequence numbers are fixed literals in source order, as Blazor's diffing expects; keep them
    /// constant for each call site when editing, and don't compute them at run time.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "bot-approval");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "row");
        builder.AddAttribute(4, "style", "align-items: flex-start");
        builder.OpenComponent<Avatar>(5);
        builder.AddComponentParameter(6, nameof(Avatar.User), Bot.Id);
        builder.AddComponentParameter(7, nameof(Avatar.Name), Bot.Name);
        builder.AddComponentParameter(8, nameof(Avatar.Size), 48);
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\n        ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "style", "flex: 1; min-width: 0");
        builder.OpenElement(12, "h3");
        builder.AddAttribute(13, "style", "margin: 0");
        // A bot already in the room is asking for more, so the heading reflects that instead of
        // offering to add it.
        builder.AddContent(14, Joined ? $"{Bot.Name} wants more permissions" : $"Add {Bot.Name}?");
        builder.AddContent(15, " ");
        builder.AddMarkupContent(16, "<span class=\"bot-tag\">BOT</span>");
        builder.CloseElement();
        // The "by" line is left out entirely for a bot with an empty developer name.
        if (Bot.Developer.Length > 0)
        {
            builder.OpenElement(17, "small");
            builder.AddAttribute(18, "class", "muted");
            builder.AddContent(19, "by ");
            builder.AddContent(20, Bot.Developer);
            builder.AddMarkupContent(21, " · ");
            builder.CloseElement();
        }

        builder.OpenElement(22, "small");
        builder.AddAttribute(23, "class", "mono");
        builder.AddAttribute(24, "title", "The bot's account id: compare it with what its developer publishes");
        // Shows the fingerprint of the bot's key, the value the tooltip asks the user to compare
        // with the developer's published one.
        builder.AddContent(25, Bot.Id.Key.Fingerprint());
        builder.CloseElement();
        if (Bot.Description.Length > 0)
        {
            builder.OpenElement(26, "p");
            builder.AddAttribute(27, "style", "margin: 0.3rem 0 0");
            builder.OpenElement(28, "small");
            builder.AddContent(29, Bot.Description);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // The picker appears only in the discovery flow; with Room set, the room is fixed.
        if (Room == null)
        {
            builder.OpenElement(30, "label");
            builder.AddAttribute(31, "style", "display: block; margin-top: 0.8rem");
            builder.AddMarkupContent(32, "\n            Room\n            ");
            builder.OpenElement(33, "select");
            // Hand-written two-way binding: the current value goes out here, the binder below
            // writes the chosen option back into _roomText, and SetUpdatesAttributeName tells the
            // renderer that the change event updates the DOM "value" itself.
            builder.AddAttribute(34, "value", BindConverter.FormatValue(_roomText));
            builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, value => _roomText = value, _roomText));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(36, "option");
            builder.AddAttribute(37, "value");
            builder.AddMarkupContent(38, "Choose a room…");
            builder.CloseElement();
            foreach (var entry in EligibleRooms)
            {
                builder.OpenElement(39, "option");
                // The option value is the room id's text form, which TargetRoom later reads back
                // through SealedObjectId.Parse.
                builder.AddAttribute(40, "value", entry.Id);
                builder.AddContent(41, entry.State.Name);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            // Enumerates the eligible-room query a second time. When no room qualifies, the user
            // sees which permissions they would need.
            if (!EligibleRooms.Any())
            {
                builder.AddMarkupContent(42, "<p class=\"muted\"><small>You can add bots to rooms where you have the Manage roles and Invite permissions.</small></p>");
            }
        }

        // Nothing about permissions is shown until a room resolves, because grantability and read
        // access both depend on that room's state.
        if (TargetState is { } state)
        {
            builder.AddMarkupContent(43, "<h4 style=\"margin: 0.9rem 0 0.3rem\">It asks to:</h4>");
            // With nothing requested, the note is shown and the list below renders empty, since
            // Flags yields no flags for None.
            if (Bot.RequestedPermissions == RoomPermissions.None)
            {
                builder.AddMarkupContent(44, "<p class=\"muted\"><small>Nothing beyond what every member can do.</small></p>");
            }

            builder.OpenElement(45, "ul");
            builder.AddAttribute(46, "class", "plain");
            // Gives one row per single requested flag, never for combined values.
            foreach (var flag in Flags(Bot.RequestedPermissions))
            {
                // Asks BotApproval what this user may grant in this room and keeps only the
                // current flag's bit.
                var grantable = (BotApproval.Grantable(state, Me, Bot) & flag) != 0;
                builder.OpenElement(47, "li");
                builder.OpenElement(48, "label");
                builder.OpenElement(49, "input");
                builder.AddAttribute(50, "type", "checkbox");
                // A flag the user can't grant always shows unticked, even when _granted still
                // holds it.
                builder.AddAttribute(51, "checked", grantable && _granted.HasFlag(flag));
                builder.AddAttribute(52, "disabled", !grantable);
                // A checkbox change carries a bool value, so "e.Value is true" is false both on
                // untick and on any other value.
                builder.AddAttribute(53, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(flag, e.Value is true)));
                builder.CloseElement();
                builder.AddMarkupContent(54, "\n                        ");
                // Uses the first phrase PermissionWords gives for the flag, falling back to the
                // enum name when the list is empty.
                builder.AddContent(55, PermissionWords.Describe(flag) is { Count: >= 1 } words ? words[0] : flag.ToString());
                if (!grantable)
                {
                    builder.AddMarkupContent(56, "<small class=\"muted\"> (you can't grant this)</small>");
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(57, "\n        ");
            builder.OpenElement(58, "p");
            builder.AddAttribute(59, "class", "notice");
            builder.AddAttribute(60, "style", "margin: 0.6rem 0");
            builder.OpenElement(61, "small");
            // The read-access sentence comes from BotApproval and depends on this room's state.
            builder.AddContent(62, BotApproval.ReadAccess(state));
            builder.AddContent(63, " Bots run on their developer's machine, not on your node.");
            builder.CloseElement();
            builder.CloseElement();
            if (Bot.Commands.Count > 0)
            {
                builder.OpenElement(64, "p");
                builder.AddAttribute(65, "class", "muted");
                builder.AddAttribute(66, "style", "margin: 0 0 0.6rem");
                builder.OpenElement(67, "small");
                builder.AddContent(68, "Commands: ");
                builder.AddContent(69, string.Join(" ", Bot.Commands.Select(c => "/" + c.Name)));
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "row");
        builder.OpenElement(72, "button");
        builder.AddAttribute(73, "type", "button");
        // Disabled while a request is in flight, which blocks double submission, and while no room
        // is chosen.
        builder.AddAttribute(74, "disabled", _busy || TargetState == null);
        builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApproveAsync));
        // Shows "…" while busy, "Approve" for a bot already in the room, and "Add bot" otherwise.
        builder.AddContent(76, _busy ? "…" : Joined ? "Approve" : "Add bot");
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n        ");
        builder.OpenElement(78, "button");
        builder.AddAttribute(79, "type", "button");
        builder.AddAttribute(80, "class", "secondary");
        builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        builder.AddContent(82, Joined ? "Not now" : "Cancel");
        builder.CloseElement();
        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(83, "p");
            builder.AddAttribute(84, "role", "alert");
            builder.AddAttribute(85, "class", "error notice");
            builder.AddAttribute(86, "style", "margin-top: 0.6rem");
            builder.AddContent(87, _error);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Keeps the enum values that hold exactly one bit and are set in permissions, skipping None,
    /// Default and All by name. For example, a request with bits 1 and 4 set yields those two
    /// flags. Enum.GetValues returns them in ascending value order, which fixes the list order.
    /// </summary>
    private static IEnumerable<RoomPermissions> Flags(RoomPermissions permissions) =>
        Enum.GetValues<RoomPermissions>().Where(f => f is not (RoomPermissions.None or RoomPermissions.Default or RoomPermissions.All) &&
                                                    System.Numerics.BitOperations.PopCount((uint)f) == 1 &&
                                                    (permissions & f) != 0);

    /// <summary>
    /// Ticking ORs the flag in, and unticking clears its bit with AND NOT; other flags are left as
    /// they are.
    /// </summary>
    private void Toggle(RoomPermissions flag, bool on) =>
        _granted = on ? _granted | flag : _granted & ~flag;

    private async Task ApproveAsync()
    {
        // With no room chosen the click does nothing; the button is normally disabled in that
        // state anyway.
        if (TargetRoom is not { } room) { return; }
        // Clearing the old error before the await lets the render at the first await show "…" with
        // no stale alert.
        _busy = true; _error = null;
        // A null result means success, and a string is the message to show. The finally clears
        // _busy even if the call throws, though the exception still propagates.
        try { _error = await Rooms.ApproveBotAsync(room, Bot, _granted); }
        finally { _busy = false; }
        // The panel closes only on success; on failure it stays open with the alert, so the user
        // can retry.
        if (_error == null) { await OnDone.InvokeAsync(); }
    }

    /// <summary>
    /// Backing out of a bot that has already joined the room takes it back out.
    /// </summary>
    private async Task CancelAsync()
    {
        // A bot that is not yet a member only closes the panel; one that already joined is removed
        // from the room first.
        if (TargetRoom is { } room && Joined)
        {
            Rooms.DismissBot(room, Bot.Id);
        }
        await OnDone.InvokeAsync();
    }
}
