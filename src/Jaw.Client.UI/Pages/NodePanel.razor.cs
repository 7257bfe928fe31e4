/*
 * Lets a signed-in user pick a home node and register this device's account with it. On start it
 * reconnects to a saved home node, offers a Tor choice first, or gathers candidates from the node
 * that served the app and from a recommender; the user can also type an address. Every connect
 * path goes through ConnectAndRegisterAsync, which connects, may ask NodeTrustAdvisor about the
 * node, may check that the account is known, and then lets RegisterAsync register and save the
 * node. Each step records its outcome in private fields, and BuildRenderTree picks one view from
 * them by a fixed priority.
 */
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Pages;

/// <summary>Chooses a home node, either a recommended one or one typed by the user.</summary>
public class NodePanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Null until the recommender first reports; the choice view reads null as "nothing found yet"
    /// and shows a spinner.
    /// </summary>
    private IReadOnlyList<NodeRecommendation>? _recommendations;
    /// <summary>
    /// True only while FindNodesAsync is running; partial results are accepted only while it is
    /// set.
    /// </summary>
    private bool _finding;
    private ServingNode? _serving;
    /// <summary>
    /// The identity and self-description returned by the serving node; it stays null when there is
    /// no serving node, when a home node is saved, or when the serving node gives no answer.
    /// </summary>
    private (NodeId Node, NodeInfo Info)? _served;
    /// <summary>
    /// Resolved as optional services: both stay null when they are not registered, and every use
    /// checks for null or runs only when a view that needs them is showing.
    /// </summary>
    private NetworkPrivacy? _privacy;
    private OnionForwarding? _forwarding;
    /// <summary>
    /// The last direct connect attempt, captured with its arguments so AllowForwardingAsync can run
    /// it again once forwarding is allowed.
    /// </summary>
    private Func<Task>? _retry;
    /// <summary>
    /// Set when no home node is saved and Tor is available; while set, the node list and manual
    /// address form stay hidden until ChooseTorAsync runs.
    /// </summary>
    private bool _askTor;
    /// <summary>
    /// The remembered home node, loaded once at start; when set it is left out of the
    /// recommendation list and the choice view opens with a "couldn't reach" notice.
    /// </summary>
    private SavedHomeNode? _saved;
    private bool _reconnecting;
    private bool _unknownAccount;
    /// <summary>
    /// Set when building a registration plan throws because the account has no room for another
    /// device; while connected, it replaces every other view.
    /// </summary>
    private DeviceLimitException? _full;
    /// <summary>
    /// Read by RegisterAsync and passed on to the registration plan; ReplaceOldestAsync sets it
    /// only around a single call.
    /// </summary>
    private bool _replaceOldest;
    private bool _checkingTrust;
    /// <summary>
    /// The result of the last trust check; cleared at the start of each connect attempt and when
    /// the user trusts the node or chooses another.
    /// </summary>
    private NodeTrustReport? _trust;
    /// <summary>
    /// A status line shown under whichever view is active; cleared at the start of each connect
    /// attempt.
    /// </summary>
    private string? _message;
    /// <summary>
    /// The endpoint of the current attempt; RegisterAsync saves it as the home node address only
    /// after the node accepts the registration.
    /// </summary>
    private Uri? _endpoint;
    /// <summary>
    /// Used to resolve services that may not be registered, so a missing service yields null
    /// instead of an injection error.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;

    /// <summary>
    /// Runs a normal registration with the flag set, so the plan may drop the oldest device to make
    /// room for this one.
    /// </summary>
    private async Task ReplaceOldestAsync()
    {
        // Set before the await so RegisterAsync sees it; it is cleared once the call returns.
        _replaceOldest = true;
        await RegisterAsync();
        _replaceOldest = false;
    }
    [Inject] private NodeTrustAdvisor Trust { get; set; } = null!;

    [Inject] private HomeNodeMemory HomeNode { get; set; } = null!;
    [Inject] private AccountSession Account { get; set; } = null!;

    [Inject] private NodeRecommender Recommender { get; set; } = null!;

    [Inject] private NodeConnection Connection { get; set; } = null!;

    [Inject] private IdentityService Identity { get; set; } = null!;

    /// <summary>The address to connect to by default.</summary>
    private string _address = "localhost:5070";

    /// <summary>Whether the account is checked on the node before registering with it.</summary>
    [Parameter]
    public bool CheckAccountIsKnown { get; set; }

    /// <summary>
    /// Drives the disabled state of every Use and Connect button, so a second connect cannot start
    /// while one is in progress.
    /// </summary>
    private bool Busy => Connection.State == ConnectionState.Connecting;

    /// <summary>The recommendations other than the saved home node and the node this app came from.</summary>
    private IEnumerable<NodeRecommendation> Others =>
        (_recommendations ?? Array.Empty<NodeRecommendation>()).Where(
            r => (_saved is null || r.Record.Id != _saved.Node) && (_served is null || r.Record.Id != _served.Value.Node));

    /// <summary>
    /// Views are chosen in a fixed order: device limit, trust check, trust warning, unknown
    /// account, node change, reconnecting, connected, and the choice screen last. The first four
    /// need a live connection, so when the connection drops any leftover flags are ignored and the
    /// choice screen shows. Sequence numbers are constants that are unique across all the render
    /// methods, which is what lets Blazor diff the tree correctly.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var connected = Connection.State == ConnectionState.Connected;
        if (_full is { } full && connected)
        {
            RenderDeviceLimit(builder, full);
        }
        else if (_checkingTrust && connected)
        {
            RenderCheckingTrust(builder);
        }
        else if (_trust is { NeedsConfirmation: true } trust && connected)
        {
            RenderTrustWarning(builder, trust);
        }
        else if (_unknownAccount && connected)
        {
            RenderUnknownAccount(builder);
        }
        else if (Connection.NodeChanged is { } change && Connection.State == ConnectionState.Disconnected)
        {
            RenderNodeChange(builder, change);
        }
        else if (_reconnecting)
        {
            RenderReconnecting(builder);
        }
        else if (connected)
        {
            RenderConnected(builder);
        }
        else
        {
            RenderChoice(builder);
        }

        // Shown under any view, so a registration problem stays visible whichever state the page
        // ends up in.
        if (_message is not null)
        {
            builder.OpenElement(322, "p");
            builder.AddAttribute(323, "role", "status");
            builder.AddAttribute(324, "class", "notice");
            builder.AddAttribute(325, "style", "margin-top: 1rem");
            builder.AddContent(326, _message);
            builder.CloseElement();
        }

        builder.OpenElement(327, "p");
        builder.AddAttribute(328, "style", "margin-top: 1.2rem");
        builder.OpenElement(329, "button");
        builder.AddAttribute(330, "type", "button");
        builder.AddAttribute(331, "class", "ghost");
        // The sign-out button is rendered on every view, outside the state switch.
        builder.AddAttribute(332, "onclick", OnClick(Account.SignOutAsync));
        builder.AddContent(333, "Lock and sign out");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Two overloads, so both async handlers and plain callbacks such as DismissPending can be
    /// bound to a click; Create also re-renders this component after the handler runs.
    /// </summary>
    private EventCallback<MouseEventArgs> OnClick(Func<Task> handler) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    private EventCallback<MouseEventArgs> OnClick(Action handler) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    /// <summary>
    /// Shows the first entry in the exception's device list as the oldest device and offers to
    /// replace it or to sign out.
    /// </summary>
    private void RenderDeviceLimit(RenderTreeBuilder builder, DeviceLimitException full)
    {
        var oldest = full.Devices[0];
        builder.OpenElement(0, "h2");
        builder.AddContent(1, "Your account already has ");
        builder.AddContent(2, 4);
        builder.AddContent(3, " devices");
        builder.CloseElement();
        builder.AddMarkupContent(4, " ");
        builder.OpenElement(5, "p");
        builder.AddAttribute(6, "class", "muted");
        builder.AddMarkupContent(7, " To use this device, one has to go. The oldest was added ");
        // IssuedAt is read as Unix seconds and shown in the viewer's local time zone.
        builder.AddContent(8, DateTimeOffset.FromUnixTimeSeconds(oldest.IssuedAt).ToLocalTime().ToString("d MMM yyyy"));
        builder.AddMarkupContent(9, " (");
        builder.OpenElement(10, "code");
        builder.AddContent(11, oldest.DeviceKey.Fingerprint());
        builder.CloseElement();
        builder.AddMarkupContent(12, "). If you lost a device, that's probably the one. ");
        builder.CloseElement();
        builder.AddMarkupContent(13, " ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "row");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "onclick", OnClick(ReplaceOldestAsync));
        builder.AddContent(19, "Replace the oldest device");
        builder.CloseElement();
        builder.AddMarkupContent(20, " ");
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "class", "secondary");
        builder.AddAttribute(24, "onclick", OnClick(Account.SignOutAsync));
        builder.AddContent(25, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderCheckingTrust(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(26, "<h2>Checking this node</h2> ");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "row");
        builder.AddMarkupContent(29, "<span class=\"spinner\"></span> ");
        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "muted");
        builder.AddContent(32, "Asking other nodes about ");
        builder.OpenElement(33, "code");
        // Connection.Node is dereferenced without a check; this view is only chosen while the
        // state is Connected.
        builder.AddContent(34, Connection.Node!.Id.Key.Fingerprint());
        builder.CloseElement();
        builder.AddMarkupContent(35, "…");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderTrustWarning(RenderTreeBuilder builder, NodeTrustReport trust)
    {
        builder.AddMarkupContent(36, "<h2>Are you sure about this node?</h2> ");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "notice error");
        builder.AddAttribute(39, "style", "margin-bottom: 1rem");
        builder.OpenElement(40, "p");
        builder.AddAttribute(41, "style", "margin-top: 0");
        builder.AddMarkupContent(42, " You're about to make ");
        builder.OpenElement(43, "strong");
        // The endpoint comes from the current attempt, so this shows the address the user chose
        // and not one reported by the node.
        builder.AddContent(44, _endpoint?.Authority);
        builder.CloseElement();
        builder.AddContent(45, " (");
        builder.OpenElement(46, "code");
        builder.AddContent(47, Connection.Node!.Id.Key.Fingerprint());
        builder.CloseElement();
        builder.AddMarkupContent(48, ") your home node, but Jaw couldn't vouch for it: ");
        builder.CloseElement();
        builder.AddMarkupContent(49, " ");
        builder.OpenElement(50, "ul");
        // Each concern from the trust report becomes its own list item; they all share sequence
        // 51, which Blazor accepts inside a loop.
        foreach (var concern in trust.Concerns)
        {
            builder.OpenElement(51, "li");
            builder.AddContent(52, concern);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(53, " ");
        builder.AddMarkupContent(54,
            "<p> Your home node can't read your messages. But when you look someone up by <strong>@handle</strong>, it's " +
            "the node that answers, and a node that isn't part of the wider network could point you at the wrong person. " +
            "Only continue if you know who runs it, for example your own server or a private network. </p> ");
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "row");
        builder.AddAttribute(57, "style", "margin-top: 0.6rem");
        builder.OpenElement(58, "button");
        builder.AddAttribute(59, "type", "button");
        // Trusting skips the warning and goes on to the account check and registration; choosing
        // another disconnects.
        builder.AddAttribute(60, "onclick", OnClick(TrustAnywayAsync));
        builder.AddContent(61, "I trust this node");
        builder.CloseElement();
        builder.AddMarkupContent(62, " ");
        builder.OpenElement(63, "button");
        builder.AddAttribute(64, "type", "button");
        builder.AddAttribute(65, "class", "secondary");
        builder.AddAttribute(66, "onclick", OnClick(ChooseAnotherAsync));
        builder.AddContent(67, "Choose another node");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderUnknownAccount(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(68, "<h2>This node doesn't know your account</h2> ");
        builder.OpenElement(69, "p");
        builder.AddAttribute(70, "class", "muted");
        builder.AddMarkupContent(71, " Node ");
        builder.OpenElement(72, "code");
        builder.AddContent(73, Connection.Node!.Id.Key.Fingerprint());
        builder.CloseElement();
        builder.AddMarkupContent(74, " has no record of the account on this device (fingerprint ");
        builder.OpenElement(75, "code");
        // Shows the fingerprint of this device's user key next to the node's, so the user can
        // compare them.
        builder.AddContent(76, Identity.UserId.Key.Fingerprint());
        builder.CloseElement();
        builder.AddMarkupContent(77,
            "). That's normal if this is a new node for you, or if your node lost its data: your account is the key on " +
            "this device, not something a node holds. ");
        builder.CloseElement();
        builder.AddMarkupContent(78, " ");
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "row");
        builder.AddAttribute(81, "style", "margin-bottom: 0.8rem");
        builder.OpenElement(82, "button");
        builder.AddAttribute(83, "type", "button");
        builder.AddAttribute(84, "onclick", OnClick(ContinueAsync));
        builder.AddContent(85, "Continue with this account");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(86, " ");
        // Leaving this flow is handed to the RemoveAccount component; this panel only sets its
        // label.
        builder.OpenComponent<RemoveAccount>(87);
        builder.AddComponentParameter(88, "Label", "Start a new account instead");
        builder.CloseComponent();
    }

    private void RenderNodeChange(RenderTreeBuilder builder, NodeChange change)
    {
        builder.AddMarkupContent(89, "<h2>This isn't the node you connected to before</h2> ");
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "notice error");
        builder.AddAttribute(92, "style", "margin-bottom: 1rem");
        builder.OpenElement(93, "p");
        builder.AddAttribute(94, "style", "margin-top: 0");
        builder.OpenElement(95, "strong");
        // Expected is the key recorded for this address and Answered is the key that replied, so
        // the user sees both.
        builder.AddContent(96, change.Endpoint.Authority);
        builder.CloseElement();
        builder.AddContent(97, " was node ");
        builder.OpenElement(98, "code");
        builder.AddContent(99, change.Expected.Key.Fingerprint());
        builder.CloseElement();
        builder.AddMarkupContent(100, ", but now node ");
        builder.OpenElement(101, "code");
        builder.AddContent(102, change.Answered.Key.Fingerprint());
        builder.CloseElement();
        builder.AddMarkupContent(103, " answered there. Jaw stopped before going any further. ");
        builder.CloseElement();
        builder.AddMarkupContent(104, " ");
        builder.AddMarkupContent(105, "<p>This can happen when:</p> ");
        builder.AddMarkupContent(106,
            "<ul><li>the person who runs it reinstalled it and lost its key, or moved the address to a new server;</li> " +
            "<li>the address now belongs to someone else;</li> " +
            "<li>someone between you and the node is pretending to be it.</li></ul> ");
        builder.AddMarkupContent(107,
            "<p> Only continue if you know why it changed, for example the person who runs it told you. Your messages stay " +
            "end-to-end encrypted either way, but a node you don't trust could point you at the wrong person when you look " +
            "someone up. </p> ");
        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "row");
        builder.AddAttribute(110, "style", "margin-top: 0.6rem");
        builder.OpenElement(111, "button");
        builder.AddAttribute(112, "type", "button");
        builder.AddAttribute(113, "class", "secondary");
        // Refusing clears the change and keeps the user on the choice screen; connecting anyway
        // uses AcceptNodeChangeAsync and then runs the trust check.
        builder.AddAttribute(114, "onclick", OnClick(RefuseChangeAsync));
        builder.AddContent(115, "Don't connect");
        builder.CloseElement();
        builder.AddMarkupContent(116, " ");
        builder.OpenElement(117, "button");
        builder.AddAttribute(118, "type", "button");
        builder.AddAttribute(119, "onclick", OnClick(AcceptChangeAsync));
        builder.AddContent(120, "Connect anyway");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderReconnecting(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(121, "<h2>Connecting to your home node</h2> ");
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "row");
        builder.AddMarkupContent(124, "<span class=\"spinner\"></span> ");
        builder.OpenElement(125, "span");
        builder.AddAttribute(126, "class", "muted");
        // Only rendered while ReconnectAsync runs, which returns early without a saved node, so
        // _saved is set here.
        builder.AddContent(127, _saved!.Endpoint.Authority);
        builder.AddMarkupContent(128, " · ");
        builder.OpenElement(129, "code");
        builder.AddContent(130, _saved.Node.Key.Fingerprint());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderConnected(RenderTreeBuilder builder)
    {
        // The connected view repeats the intro, because nothing is registered until the user
        // confirms.
        builder.AddContent(131, Intro);
        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "class", "notice");
        builder.AddAttribute(134, "style", "margin-bottom: 1rem");
        builder.AddMarkupContent(135, " Connected to ");
        builder.OpenElement(136, "code");
        builder.AddContent(137, Connection.Node!.Id.Key.Fingerprint());
        builder.CloseElement();
        builder.AddMarkupContent(138, ". ");
        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "class", "row");
        builder.AddAttribute(141, "style", "margin-top: 0.6rem");
        builder.OpenElement(142, "button");
        builder.AddAttribute(143, "type", "button");
        builder.AddAttribute(144, "onclick", OnClick(RegisterAsync));
        builder.AddContent(145, "Make this my home node");
        builder.CloseElement();
        builder.AddMarkupContent(146, " ");
        builder.OpenElement(147, "button");
        builder.AddAttribute(148, "type", "button");
        builder.AddAttribute(149, "class", "secondary");
        // Cancel disconnects; the Changed event then re-renders the page into the choice view.
        builder.AddAttribute(150, "onclick", OnClick(Connection.DisconnectAsync));
        builder.AddContent(151, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the screen shown when not connected: a notice about the saved node or the intro, then
    /// the serving node, Tor question, recommendations, manual address form and any error or
    /// forwarding prompt.
    /// </summary>
    private void RenderChoice(RenderTreeBuilder builder)
    {
        if (_saved is not null)
        {
            builder.AddMarkupContent(152, "<h2>Couldn't reach your home node</h2> ");
            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "class", "notice error");
            builder.AddAttribute(155, "style", "margin-bottom: 1rem");
            builder.OpenElement(156, "code");
            builder.AddContent(157, _saved.Node.Key.Fingerprint());
            builder.CloseElement();
            builder.AddContent(158, " at ");
            builder.AddContent(159, _saved.Endpoint.Authority);
            builder.AddContent(160, " didn't answer");
            // Adds the connection's last error when there is one; otherwise the sentence ends with
            // a full stop.
            builder.AddContent(161, Connection.LastError is { } error ? ": " + error : ".");
            builder.AddMarkupContent(162, " ");
            builder.OpenElement(163, "div");
            builder.AddAttribute(164, "class", "row");
            builder.AddAttribute(165, "style", "margin-top: 0.6rem");
            builder.OpenElement(166, "button");
            builder.AddAttribute(167, "type", "button");
            builder.AddAttribute(168, "onclick", OnClick(ReconnectAsync));
            builder.AddContent(169, "Try again");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(170, " ");
            builder.AddMarkupContent(171, "<p class=\"muted\">Or use another node for now. Your account and contacts stay the same.</p>");
        }
        else
        {
            builder.AddContent(172, Intro);
        }

        // The serving node is only offered to someone without a saved home node, and not while the
        // Tor question is open.
        if (_served is { } served && _serving is not null && _saved is null && !_askTor)
        {
            RenderServing(builder, _serving, served.Node, served.Info);
        }

        // The && binds tighter than ||: the spinner shows when nothing has arrived yet, or while
        // the search is running with nothing left to list once the saved and served nodes are
        // removed.
        if (_askTor)
        {
            RenderTorQuestion(builder);
        }
        else if (_recommendations is null || _finding && !Others.Any())
        {
            builder.AddMarkupContent(216,
                "<div class=\"row\" style=\"margin-bottom: 1rem\"><span class=\"spinner\"></span> <span class=\"muted\">Finding nearby nodes…</span></div>");
        }
        else if (Others.Any())
        {
            RenderRecommendations(builder);
        }

        RenderManualAddress(builder);

        // A pending onion address takes the place of the plain error while disconnected; with a
        // saved node the error already appears in the notice above.
        if (_forwarding is { Pending: { } pending } forwarding && Connection.State == ConnectionState.Disconnected)
        {
            RenderForwarding(builder, forwarding, pending);
        }
        else if (Connection.LastError is not null && _saved is null)
        {
            builder.OpenElement(317, "p");
            builder.AddAttribute(318, "role", "alert");
            builder.AddAttribute(319, "class", "error notice");
            builder.AddAttribute(320, "style", "margin-top: 1rem");
            builder.AddContent(321, Connection.LastError);
            builder.CloseElement();
        }
    }

    private void RenderServing(RenderTreeBuilder builder, ServingNode serving, NodeId node, NodeInfo info)
    {
        // A node counts as full once its registered users reach its stated maximum, for example 50
        // of 50; Use is then disabled.
        var full = info.RegisteredUsers >= info.MaxUsers;
        builder.AddMarkupContent(173, "<h3>Where this app came from</h3> ");
        builder.OpenElement(174, "ul");
        builder.AddAttribute(175, "class", "node-list");
        builder.OpenElement(176, "li");
        builder.OpenElement(177, "div");
        builder.AddAttribute(178, "class", "node-meta");
        builder.OpenElement(179, "strong");
        // Falls back to the serving node's host when the node reports no name.
        builder.AddContent(180, string.IsNullOrEmpty(info.Name) ? serving.Root.Host : info.Name);
        builder.CloseElement();
        builder.AddMarkupContent(181, " · ");
        builder.OpenElement(182, "code");
        builder.AddContent(183, node.Key.Fingerprint());
        builder.CloseElement();
        builder.AddMarkupContent(184, " · ");
        builder.AddContent(185, info.RegisteredUsers);
        builder.AddContent(186, " / ");
        builder.AddContent(187, info.MaxUsers);
        builder.AddMarkupContent(188, " users ");
        if (full)
        {
            builder.AddMarkupContent(189, "<strong> · full</strong>");
        }
        // A description is only shown when it is 1 to 200 characters long and contains no control
        // characters.
        if (info.Description is { Length: > 0 and <= 200 } description && !description.Any(char.IsControl))
        {
            builder.OpenElement(190, "span");
            builder.AddAttribute(191, "class", "desc");
            builder.AddContent(192, description);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(193, " ");
        builder.OpenElement(194, "button");
        builder.AddAttribute(195, "type", "button");
        builder.AddAttribute(196, "disabled", Busy || full);
        builder.AddAttribute(197, "onclick", OnClick(UseServingAsync));
        builder.AddContent(198, "Use");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderTorQuestion(RenderTreeBuilder builder)
    {
        builder.OpenElement(199, "section");
        builder.AddAttribute(200, "class", "notice");
        builder.AddAttribute(201, "style", "margin-bottom: 1rem");
        builder.AddMarkupContent(202, "<h3>Connect through Tor?</h3> ");
        builder.AddMarkupContent(203,
            "<p class=\"muted\"> Tor hides your IP address from every node this app talks to, including the ones it asks " +
            "about themselves to recommend one. It's slower, and calls still go over the open internet (you're told before " +
            "each one). Onion nodes always use Tor. You can change this later in Settings → Tor. </p> ");
        builder.OpenElement(204, "div");
        builder.AddAttribute(205, "class", "row");
        builder.OpenElement(206, "button");
        builder.AddAttribute(207, "type", "button");
        // Both buttons store the choice through NetworkPrivacy and then start the same search;
        // _privacy is not null because the question is only asked when it reported Tor as
        // available.
        builder.AddAttribute(208, "onclick", OnClick(() => ChooseTorAsync(true)));
        builder.AddContent(209, "Connect through Tor");
        builder.CloseElement();
        builder.AddMarkupContent(210, " ");
        builder.OpenElement(211, "button");
        builder.AddAttribute(212, "type", "button");
        builder.AddAttribute(213, "class", "secondary");
        builder.AddAttribute(214, "onclick", OnClick(() => ChooseTorAsync(false)));
        builder.AddContent(215, "Connect directly");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderRecommendations(RenderTreeBuilder builder)
    {
        builder.OpenElement(217, "h3");
        builder.AddContent(218, _saved is null ? "Recommended" : "Other nodes");
        builder.CloseElement();
        builder.AddMarkupContent(219, " ");
        builder.OpenElement(220, "ul");
        builder.AddAttribute(221, "class", "node-list");
        // Only the first five of the filtered recommendations are listed, in the order the
        // recommender returned them.
        foreach (var r in Others.Take(5))
        {
            builder.OpenElement(222, "li");
            if (r.PictureAddress is { } picture)
            {
                builder.OpenElement(223, "img");
                builder.AddAttribute(224, "class", "node-picture");
                builder.AddAttribute(225, "src", picture);
                builder.AddAttribute(226, "alt");
                builder.AddAttribute(227, "width", "48");
                builder.AddAttribute(228, "height", "48");
                // The picture address comes from a node; with no-referrer the browser does not
                // send this page's address when fetching it.
                builder.AddAttribute(229, "referrerpolicy", "no-referrer");
                builder.AddAttribute(230, "loading", "lazy");
                builder.CloseElement();
            }
            builder.OpenElement(231, "div");
            builder.AddAttribute(232, "class", "node-meta");
            // Nodes reached through the serving node show only a name and key, since no ping or
            // self-reported figures are shown for them.
            if (r.ThroughServingNode)
            {
                builder.OpenElement(233, "strong");
                builder.AddContent(234, r.Name ?? "Onion node");
                builder.CloseElement();
                builder.AddMarkupContent(235, " · ");
                builder.OpenElement(236, "code");
                builder.AddContent(237, r.Record.Id.Key.Fingerprint());
                builder.CloseElement();
                builder.AddContent(238, "Only reachable through Tor: ");
                // Falls back to a generic phrase when no forwarding service is registered.
                builder.AddContent(239, _forwarding?.ServingNode.Host ?? "this app's node");
                builder.AddContent(240, " would pass your connection on.");
            }
            else
            {
                if (r.Name is { } name)
                {
                    builder.OpenElement(241, "strong");
                    builder.AddContent(242, name);
                    builder.CloseElement();
                    builder.AddMarkupContent(243, " · ");
                }
                builder.OpenElement(244, "strong");
                builder.AddContent(245, StandingLabel(r.Standing));
                builder.CloseElement();
                builder.AddMarkupContent(246, " · ");
                builder.OpenElement(247, "code");
                builder.AddContent(248, r.Record.Id.Key.Fingerprint());
                builder.CloseElement();
                // Ping is rounded to a whole number of milliseconds, for example 42.6 becomes 43.
                builder.AddContent(249, Math.Round(r.PingMs));
                builder.AddMarkupContent(250, " ms · ");
                builder.AddContent(251, r.Info.RegisteredUsers);
                builder.AddContent(252, " / ");
                builder.AddContent(253, r.Info.MaxUsers);
                builder.AddMarkupContent(254, " users · ");
                builder.AddContent(255, r.Info.ConnectedPeers);
                builder.AddMarkupContent(256, " peers · up ");
                builder.AddContent(257, FormatUptime(r.Info.UptimeSeconds));
                if (r.IsFull)
                {
                    builder.AddMarkupContent(258, "<strong> · full</strong>");
                }
            }
            builder.AddContent(259, NodeDetails(r));
            builder.CloseElement();
            builder.AddMarkupContent(260, " ");
            builder.OpenElement(261, "button");
            builder.AddAttribute(262, "type", "button");
            builder.AddAttribute(263, "disabled", Busy || r.IsFull);
            builder.AddAttribute(264, "onclick", OnClick(() => UseAsync(r)));
            builder.AddContent(265, "Use");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        // A list that is still growing gets a spinner under it, since partial results are shown
        // before every node has answered.
        if (_finding)
        {
            builder.AddMarkupContent(266,
                "<div class=\"row\"><span class=\"spinner\"></span> <span class=\"muted\">Still asking other nodes…</span></div>");
        }
        builder.AddMarkupContent(267,
            "<p><small>Well-established nodes (up a week or more, connected to several others) are listed first. Users, " +
            "peers and uptime are what each node says about itself; ping is measured by this app.</small></p>");
    }

    private void RenderManualAddress(RenderTreeBuilder builder)
    {
        builder.OpenElement(268, "details");
        // The form starts open when there are no other nodes to pick and is hidden while the Tor
        // question is showing.
        builder.AddAttribute(269, "open", !Others.Any());
        builder.AddAttribute(270, "hidden", _askTor);
        builder.AddMarkupContent(271, "<summary>Connect to a node by address</summary> ");
        builder.OpenElement(272, "form");
        builder.AddAttribute(273, "class", "row");
        // Submitting the form runs the manual connect, which parses the typed text first.
        builder.AddAttribute(274, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, ConnectManuallyAsync));
        builder.OpenElement(275, "input");
        builder.AddAttribute(276, "placeholder", "chat.example.org or localhost:5070");
        builder.AddAttribute(277, "value", BindConverter.FormatValue(_address));
        // Two-way binding by hand: the value is formatted from _address, the change event writes
        // the input back, and SetUpdatesAttributeName tells the renderer the browser updates value
        // itself.
        builder.AddAttribute(278, "onchange", EventCallback.Factory.CreateBinder(this, value => _address = value!, _address));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(279, " ");
        builder.OpenElement(280, "button");
        builder.AddAttribute(281, "type", "submit");
        builder.AddAttribute(282, "disabled", Busy);
        if (Busy)
        {
            builder.AddMarkupContent(283, "<span class=\"spinner\"></span>");
        }
        else
        {
            builder.AddMarkupContent(284, "<span>Connect</span>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderForwarding(RenderTreeBuilder builder, OnionForwarding forwarding, Uri pending)
    {
        // The host of the serving node is the one that would pass the connection on, and it is
        // named in the heading, the text and the button.
        var host = forwarding.ServingNode.Host;
        builder.OpenElement(285, "section");
        builder.AddAttribute(286, "class", "notice");
        builder.AddAttribute(287, "role", "alertdialog");
        builder.AddAttribute(288, "style", "margin-top: 1rem");
        builder.OpenElement(289, "h3");
        builder.AddContent(290, "Connect through ");
        builder.AddContent(291, host);
        builder.AddContent(292, "?");
        builder.CloseElement();
        builder.AddMarkupContent(293, " ");
        builder.OpenElement(294, "p");
        builder.AddMarkupContent(295, " This browser can't reach onion addresses itself. ");
        builder.OpenElement(296, "strong");
        builder.AddContent(297, host);
        builder.CloseElement();
        builder.AddMarkupContent(298, ", the node this app came from, can pass your connection on to ");
        builder.OpenElement(299, "code");
        builder.AddContent(300, pending.Host);
        builder.CloseElement();
        builder.AddMarkupContent(301,
            " through Tor. It can see that you use that node and when, and could interfere with your session, but it " +
            "can't read your messages. Tor Browser, or the Jaw app for Windows or Android, connect without a middleman. ");
        builder.CloseElement();
        builder.AddMarkupContent(302, " ");
        builder.OpenElement(303, "div");
        builder.AddAttribute(304, "class", "row");
        builder.OpenElement(305, "button");
        builder.AddAttribute(306, "type", "button");
        builder.AddAttribute(307, "disabled", Busy);
        // Allowing forwarding replays the last attempt through _retry; Cancel only clears the
        // pending request.
        builder.AddAttribute(308, "onclick", OnClick(AllowForwardingAsync));
        builder.AddContent(309, "Connect through ");
        builder.AddContent(310, host);
        builder.CloseElement();
        builder.AddMarkupContent(311, " ");
        builder.OpenElement(312, "button");
        builder.AddAttribute(313, "type", "button");
        builder.AddAttribute(314, "class", "secondary");
        builder.AddAttribute(315, "onclick", OnClick(forwarding.DismissPending));
        builder.AddContent(316, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes first so later connection events re-render the page, then returns early if a
    /// connection already exists or is under way, leaving the saved node and search untouched.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Connection.Changed += OnChanged;
        if (Connection.State != ConnectionState.Disconnected)
        {
            return;
        }

        _privacy = Services.GetService(typeof(NetworkPrivacy)) as NetworkPrivacy;
        _forwarding = Services.GetService(typeof(OnionForwarding)) as OnionForwarding;
        if (_forwarding is not null)
        {
            _forwarding.Changed += OnChanged;
        }
        if (_privacy is not null)
        {
            // Privacy settings are loaded before anything dials a node, so TorAvailable and the
            // stored choice are known.
            await _privacy.EnsureLoadedAsync();
        }
        _saved = await HomeNode.LoadAsync();
        if (_saved is not null)
        {
            await ReconnectAsync();
        }
        else if (_privacy is { TorAvailable: true })
        {
            // Offer Tor before the node list: every node this app learns by dialling clearnet sees its IP address
            // even when it never connects, and some of those describe themselves as onion addresses it could never
            // have learned any other way.
            _askTor = true;
            // Returning here postpones the serving node query and the search until ChooseTorAsync
            // runs.
            return;
        }
        // Checked again because a reconnect to the saved node may have succeeded; the search only
        // starts if the page is still disconnected.
        if (Connection.State == ConnectionState.Disconnected)
        {
            await AskServingNodeAsync();
            await FindNodesAsync();
        }
    }

    /// <summary>
    /// Clears the list and marks the search as running, so the spinner shows while the recommender
    /// works.
    /// </summary>
    private async Task FindNodesAsync()
    {
        _recommendations = null;
        _finding = true;
        StateHasChanged();
        try
        {
            // What others said they know is rendered as soon as it's there, not once every node's answer is in.
            _recommendations = await Recommender.RecommendAsync(partial => InvokeAsync(() =>
            {
                // Partial results are applied on the renderer's context through InvokeAsync; the
                // check on _finding makes a late partial arriving after the final result leave
                // that result alone.
                if (_finding)
                {
                    _recommendations = partial;
                    StateHasChanged();
                }
            }), CancellationToken.None);
        }
        finally
        {
            // The flag is cleared in finally so the spinner stops even if the recommender throws.
            _finding = false;
        }
        StateHasChanged();
    }

    /// <summary>Offers the wider network, through the node this client was served from, as an option.</summary>
    private async Task AskServingNodeAsync()
    {
        // Resolved on each call; the serving node is only queried when no home node is saved.
        _serving = Services.GetService(typeof(ServingNode)) as ServingNode;
        if (_serving is not null && _saved is null)
        {
            // The query gives up after ten seconds; the token source is disposed when the block
            // ends.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            _served = await _serving.AskAsync(timeout.Token);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Does nothing unless the serving node and its answer are both known; otherwise it connects to
    /// the serving node's client endpoint and expects its key.
    /// </summary>
    private Task UseServingAsync() =>
        _served is { } served && _serving is not null
            ? ConnectAndRegisterAsync(_serving.ClientEndpoint, served.Node)
            : Task.CompletedTask;

    private async Task ChooseTorAsync(bool tor)
    {
        // Saves the user's answer before any node is contacted, so the serving node query and the
        // search that follow use the chosen transport.
        await _privacy!.SetAlwaysTorAsync(tor);
        _askTor = false;
        StateHasChanged();
        await AskServingNodeAsync();
        await FindNodesAsync();
    }

    /// <summary>Connects to the home node remembered from before. If it can't be reached the choice is still offered:
    /// a node's address changes, its key doesn't, and using another one doesn't forget this one.</summary>
    private async Task ReconnectAsync()
    {
        if (_saved is null)
        {
            return;
        }
        // Drives the reconnecting view; it is reset in finally so a failed attempt falls back to
        // the choice screen.
        _reconnecting = true;
        StateHasChanged();
        try
        {
            // The saved node is connected without a trust check and with its saved key expected,
            // so a different key at the address leads to the node change view.
            await ConnectAndRegisterAsync(_saved.Endpoint, _saved.Node, checkTrust: false);
        }
        finally
        {
            _reconnecting = false;
        }
        // The search only runs when the reconnect failed and no list was gathered before.
        if (Connection.State == ConnectionState.Disconnected && _recommendations is null)
        {
            await FindNodesAsync();
        }
    }

    /// <summary>
    /// A recommendation is connected at its client endpoint with its record's key expected.
    /// </summary>
    private Task UseAsync(NodeRecommendation recommendation) =>
        ConnectAndRegisterAsync(recommendation.ClientEndpoint, recommendation.Record.Id);

    private async Task ConnectManuallyAsync()
    {
        _message = null;
        // Invalid text only sets a message; nothing is dialled.
        if (!NodeConnection.TryParseAddress(_address, out var endpoint))
        {
            _message = "That doesn't look like a node address.";
            return;
        }
        // A typed address has no known key, so whichever node answers is accepted and the trust
        // check decides.
        await ConnectAndRegisterAsync(endpoint, expectedNode: null);
    }

    private Task ConnectAndRegisterAsync(Uri endpoint, NodeId? expectedNode, bool checkTrust = true)
    {
        // Stored before connecting, so if the attempt stops on an onion address needing
        // forwarding, the same call can be repeated.
        _retry = () => ConnectAndRegisterAsync(endpoint, expectedNode, checkTrust);
        return ConnectAndRegisterAsync(endpoint, device => Connection.ConnectAsync(endpoint, device, expectedNode), checkTrust);
    }

    private async Task AllowForwardingAsync()
    {
        // _forwarding is not null here, because the forwarding prompt is only rendered when it is
        // set.
        await _forwarding!.AllowPendingAsync();
        if (_retry is not null)
        {
            await _retry();
        }
    }

    /// <summary>Connecting anyway to the node that now answers at the address.</summary>
    private async Task AcceptChangeAsync()
    {
        // Does nothing if the node change was cleared in the meantime.
        if (Connection.NodeChanged is { } change)
        {
            await ConnectAndRegisterAsync(
                change.Endpoint, device => Connection.AcceptNodeChangeAsync(device, CancellationToken.None), checkTrust: true);
        }
    }

    private async Task RefuseChangeAsync()
    {
        // Clears the node change so the page returns to the choice view; the search runs if no
        // list was gathered yet.
        Connection.DismissNodeChange();
        if (_recommendations is null)
        {
            await FindNodesAsync();
        }
    }

    /// <summary>
    /// Shared by every connect path. It resets the message, endpoint and trust result, stops when
    /// there is no device or the connect delegate returns false, and runs the trust check when
    /// asked to and a node answered. If the report needs confirmation it stops and the warning view
    /// takes over; otherwise it goes on to AfterTrustAsync.
    /// </summary>
    private async Task ConnectAndRegisterAsync(Uri endpoint, Func<LocalDevice, Task<bool>> connect, bool checkTrust)
    {
        _message = null;
        _endpoint = endpoint;
        _trust = null;
        if (Identity.Device is not { } device || !await connect(device))
        {
            return;
        }
        if (checkTrust && Connection.Node is { } node)
        {
            // Shows the checking view for the length of the assessment; finally clears the flag
            // even if the assessment throws.
            _checkingTrust = true;
            StateHasChanged();
            try
            {
                _trust = await Trust.AssessAsync(node.Id, endpoint, CancellationToken.None);
            }
            finally
            {
                _checkingTrust = false;
            }
            if (_trust.NeedsConfirmation)
            {
                // Shown instead of going on. Nothing is registered: the node can read nothing either way, but a node
                // that isn't part of the wider network can point someone at the wrong user when this one looks them
                // up by handle.
                return;
            }
        }
        await AfterTrustAsync();
    }

    /// <summary>Going ahead with the node despite what the check said, and keeping it as the home node.</summary>
    private async Task TrustAnywayAsync()
    {
        // Clearing the report hides the warning before going on, so the next render is not stuck
        // on it.
        _trust = null;
        await AfterTrustAsync();
    }

    private async Task ChooseAnotherAsync()
    {
        _trust = null;
        // Drops the connection to the doubted node; the list is reused when it was already found.
        await Connection.DisconnectAsync();
        if (_recommendations is null)
        {
            await FindNodesAsync();
        }
    }

    /// <summary>
    /// When CheckAccountIsKnown is set, a NotFound reply to looking up this device's user stops
    /// here and shows the unknown account view; any other status goes on to register.
    /// </summary>
    private async Task AfterTrustAsync()
    {
        if (Identity.Device is not { } device)
        {
            return;
        }
        if (CheckAccountIsKnown && (await Connection.LookupAsync(device.UserId)).Status == ClientStatus.NotFound)
        {
            _unknownAccount = true;
            return;
        }
        await RegisterAsync();
    }

    private async Task ContinueAsync()
    {
        // The user has chosen to go on, so the flag is cleared and the account is registered
        // without asking the node again.
        _unknownAccount = false;
        await RegisterAsync();
    }

    /// <summary>
    /// Needs both a device and a connected node. It builds the registration plan, records a device
    /// limit in _full, shows the plan's problem when it lacks a user or device list, and otherwise
    /// registers. The home node is saved only after the node accepts, so a failed registration
    /// leaves the saved node unchanged.
    /// </summary>
    private async Task RegisterAsync()
    {
        if (Identity.Device is not { } device || Connection.Node is not { } node)
        {
            return;
        }
        RegistrationPlan? plan;
        try
        {
            plan = await Registration.BuildAsync(Connection, device, node.Id, replaceOldest: _replaceOldest);
        }
        catch (DeviceLimitException full)
        {
            _full = full;
            return;
        }
        if (plan?.User is not { } user || plan.Devices is not { } devices)
        {
            _message = plan!.Problem;
            return;
        }
        // Cleared before registering, so a successful replacement leaves the device limit view.
        _full = null;
        var reply = await Connection.RegisterAsync(user, devices);
        if (!reply.Ok)
        {
            _message = reply.Message;
            return;
        }
        // _endpoint is set by ConnectAndRegisterAsync, so every path that ends here saves the
        // address the user actually connected to.
        if (_endpoint is not null)
        {
            await HomeNode.SaveAsync(_endpoint, node.Id);
        }
    }

    /// <summary>
    /// Static and shared by the connected and choice views; its sequence numbers sit above those in
    /// BuildRenderTree so the two do not clash.
    /// </summary>
    private static readonly RenderFragment Intro = builder =>
    {
        builder.AddMarkupContent(334, "<h2>Choose your home node</h2> ");
        builder.AddMarkupContent(335,
            "<p class=\"muted\"> Your home node holds your messages until your devices fetch them. It can't read them. " +
            "You can switch, or add more, later. </p> ");
    };

    /// <summary>
    /// Adds the description when present, a tag for how the node can be reached and each of its
    /// addresses, with each address repeated in a title for when it is cut short.
    /// </summary>
    private static RenderFragment NodeDetails(NodeRecommendation r) => builder =>
    {
        if (r.Description is { } description)
        {
            builder.OpenElement(337, "span");
            builder.AddAttribute(338, "class", "desc");
            builder.AddContent(339, description);
            builder.CloseElement();
        }
        builder.OpenElement(340, "span");
        builder.AddAttribute(341, "class", "node-reach");
        builder.OpenElement(342, "span");
        // The default reach value gives the class "reach-tag " with nothing added; any other value
        // adds "tor".
        builder.AddAttribute(343, "class", "reach-tag " + (r.Reach == default ? null : "tor"));
        builder.AddContent(344, ReachLabel(r.Reach));
        builder.CloseElement();
        foreach (var address in r.Addresses)
        {
            builder.OpenElement(345, "code");
            builder.AddAttribute(346, "class", "node-address");
            builder.AddAttribute(347, "title", address);
            builder.AddContent(348, address);
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>Labels a node by the kinds of address it exposes.</summary>
    private static string ReachLabel(NodeReach reach) => reach switch
    {
        NodeReach.OnionOnly => "Tor only",
        NodeReach.Both => "Clearnet and Tor",
        _ => "Clearnet",
    };

    /// <summary>How established a node is, as shown beside its key.</summary>
    private static string StandingLabel(NodeStanding standing) => standing switch
    {
        NodeStanding.WellEstablished => "Well established",
        NodeStanding.Established => "Established",
        _ => "New",
    };

    /// <summary>
    /// Integer division rounds down: 3599 s gives "59 min", 5400 s gives "1 h", and 90000 s gives
    /// "1 d".
    /// </summary>
    private static string FormatUptime(long seconds)
    {
        if (seconds < 3600)
        {
            return $"{seconds / 60} min";
        }
        if (seconds < 86400)
        {
            return $"{seconds / 3600} h";
        }
        return $"{seconds / 86400} d";
    }

    /// <summary>
    /// Events may fire outside the renderer's context, so the re-render goes through InvokeAsync;
    /// the returned task is not awaited.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removes both handlers so the connection and forwarding services stop calling StateHasChanged
    /// on a component that is gone.
    /// </summary>
    public void Dispose()
    {
        Connection.Changed -= OnChanged;
        if (_forwarding is not null)
        {
            _forwarding.Changed -= OnChanged;
        }
    }
}
