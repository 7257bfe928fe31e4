/*
 * Renders the account settings screen as a row of tab buttons followed by the panels of the chosen
 * tab, built by hand with a RenderTreeBuilder. On first load it looks up two optional services,
 * the call controls and the notification settings; when one is missing, its section is simply left
 * out of the General tab. The chosen tab is kept both in the instance and in a static field, so a
 * freshly created view opens on the tab last picked. Locking and handle changes are not done here
 * but passed up to the parent through its callbacks.
 */
using System.ComponentModel;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Jaw.Client.UI.Calls;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Client.UI.NodeApps;
using Jaw.Client.UI.Pages;

namespace Jaw.Client.UI.Shell;

/// <summary>Account controls: profile, handle, devices, and the privacy switches.</summary>
public class SettingsView : ComponentBase
{
    /// <summary>
    /// Notification settings service, null when none is registered; the four fields after it hold
    /// whether it is usable, its last known state, whether a change is in flight, and the last
    /// error text.
    /// </summary>
    private INotificationSettings? _notify;
    /// <summary>
    /// Set only when the service exists and reports itself available; it alone decides whether the
    /// Notifications section is drawn.
    /// </summary>
    private bool _notifyAvailable;
    private bool _notifyOn;
    /// <summary>
    /// Disables the checkbox for as long as ToggleNotificationsAsync is awaiting the service.
    /// </summary>
    private bool _notifyBusy;
    /// <summary>
    /// Null means no error paragraph is drawn.
    /// </summary>
    private string? _notifyError;

    /// <summary>The call controls, null where this device cannot make calls.</summary>
    private ISystemCalls? _systemCalls;

    // Which group of settings is showing. Remembered while the app runs, so opening Settings again returns here; it does not survive a restart.
    private Tab _tab = Remembered;

    /// <summary>
    /// Order here is the order of the tab bar; every Tab listed needs a case in the switch in
    /// BuildRenderTree, or choosing it shows the bar with nothing under it.
    /// </summary>
    private static readonly (Tab Tab, string Label)[] Tabs =
        [
            (Tab.Profile, "Profile"),
            (Tab.General, "General"),
            (Tab.Security, "Security"),
            (Tab.Node, "Home node"),
            (Tab.Developer, "Developer"),
        ];

    /// <summary>
    /// Static, so one value is shared by every SettingsView in the process; a tab click writes it
    /// together with _tab.
    /// </summary>
    private static Tab Remembered = Tab.Profile;

    /// <summary>
    /// Not raised here; handed unchanged to HandlePanel so a new handle reaches the parent
    /// directly.
    /// </summary>
    [Parameter] public EventCallback<string> HandleChanged { get; set; }

    /// <summary>
    /// Raised by the Lock button; this view does no locking of its own.
    /// </summary>
    [Parameter] public EventCallback OnLock { get; set; }

    /// <summary>
    /// Used with GetService, which returns null rather than throwing when a service is not
    /// registered; this is how optional features are detected.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private ProfileService Profiles { get; set; } = default!;
    [Inject] private AccountSession Account { get; set; } = default!;
    [Inject] private NodeConnection Connection { get; set; } = default!;
    [Inject] private IdentityService Identity { get; set; } = default!;

    /// <summary>The account's display name, with the fallback people read when there is none.</summary>
    private string MyName => Identity.UserId is { } id
        ? Profiles.NameOf(id, Identity.Device?.DisplayName is { Length: > 0 } set ? set : "(no display name)")
        : "";

    /// <summary>
    /// Runs once per instance, before the first full render completes; the General tab depends on
    /// the flags it sets.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The as-cast leaves the field null when the service is missing, which hides the Calls
        // section.
        _systemCalls = Services.GetService(typeof(ISystemCalls)) as ISystemCalls;
        _notify = Services.GetService(typeof(INotificationSettings)) as INotificationSettings;
        // IsAvailableAsync is only awaited when the service exists; if it reports false, _notifyOn
        // stays false and the section stays hidden.
        if (_notify != null && await _notify.IsAvailableAsync())
        {
            _notifyAvailable = true;
            _notifyOn = await _notify.IsEnabledAsync();
        }
    }

    /// <summary>
    /// Reads the state back after setting it rather than trusting the flip, so the checkbox shows
    /// what actually took effect when a change is refused. The result of SetEnabledAsync replaces
    /// any earlier error, so a null result clears the message.
    /// </summary>
    private async Task ToggleNotificationsAsync()
    {
        // Cannot be reached from the page without the service, since the checkbox is only drawn
        // when _notifyAvailable is set.
        if (_notify is null) return;
        // Blazor re-renders when the handler first yields at an await, so the disabled checkbox is
        // visible during the service calls.
        _notifyBusy = true;
        // The click already moved the box in the page; showing the asked-for state while the
        // change is in flight makes the state read back below a change the page applies.
        _notifyOn = !_notifyOn;
        _notifyError = await _notify.SetEnabledAsync(_notifyOn);
        // Example: the box was off, the click sets _notifyOn to true, SetEnabledAsync returns a
        // refusal message, IsEnabledAsync returns false, and the box is drawn unchecked with that
        // message under it.
        _notifyOn = await _notify.IsEnabledAsync();
        _notifyBusy = false;
    }

    /// <summary>
    /// Sequence numbers are fixed per source position and unique across this component's build,
    /// which lets the diff match elements between renders; inside the loop the same numbers repeat
    /// for each button, which Blazor allows.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "tabs settings-tabs");
        builder.AddAttribute(4, "role", "tablist");
        builder.AddAttribute(5, "aria-label", "Settings");
        // One button per entry in Tabs, in that order.
        foreach (var (tab, label) in Tabs)
        {
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "role", "tab");
            builder.AddAttribute(9, "aria-selected", _tab == tab);
            // A null class leaves the attribute off, so only the current tab carries "active".
            builder.AddAttribute(10, "class", _tab == tab ? "active" : null);
            // Each iteration captures its own tab value; the click sets both the current and the
            // remembered tab, and the callback triggers a re-render.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = Remembered = tab));
            builder.AddContent(12, label);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Only the chosen tab's components are in the tree, so switching tabs disposes the others
        // and recreates them, with fresh state, on return.
        switch (_tab)
        {
            case Tab.Profile:
                RenderProfile(builder);
                break;
            case Tab.General:
                RenderGeneral(builder);
                break;
            case Tab.Security:
                RenderSecurity(builder);
                break;
            case Tab.Node:
                RenderNode(builder);
                break;
            case Tab.Developer:
                // Developer tab has just these two panels and no section of its own.
                builder.OpenComponent<SignedFilesPanel>(155);
                builder.CloseComponent();
                builder.OpenComponent<AppScreenPreviewPanel>(157);
                builder.CloseComponent();
                break;
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Account summary, user id with fingerprint, profile editor and handle editor.
    /// </summary>
    private void RenderProfile(RenderTreeBuilder builder)
    {
        builder.OpenElement(13, "section");
        builder.AddMarkupContent(14, "<h3>Account</h3>");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "row");
        builder.AddAttribute(17, "style", "margin-bottom: 1rem");
        builder.OpenComponent<Avatar>(18);
        // MyName is recomputed for each use, here and again for the heading below.
        builder.AddComponentParameter(19, "User", Identity.UserId);
        builder.AddComponentParameter(20, "Name", MyName);
        builder.AddComponentParameter(21, "Size", 56);
        builder.CloseComponent();
        builder.OpenElement(23, "div");
        builder.OpenElement(24, "strong");
        builder.AddAttribute(25, "style", "font-size: 1.1rem");
        builder.AddContent(26, MyName);
        builder.CloseElement();
        builder.AddMarkupContent(27, "<br>");
        builder.AddMarkupContent(28, "<small>Display names aren't unique and aren't verified.</small>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(30, "dl");
        builder.AddMarkupContent(31, "<dt>User id</dt>");
        builder.OpenElement(32, "dd");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "copyable");
        builder.OpenElement(35, "code");
        builder.AddAttribute(36, "style", "user-select: all");
        builder.AddContent(37, Identity.UserId);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(39, "<small>Your account's public key. People can message you with it if you have no @handle.</small>");
        builder.CloseElement();
        builder.AddMarkupContent(41, "<dt>Fingerprint</dt>");
        builder.OpenElement(42, "dd");
        builder.OpenElement(43, "code");
        // Fingerprint of the user id's key, shown so two people can compare it aloud.
        builder.AddContent(44, Identity.UserId.Key.Fingerprint());
        builder.CloseElement();
        builder.AddMarkupContent(45, "<br>");
        builder.AddMarkupContent(46, "<small>Read it to someone in person to prove this is really you.</small>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<ProfilePanel>(47);
        builder.CloseComponent();

        builder.OpenElement(48, "section");
        builder.AddMarkupContent(49, "<h3>@handle</h3>");
        builder.OpenComponent<HandlePanel>(50);
        // Passes the parent's callback through, so HandlePanel reports the new handle straight to
        // whoever hosts this view.
        builder.AddComponentParameter(51, "HandleChanged", EventCallback.Factory.Create<string>(this, HandleChanged));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Sections for optional services first, then four panels that are always drawn.
    /// </summary>
    private void RenderGeneral(RenderTreeBuilder builder)
    {
        if (_notifyAvailable)
        {
            builder.OpenElement(52, "section");
            builder.AddMarkupContent(53, "<h3>Notifications</h3>");
            builder.OpenElement(54, "label");
            builder.AddAttribute(55, "class", "check");
            builder.OpenElement(56, "input");
            builder.AddAttribute(57, "type", "checkbox");
            builder.AddAttribute(58, "checked", _notifyOn);
            builder.AddAttribute(59, "disabled", _notifyBusy);
            // The change event's value is ignored; the handler flips _notifyOn itself and then
            // reads the real state back.
            builder.AddAttribute(60, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleNotificationsAsync));
            builder.CloseElement();
            builder.AddMarkupContent(61, " ");
            builder.AddMarkupContent(62, "<span>Show a notification for new messages while Jaw is in the background <small class=\"muted\">Only who sent it and where; never the message itself.</small></span>");
            builder.CloseElement();
            // Shows the text returned by the last SetEnabledAsync call; a successful call returns
            // null and removes it.
            if (_notifyError != null)
            {
                builder.OpenElement(63, "p");
                builder.AddAttribute(64, "role", "alert");
                builder.AddAttribute(65, "class", "error");
                builder.AddContent(66, _notifyError);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Drawn only when ISystemCalls was found; the pattern binds it to a local for the lambdas
        // below.
        if (_systemCalls is { } calls)
        {
            builder.OpenElement(67, "section");
            builder.AddMarkupContent(68, "<h3>Calls</h3>");
            builder.OpenElement(69, "label");
            builder.AddAttribute(70, "class", "check");
            builder.OpenElement(71, "input");
            builder.AddAttribute(72, "type", "checkbox");
            builder.AddAttribute(73, "checked", calls.Enabled);
            // Unlike notifications, the checkbox value is written straight into Enabled with no
            // read-back; the cast relies on a checkbox change carrying a bool.
            builder.AddAttribute(74, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => calls.Enabled = (bool)e.Value!));
            builder.CloseElement();
            builder.AddMarkupContent(75, " ");
            builder.OpenElement(76, "span");
            // Label and description text both come from the calls service.
            builder.AddContent(77, calls.Label);
            builder.AddContent(78, " ");
            builder.OpenElement(79, "small");
            builder.AddAttribute(80, "class", "muted");
            builder.AddContent(81, calls.Description);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<AudioSettingsPanel>(82);
        builder.CloseComponent();
        builder.OpenComponent<LinkPreviewSettingsPanel>(83);
        builder.CloseComponent();
        builder.OpenComponent<UpdatePanel>(84);
        builder.CloseComponent();
        builder.OpenComponent<TorSettingsPanel>(86);
        builder.CloseComponent();
    }

    /// <summary>
    /// Devices list, then the lock button, account removal and the panic passphrase panel.
    /// </summary>
    private void RenderSecurity(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DevicesPanel>(87);
        builder.CloseComponent();

        builder.OpenElement(89, "section");
        builder.AddMarkupContent(90, "<h3>Security</h3>");
        if (Identity.StorageIsPersistent == false)
        {
            builder.AddMarkupContent(91, "<p class=\"notice\">This browser may delete stored data when space runs low. Keep your recovery phrase safe.</p>");
        }
        builder.AddMarkupContent(92, "<p class=\"muted\">Locking forgets your keys in memory; you'll need your passphrase to get back in.</p>");
        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "row");
        builder.AddAttribute(95, "style", "flex-wrap: wrap; align-items: flex-start");
        builder.OpenElement(96, "button");
        builder.AddAttribute(97, "type", "button");
        builder.AddAttribute(98, "class", "danger");
        // The button only raises OnLock; what locking does is up to the parent.
        builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnLock));
        builder.AddContent(100, "Lock Jaw");
        builder.CloseElement();
        builder.OpenComponent<RemoveAccount>(102);
        builder.AddComponentParameter(103, "Primary", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenComponent<PanicPassphrasePanel>(105);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Facts about the connected node, the button to leave it, then the node panels.
    /// </summary>
    private void RenderNode(RenderTreeBuilder builder)
    {
        builder.OpenElement(106, "section");
        builder.AddMarkupContent(107, "<h3>Home node</h3>");
        builder.OpenElement(108, "dl");
        // Name row only when a node is connected and its profile has a non-empty name; the Length
        // pattern also fails for a null name.
        if (Connection.Node?.Id is { } nodeId && Profiles.Node(nodeId) is { Name.Length: > 0 } profile)
        {
            builder.AddMarkupContent(109, "<dt>Name</dt>");
            builder.OpenElement(110, "dd");
            builder.AddAttribute(111, "class", "row");
            if (Profiles.NodePictureUrl(nodeId) is { } picture)
            {
                builder.OpenElement(112, "img");
                builder.AddAttribute(113, "class", "node-picture");
                builder.AddAttribute(114, "src", picture);
                // A name-only attribute renders as an empty alt, marking the picture as decorative
                // next to the node's name.
                builder.AddAttribute(115, "alt");
                builder.AddAttribute(116, "width", "48");
                builder.AddAttribute(117, "height", "48");
                builder.CloseElement();
            }
            builder.OpenElement(118, "span");
            builder.OpenElement(119, "strong");
            builder.AddContent(120, profile.Name);
            builder.CloseElement();
            if (profile.Description.Length > 0)
            {
                builder.AddMarkupContent(121, "<br>");
                builder.OpenElement(122, "small");
                builder.AddAttribute(123, "class", "muted");
                builder.AddContent(124, profile.Description);
                builder.CloseElement();
            }
            builder.AddMarkupContent(125, "<br>");
            builder.AddMarkupContent(126, "<small class=\"muted\">Chosen by the node's owners; not verified.</small>");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.AddMarkupContent(127, "<dt>Node</dt>");
        builder.OpenElement(128, "dd");
        builder.OpenElement(129, "code");
        // Falls back to "none" when there is no connected node.
        builder.AddContent(130, Connection.Node?.Id.Key.Fingerprint() ?? "none");
        builder.CloseElement();
        builder.AddContent(131, " ");
        builder.AddMarkupContent(132, "<small>(compare it with the operator's if you want to be sure)</small>");
        builder.CloseElement();
        builder.AddMarkupContent(134, "<dt>Status</dt>");
        builder.OpenElement(135, "dd");
        // Registered gets a readable phrase; any other state shows its enum name as is.
        builder.AddContent(136, Connection.State == ConnectionState.Registered ? "Connected · this is your home node" : Connection.State.ToString());
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(138, "button");
        builder.AddAttribute(139, "type", "button");
        builder.AddAttribute(140, "class", "secondary");
        // The method group becomes the callback, so the click starts the account's node change and
        // Blazor re-renders when it finishes.
        builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Account.ChooseAnotherNodeAsync));
        builder.AddContent(142, "Disconnect and choose another node");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<NodeProfilePanel>(144);
        builder.CloseComponent();
        builder.OpenComponent<NodeSettingsPanel>(146);
        builder.CloseComponent();
        builder.OpenComponent<MailboxSettingsPanel>(148);
        builder.CloseComponent();
        builder.OpenComponent<VoiceSettingsPanel>(150);
        builder.CloseComponent();
        builder.OpenComponent<NodeAppsPanel>(152);
        builder.CloseComponent();
        builder.OpenComponent<SetupFilesPanel>(154);
        builder.CloseComponent();
    }

    /// <summary>
    /// Values are kept in Remembered between views, so they only need to live as long as the
    /// process.
    /// </summary>
    private enum Tab
    {
        Profile,
        General,
        Security,
        Node,
        Developer,
    }
}
