/*
 * Renders a floating profile card for one user as a hand-built Blazor render tree, mixing profile,
 * room and presence data held locally with records fetched from the user's node. When the User
 * parameter changes, OnParametersSetAsync clears the per-user fields and runs four lookups in
 * parallel: records, handle, last seen and promoted room. Each lookup captures the user it started
 * for, drops its result if User has moved on, and calls StateHasChanged itself, so parts of the
 * card fill in as they arrive. Profile change notifications, subscribed on init and removed in
 * Dispose, rerender and recheck the promoted room. Most actions go to the parent through event
 * callbacks; following, joining the promoted room and copying the id are handled here and reported
 * inline.
 */
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Client.UI.Timelines;
using Jaw.Core.Identity;
using Jaw.Core.Naming;
using Jaw.Core.Objects;
using Jaw.Core.Profiles;
using Jaw.Core.Protocol;
using Jaw.Core.Rooms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Shell;

/// <summary>Who someone is, one click away: picture, name, bio, links, presence, rooms, identity, actions.
/// A full profile lives on its own page; this is the quick version, for seeing somebody inside whatever
/// you're doing. Names you've learned locally are used directly; the handle, home nodes, devices and
/// when they were last seen are asked of their node.</summary>
public class ProfileCard : ComponentBase, IDisposable
{
    /// <summary>
    /// Caps the shared-rooms list. With 11 shared rooms, the first 8 become buttons and a trailing
    /// "and 3 more" line covers the rest.
    /// </summary>
    const int MaxRoomsShown = 8;

    /// <summary>
    /// The person shown. Setting a different value resets the card and starts fresh lookups;
    /// setting the same value again refetches nothing.
    /// </summary>
    [Parameter, EditorRequired] public UserId User { get; set; }
    /// <summary>The room the card was opened from, if any, so its roles can be shown for this person there.</summary>
    [Parameter] public SealedObjectId Room { get; set; }
    /// <summary>
    /// Screen position, written into CSS custom properties by Position and rounded to whole pixels.
    /// </summary>
    [Parameter] public double X { get; set; }
    [Parameter] public double Y { get; set; }
    /// <summary>
    /// Raised by both the backdrop and the close button. The card never hides itself, so the parent
    /// must act on this.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Receives the shown user; the card opens no conversation itself.
    /// </summary>
    [Parameter] public EventCallback<UserId> OnMessage { get; set; }
    /// <summary>
    /// Raised with a shared room's id, or with the promoted room's id once it has been joined.
    /// </summary>
    [Parameter] public EventCallback<SealedObjectId> OnOpenRoom { get; set; }
    /// <summary>
    /// Raised by the Posts / Your posts buttons, which appear only when a timeline service is
    /// available.
    /// </summary>
    [Parameter] public EventCallback<UserId> OnShowTimeline { get; set; }

    /// <summary>
    /// Resolved optionally through the service provider instead of [Inject], so the card still
    /// renders when no TimelineService is registered. A null result hides the follow and posts
    /// buttons.
    /// </summary>
    TimelineService Timelines => Services.GetService(typeof(TimelineService)) as TimelineService;

    /// <summary>
    /// The follow argument is the state wanted, worked out at render time as the opposite of what
    /// was shown. _following stays true across the await so the button renders disabled and can't
    /// be pressed twice. A non-null result is shown as an error under the actions.
    /// </summary>
    async Task FollowAsync(TimelineService timelines, bool follow)
    {
        _following = true;
        _followError = await timelines.FollowAsync(User, follow);
        _following = false;
    }

    bool _following;
    string _followError;

    [Inject] private IServiceProvider Services { get; set; }
    [Inject] private IdentityService Identity { get; set; }
    [Inject] private RoomService Rooms { get; set; }
    [Inject] private ProfileService Profiles { get; set; }
    [Inject] private NodeConnection Connection { get; set; }

    /// <summary>
    /// The user the fields below were loaded for. OnParametersSetAsync compares against it, so a
    /// parameter update that only moves the card (X, Y) refetches nothing.
    /// </summary>
    UserId _loadedFor;
    /// <summary>
    /// True while the current user's lookups run. It is how a null _devices renders as "Looking
    /// them up…" instead of "Not known".
    /// </summary>
    bool _loading;
    string _handle;
    /// <summary>
    /// Starts empty rather than null, so the render can test Count directly.
    /// </summary>
    IReadOnlyList<NodeId> _homeNodes = Array.Empty<NodeId>();
    /// <summary>
    /// Three states: null means unknown (still loading, or the node gave no list), empty means no
    /// devices linked, and otherwise the certificates to list.
    /// </summary>
    IReadOnlyList<DeviceCertificate> _devices;
    /// <summary>
    /// Set from the node reply when it offered an older device list than one already seen; it only
    /// adds a notice under the list.
    /// </summary>
    bool _staleDevices;
    long? _lastSeen;
    bool _copied;
    /// <summary>
    /// The link whose confirmation panel is open. Only one can be pending; clicking another link
    /// replaces it.
    /// </summary>
    ProfileLink _pendingLink;
    /// <summary>
    /// The listing of the room the profile promotes, or null when there is none or it hasn't been
    /// fetched.
    /// </summary>
    RoomListing _promoted;
    /// <summary>
    /// The room id the last promoted-room check ran for; LoadPromotedAsync compares against it to
    /// skip repeat fetches.
    /// </summary>
    SealedObjectId _promotedFor;
    /// <summary>
    /// Separates "checked, no promoted room" from "not checked yet", since both leave _promotedFor
    /// null.
    /// </summary>
    bool _promotedChecked;
    /// <summary>
    /// Disables the promoted-room button and changes its label while a join is in flight.
    /// </summary>
    bool _joining;
    string _joinError;

    /// <summary>
    /// Sequence numbers are constants tied to each call site, so loops reuse the same numbers for
    /// every item. Blazor's diff pairs frames by these numbers, so a new element needs its own
    /// number, and the numbers must keep rising in source order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The backdrop is a sibling of the card, not its parent, so clicks inside the card never
        // reach this handler. Only a click outside it closes the card.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card-backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.CloseElement();
        builder.AddMarkupContent(3, "\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "profile-card");
        builder.AddAttribute(6, "role", "dialog");
        builder.AddAttribute(7, "aria-label", "Profile of " + Name);
        builder.AddAttribute(8, "style", Position);
        builder.AddMarkupContent(9, "<div class=\"profile-card-banner\"></div>\r\n    ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "profile-card-head");
        builder.OpenComponent<Avatar>(12);
        builder.AddComponentParameter(13, "User", User);
        builder.AddComponentParameter(14, "Name", Name);
        builder.AddComponentParameter(15, "Size", 72);
        builder.AddComponentParameter(16, "ShowPresence", true);
        builder.CloseComponent();
        builder.AddMarkupContent(17, "\r\n        ");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "ghost profile-card-close");
        builder.AddAttribute(21, "title", "Close");
        builder.AddAttribute(22, "aria-label", "Close");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddMarkupContent(24, "✕");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n    ");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "profile-card-body");
        builder.OpenElement(28, "h3");
        builder.AddContent(29, Name);
        builder.AddContent(30, " ");
        builder.OpenComponent<BotTag>(31);
        builder.AddComponentParameter(32, "User", User);
        builder.CloseComponent();
        builder.CloseElement();

        // Set only after the node confirms that the handle belongs to this user id, so an
        // unconfirmed handle never shows.
        if (_handle is { } handle)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "handle");
            builder.AddContent(35, "@");
            builder.AddContent(36, handle);
            builder.CloseElement();
        }

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "profile-card-presence");
        builder.OpenElement(39, "span");
        builder.AddAttribute(40, "class", "status-dot " + PresenceClass);
        builder.CloseElement();
        builder.AddMarkupContent(41, "\r\n            ");
        builder.OpenElement(42, "span");
        builder.AddContent(43, PresenceText);
        builder.CloseElement();
        builder.CloseElement();

        // Null and empty status both skip the paragraph.
        string status = Profiles.StatusOf(User);
        if (status is { Length: > 0 })
        {
            builder.OpenElement(44, "p");
            builder.AddAttribute(45, "class", "profile-card-status");
            builder.AddContent(46, status);
            builder.CloseElement();
        }

        // The profile may not be known yet. When it arrives, Profiles.Changed triggers a rerender
        // that fills in the bio and links.
        if (Profiles.Get(User) is { } profile)
        {
            if (profile.Bio.Length > 0)
            {
                builder.OpenElement(47, "p");
                builder.AddAttribute(48, "class", "profile-card-bio");
                builder.AddContent(49, profile.Bio);
                builder.CloseElement();
            }

            if (profile.Links.Count > 0)
            {
                builder.OpenElement(50, "section");
                builder.AddMarkupContent(51, "<h4>Links</h4>\r\n                    ");
                builder.OpenElement(52, "ul");
                builder.AddAttribute(53, "class", "profile-card-links");
                foreach (ProfileLink link in profile.Links)
                {
                    builder.OpenElement(54, "li");
                    builder.OpenElement(55, "button");
                    builder.AddAttribute(56, "type", "button");
                    builder.AddAttribute(57, "class", "ghost");
                    builder.AddAttribute(58, "title", link.Url);
                    // Clicking a link does not navigate. It stores the link so the confirmation
                    // panel below can warn before leaving.
                    builder.AddAttribute(59, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => { _pendingLink = link; }));
                    builder.OpenComponent<ProfileLinkIcon>(60);
                    builder.AddComponentParameter(61, "Url", link.Url);
                    builder.CloseComponent();
                    builder.AddMarkupContent(62, "\r\n                                    ");
                    builder.OpenElement(63, "span");
                    builder.AddContent(64, link.Label);
                    builder.CloseElement();
                    builder.AddMarkupContent(65, "\r\n                                    ");
                    builder.OpenElement(66, "small");
                    builder.AddAttribute(67, "class", "muted");
                    builder.AddContent(68, link.Host);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                // The confirmation is rendered inside the Links section, under the list, so it
                // only appears while the profile has links.
                if (_pendingLink is { } pending)
                {
                    builder.OpenElement(69, "div");
                    builder.AddAttribute(70, "class", "profile-card-confirm");
                    builder.AddAttribute(71, "role", "alertdialog");
                    builder.OpenElement(72, "p");
                    builder.AddContent(73, "This link leaves Jaw. Opening it tells ");
                    builder.OpenElement(74, "strong");
                    builder.AddContent(75, pending.Host);
                    builder.CloseElement();
                    builder.AddContent(76, " your IP address.");
                    builder.CloseElement();
                    builder.AddMarkupContent(77, "\r\n                            ");
                    builder.OpenElement(78, "p");
                    builder.OpenElement(79, "code");
                    builder.AddContent(80, pending.Url);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(81, "\r\n                            ");
                    builder.OpenElement(82, "div");
                    builder.AddAttribute(83, "class", "row");
                    // A real anchor does the navigation in a new tab, with rel keeping the opener
                    // and referrer from the target. Its click also clears _pendingLink, so the
                    // panel closes as the page opens.
                    builder.OpenElement(84, "a");
                    builder.AddAttribute(85, "class", "btn");
                    builder.AddAttribute(86, "href", pending.Url);
                    builder.AddAttribute(87, "target", "_blank");
                    builder.AddAttribute(88, "rel", "noopener noreferrer nofollow");
                    builder.AddAttribute(89, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => { _pendingLink = null; }));
                    builder.AddContent(90, "Open it");
                    builder.CloseElement();
                    builder.AddMarkupContent(91, "\r\n                                ");
                    builder.OpenElement(92, "button");
                    builder.AddAttribute(93, "type", "button");
                    builder.AddAttribute(94, "class", "secondary");
                    builder.AddAttribute(95, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => { _pendingLink = null; }));
                    builder.AddContent(96, "Cancel");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        if (_promoted is { } listing)
        {
            builder.OpenElement(97, "section");
            builder.AddMarkupContent(98, "<h4>Promotes</h4>\r\n                ");
            builder.OpenElement(99, "ul");
            builder.AddAttribute(100, "class", "profile-card-rooms");
            builder.OpenElement(101, "li");
            builder.OpenElement(102, "button");
            builder.AddAttribute(103, "type", "button");
            builder.AddAttribute(104, "class", "ghost");
            // Stops a second join from starting while one is pending. OpenPromotedAsync does not
            // check this itself.
            builder.AddAttribute(105, "disabled", _joining);
            // The tooltip falls back to the room name when the listing has no topic.
            builder.AddAttribute(106, "title", listing.Topic.Length > 0 ? listing.Topic : listing.Name);
            builder.AddAttribute(107, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPromotedAsync(listing)));
            builder.OpenElement(108, "span");
            builder.AddAttribute(109, "class", "room-icon small");
            builder.OpenComponent<RoomIcon>(110);
            builder.AddComponentParameter(111, "Name", listing.Name);
            builder.AddComponentParameter(112, "Url", Profiles.ListingPictureUrl(listing));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(113, "\r\n                            ");
            builder.OpenElement(114, "span");
            builder.AddContent(115, listing.Name);
            builder.CloseElement();
            builder.AddMarkupContent(116, "\r\n                            ");
            builder.OpenElement(117, "small");
            builder.AddAttribute(118, "class", "muted");
            // Worked out at each render. A room missing locally, or one with no state, counts as
            // not joined.
            bool joined = Rooms.Get(listing.Id)?.State?.IsMember(Identity.UserId) ?? false;
            // Label precedence: already a member wins over an in-flight join, which wins over the
            // member count and "Join" offer.
            builder.AddContent(119, joined ? "Open" : _joining ? "Joining…" : $"{listing.Members} members · Join");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (_joinError != null)
            {
                builder.OpenElement(120, "p");
                builder.AddAttribute(121, "role", "alert");
                builder.AddAttribute(122, "class", "error");
                builder.OpenElement(123, "small");
                builder.AddContent(124, _joinError);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Shown only when the card was opened from a room whose state is held locally and lists
        // this user as a member.
        if (Room is { } room && Rooms.Get(room)?.State is { } state && state.IsMember(User))
        {
            // Members maps each user to role names. Role returns a definition per name; OfType
            // drops nulls for names with no definition, and the rest are sorted highest Position
            // first.
            List<RoomRoleDefinition> roles = state.Members[User]
                .Select(name => state.Role(name))
                .OfType<RoomRoleDefinition>()
                .OrderByDescending(r => r.Position)
                .ToList();

            builder.OpenElement(125, "section");
            builder.OpenElement(126, "h4");
            builder.AddContent(127, "In ");
            builder.AddContent(128, state.Name.Length > 0 ? state.Name : "this room");
            builder.CloseElement();
            builder.AddMarkupContent(129, "\r\n                ");
            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "profile-card-chips");
            // Owner is shown as its own chip next to any roles. The plain "Member" label appears
            // only when the user is neither owner nor holds any defined role.
            if (state.IsOwner(User))
                builder.AddMarkupContent(132, "<span class=\"chip owner\">Owner</span>");
            foreach (RoomRoleDefinition role in roles)
            {
                builder.OpenElement(133, "span");
                builder.AddAttribute(134, "class", "chip");
                builder.AddAttribute(135, "style", AppShell.NameStyle(role.Color));
                builder.AddContent(136, role.Name);
                builder.CloseElement();
            }
            if (!state.IsOwner(User) && roles.Count == 0)
                builder.AddMarkupContent(137, "<span class=\"muted\"><small>Member</small></span>");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(138, "section");
        builder.AddMarkupContent(139, "<h4>Identity</h4>\r\n            ");
        builder.OpenElement(140, "div");
        builder.AddAttribute(141, "class", "profile-card-row");
        builder.AddMarkupContent(142, "<span class=\"muted\">Fingerprint</span>\r\n                ");
        builder.OpenElement(143, "span");
        builder.AddAttribute(144, "class", "mono");
        builder.AddAttribute(145, "title", "Compare it with them to be sure who this is");
        // A short form of the user's key, meant to be compared with the person directly, as the
        // tooltip says.
        builder.AddContent(146, User.Key.Fingerprint());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(147, "\r\n            ");
        builder.OpenElement(148, "div");
        builder.AddAttribute(149, "class", "profile-card-row id");
        builder.AddMarkupContent(150, "<span class=\"muted\">User id</span>\r\n                ");
        builder.OpenElement(151, "span");
        builder.AddAttribute(152, "class", "mono profile-card-id");
        // ProfileCardText.Grouped breaks the full id into groups for reading; the copy button
        // copies the unbroken User.ToString().
        builder.AddContent(153, ProfileCardText.Grouped(User.ToString()));
        builder.CloseElement();
        // Resolved optionally like Timelines; with no clipboard service the copy button is left
        // out. The local is captured so the handler uses the same instance the render saw.
        IClipboard clipboard = Clipboard;
        if (clipboard != null)
        {
            builder.OpenElement(154, "button");
            builder.AddAttribute(155, "type", "button");
            builder.AddAttribute(156, "class", "ghost");
            builder.AddAttribute(157, "title", "Copy the user id");
            builder.AddAttribute(158, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyAsync(clipboard)));
            builder.AddContent(159, _copied ? "Copied" : "Copy");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_homeNodes.Count > 0)
        {
            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "profile-card-row");
            builder.OpenElement(162, "span");
            builder.AddAttribute(163, "class", "muted");
            builder.AddContent(164, "Home ");
            // One home node gives "Home node"; two or more give "Home nodes".
            builder.AddContent(165, _homeNodes.Count == 1 ? "node" : "nodes");
            builder.CloseElement();
            builder.AddMarkupContent(166, "\r\n                    ");
            builder.OpenElement(167, "span");
            foreach (NodeId node in _homeNodes)
            {
                builder.OpenElement(168, "span");
                builder.AddAttribute(169, "class", "profile-card-node");
                string nodeName = Profiles.Node(node)?.Name;
                // The node's known name goes before its fingerprint; an unknown or empty name
                // leaves only the fingerprint.
                builder.AddContent(170, nodeName is { Length: > 0 } ? nodeName + " " : "");
                builder.OpenElement(171, "span");
                builder.AddAttribute(172, "class", "mono");
                builder.AddContent(173, node.Key.Fingerprint());
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(174, "\r\n\r\n        ");

        builder.OpenElement(175, "section");
        builder.OpenElement(176, "h4");
        builder.AddContent(177, "Devices ");
        // The count is added only for a non-empty list, e.g. "Devices · 2"; unknown or empty lists
        // show just "Devices".
        builder.AddContent(178, _devices is { Count: > 0 } known ? $"· {known.Count}" : "");
        builder.CloseElement();
        if (_devices == null)
        {
            builder.OpenElement(179, "p");
            builder.AddAttribute(180, "class", "muted");
            builder.OpenElement(181, "small");
            builder.AddContent(182, _loading ? "Looking them up…" : "Not known: their node didn't say.");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_devices.Count == 0)
        {
            builder.AddMarkupContent(183, "<p class=\"muted\"><small>No devices linked.</small></p>");
        }
        else
        {
            builder.OpenElement(184, "ul");
            builder.AddAttribute(185, "class", "profile-card-devices");
            // Newest certificate first. IssuedAt is read as Unix seconds below and shown in local
            // time as day, short month name and year.
            foreach (DeviceCertificate device in _devices.OrderByDescending(x => x.IssuedAt))
            {
                builder.OpenElement(186, "li");
                builder.OpenElement(187, "span");
                builder.AddAttribute(188, "class", "mono");
                builder.AddAttribute(189, "title", device.DeviceKey);
                builder.AddContent(190, device.DeviceKey.Fingerprint());
                builder.CloseElement();
                builder.AddMarkupContent(191, "\r\n                            ");
                builder.OpenElement(192, "small");
                builder.AddAttribute(193, "class", "muted");
                builder.AddContent(194, "linked ");
                builder.AddContent(195, DateTimeOffset.FromUnixTimeSeconds(device.IssuedAt).ToLocalTime()
                    .ToString("d MMM yyyy"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            if (_staleDevices)
                builder.AddMarkupContent(196, "<p class=\"notice\"><small>The node offered an older device list than one seen before; showing the newer one.</small></p>");
        }
        builder.CloseElement();

        if (!IsMe)
        {
            // SharedRooms runs a query over every room on each read, so it is read once per render
            // into a local.
            List<RoomEntry> shared = SharedRooms;
            builder.OpenElement(197, "section");
            builder.OpenElement(198, "h4");
            builder.AddContent(199, "Rooms you share ");
            builder.AddContent(200, shared.Count > 0 ? $"· {shared.Count}" : "");
            builder.CloseElement();
            if (shared.Count == 0)
            {
                builder.AddMarkupContent(201, "<p class=\"muted\"><small>None.</small></p>");
            }
            else
            {
                builder.OpenElement(202, "ul");
                builder.AddAttribute(203, "class", "profile-card-rooms");
                // C# gives each foreach iteration its own r, so each button's lambda opens its own
                // room.
                foreach (RoomEntry r in shared.Take(MaxRoomsShown))
                {
                    builder.OpenElement(204, "li");
                    builder.OpenElement(205, "button");
                    builder.AddAttribute(206, "type", "button");
                    builder.AddAttribute(207, "class", "ghost");
                    builder.AddAttribute(208, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpenRoom.InvokeAsync(r.Id)));
                    builder.OpenElement(209, "span");
                    builder.AddAttribute(210, "class", "room-icon small");
                    builder.OpenComponent<RoomIcon>(211);
                    builder.AddComponentParameter(212, "Name", RoomName(r));
                    builder.AddComponentParameter(213, "Url", Rooms.PictureUrl(r.Id));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(214, "\r\n                                    ");
                    builder.OpenElement(215, "span");
                    builder.AddContent(216, RoomName(r));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                // The count here is of all shared rooms, not only the ones shown, so the overflow
                // line is exact.
                if (shared.Count > MaxRoomsShown)
                {
                    builder.OpenElement(217, "p");
                    builder.AddAttribute(218, "class", "muted");
                    builder.OpenElement(219, "small");
                    builder.AddContent(220, "and ");
                    builder.AddContent(221, shared.Count - MaxRoomsShown);
                    builder.AddContent(222, " more");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            builder.OpenElement(223, "div");
            builder.AddAttribute(224, "class", "profile-card-actions");
            builder.OpenElement(225, "button");
            builder.AddAttribute(226, "type", "button");
            builder.AddAttribute(227, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMessage.InvokeAsync(User)));
            builder.AddContent(228, "Message");
            builder.CloseElement();
            TimelineService timelines = Timelines;
            // Follow and posts need both a registered service and one that reports itself
            // available.
            if (timelines != null && timelines.Available)
            {
                // Read at render time and captured by the handler, so a click asks for the
                // opposite of what the button showed even if the state changes first.
                bool following = timelines.IsFollowing(User);
                builder.OpenElement(229, "button");
                builder.AddAttribute(230, "type", "button");
                builder.AddAttribute(231, "class", following ? "secondary" : null);
                builder.AddAttribute(232, "disabled", _following);
                builder.AddAttribute(233, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => FollowAsync(timelines, !following)));
                builder.AddContent(234, following ? "Unfollow" : "Follow");
                builder.CloseElement();
                builder.AddMarkupContent(235, "\r\n                    ");
                builder.OpenElement(236, "button");
                builder.AddAttribute(237, "type", "button");
                builder.AddAttribute(238, "class", "secondary");
                builder.AddAttribute(239, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowTimeline.InvokeAsync(User)));
                builder.AddContent(240, "Posts");
                builder.CloseElement();
            }
            builder.CloseElement();

            if (_followError != null)
            {
                builder.OpenElement(241, "p");
                builder.AddAttribute(242, "role", "alert");
                builder.AddAttribute(243, "class", "error");
                builder.OpenElement(244, "small");
                builder.AddContent(245, _followError);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        else
        {
            // Your own card offers no message or follow actions, only your posts when timelines
            // are available.
            builder.AddMarkupContent(246, "<p class=\"muted\"><small>This is you.</small></p>");
            TimelineService timelines = Timelines;
            if (timelines != null && timelines.Available)
            {
                builder.OpenElement(247, "div");
                builder.AddAttribute(248, "class", "profile-card-actions");
                builder.OpenElement(249, "button");
                builder.AddAttribute(250, "type", "button");
                builder.AddAttribute(251, "class", "secondary");
                builder.AddAttribute(252, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowTimeline.InvokeAsync(User)));
                builder.AddContent(253, "Your posts");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Fetches the listing for the room the user's profile promotes. Called on user change and on
    /// every profile change, so it must be cheap when nothing has moved.
    /// </summary>
    async Task LoadPromotedAsync(UserId user)
    {
        SealedObjectId room = Profiles.Get(user)?.PromotedRoom;
        // Skips the work when this room was already checked. A profile change that leaves
        // PromotedRoom the same, including null to null, causes no fetch.
        if (_promotedChecked && room == _promotedFor) return;
        _promotedFor = room;
        _promotedChecked = true;
        // Cleared before the await, so a listing for a room that is no longer promoted disappears
        // at once instead of staying until the fetch finishes.
        _promoted = null;
        RoomListing listing = room == null ? null : await Rooms.ListingAsync(room);
        // After the await, a result is dropped if the card has moved to another user or a later
        // call has started on a different room. Example: room A's fetch is slow, the profile
        // switches to B, and A's late reply is ignored.
        if (user != User || room != _promotedFor) return;

        _promoted = listing;
        StateHasChanged();
    }

    /// <summary>
    /// Joins the listed public room first if needed, then asks the parent to open it. A join error
    /// stops here and is shown under the listing.
    /// </summary>
    async Task OpenPromotedAsync(RoomListing listing)
    {
        _joinError = null;
        RoomEntry joined = Rooms.Get(listing.Id);
        // A missing room entry or unknown state counts as not a member, so the join is tried
        // rather than opening a room that isn't held locally.
        if (joined == null || joined.State?.IsMember(Identity.UserId) != true)
        {
            _joining = true;
            _joinError = await Rooms.JoinPublicAsync(listing);
            _joining = false;
            if (_joinError != null) return;
        }
        await OnOpenRoom.InvokeAsync(listing.Id);
    }

    bool IsMe => User == Identity.UserId;

    /// <summary>
    /// Both services are asked each time it is read, so the card's title and aria-label follow name
    /// changes on the next render.
    /// </summary>
    string Name => Profiles.NameOf(User, Rooms.NameOf(User));

    IClipboard Clipboard => Services.GetService(typeof(IClipboard)) as IClipboard;

    /// <summary>
    /// Invariant culture keeps a dot decimal separator in the CSS whatever the UI culture. The "0"
    /// format rounds, so X = 12.6 gives "--card-x: 13px".
    /// </summary>
    string Position => FormattableString.Invariant($"--card-x: {X:0}px; --card-y: {Y:0}px;");

    /// <summary>
    /// Null when the profile service isn't available, which the text below shows as "Presence
    /// unknown" instead of offline.
    /// </summary>
    ProfileMessages.Availability? Presence => Profiles.Available ? Profiles.Presence(User) : null;

    /// <summary>
    /// Everything other than online, away and busy, including unknown, maps to the offline dot.
    /// </summary>
    string PresenceClass => Presence switch
    {
        ProfileMessages.Availability.Online => "online",
        ProfileMessages.Availability.Away => "away",
        ProfileMessages.Availability.Busy => "busy",
        _ => "offline",
    };

    /// <summary>
    /// Unlike the class above, this tells unknown (null) from a known state other than online, away
    /// or busy. Only that state uses the last-seen time, and it shows "Offline" while the time is
    /// not known.
    /// </summary>
    string PresenceText => Presence switch
    {
        ProfileMessages.Availability.Online => "Online",
        ProfileMessages.Availability.Away => "Away",
        ProfileMessages.Availability.Busy => "Busy",
        null => "Presence unknown",
        _ => _lastSeen is { } at ? ProfileCardText.LastSeen(at, DateTimeOffset.Now)
                                 : "Offline",
    };

    /// <summary>Every room both of you are in, most recently spoken in first.</summary>
    List<RoomEntry> SharedRooms => Rooms.Rooms
        .Where(r => r.State is { } state && state.IsMember(User) && state.IsMember(Identity.UserId))
        .OrderByDescending(r => r.State.Messages.Count == 0 ? 0
            : r.State.Messages[r.State.Messages.Count - 1].SentAt)
        .ToList();

    /// <summary>
    /// Falls back for unnamed rooms to up to three other members' names joined with commas. A room
    /// with no state, or no other members, gives an empty string.
    /// </summary>
    string RoomName(RoomEntry r)
    {
        if (r.State?.Name is { Length: > 0 } name) return name;
        IEnumerable<UserId> members = r.State?.Members.Keys ?? Array.Empty<UserId>();
        return string.Join(", ", members.Where(u => u != Identity.UserId).Take(3)
            .Select(u => Profiles.NameOf(u, Rooms.NameOf(u))));
    }

    /// <summary>
    /// Paired with Dispose; without the unsubscribe the service would keep calling into a card that
    /// is gone.
    /// </summary>
    protected override void OnInitialized() => Profiles.Changed += OnProfilesChanged;

    protected override async Task OnParametersSetAsync()
    {
        // Same user as last time: keep everything, including a link confirmation left open or the
        // "Copied" label.
        if (_loadedFor == User) return;
        _loadedFor = User;
        // Clear what was shown for the previous user before any lookup starts, so none of it shows
        // beside the new name.
        _handle = null;
        _homeNodes = Array.Empty<NodeId>();
        _devices = null;
        _lastSeen = null;
        _copied = false;
        _pendingLink = null;
        _promoted = null;
        _promotedFor = null;
        _promotedChecked = false;
        _joinError = null;

        // Set before awaiting so the first render for this user shows the loading text for
        // devices.
        _loading = true;
        // Captured so each lookup can tell whether User changed while it was awaiting.
        UserId user = User;
        // The four lookups run at the same time and each rerenders when it lands, so a slow node
        // answer holds up only its own section.
        await Task.WhenAll(LoadRecordsAsync(user), LoadHandleAsync(user), LoadLastSeenAsync(user),
                           LoadPromotedAsync(user));
        if (user == User) _loading = false; // a different User raced us to the card; they own the flag now
    }

    async Task LoadRecordsAsync(UserId user)
    {
        NodeReply reply = await Connection.LookupAsync(user);
        // A reply with no lookup leaves the reset values, so once loading ends devices read "Not
        // known" and home nodes stay hidden.
        if (user != User || reply.Lookup is not { } lookup) return;

        _homeNodes = lookup.User?.HomeNodes ?? Array.Empty<NodeId>();
        _devices = lookup.Devices?.Devices;
        _staleDevices = reply.StaleDevices;
        StateHasChanged();
    }

    async Task LoadHandleAsync(UserId user)
    {
        // The node is asked about the handle using the user id's string form.
        NodeReply reply = await Connection.QueryHandleAsync(user.ToString());
        // Accepted only when the handle is confirmed or locked and its holder is this same user
        // id. A pending claim, or one held by someone else, shows nothing.
        if (user == User && reply.Handle is { State: HandleState.Confirmed or HandleState.Locked,
                                              Holder: { } claim }
            && claim.Id == user)
        {
            _handle = claim.Handle;
            StateHasChanged();
        }
    }

    /// <summary>When their node last saw them - retried once after a short pause - and abandoned quietly:
    /// a node that doesn't know simply isn't answering.</summary>
    async Task LoadLastSeenAsync(UserId user)
    {
        // At most two attempts. The loop stops early once a time has arrived or the card has moved
        // to another user.
        for (int attempt = 0; attempt < 2 && user == User && _lastSeen == null; attempt++)
        {
            // The second attempt waits 1.5 seconds first, giving a slow node another chance.
            if (attempt > 0) await Task.Delay(1500);
            // Asks for a one-user batch and keeps only the entry for that user, still checking
            // that the card hasn't moved on.
            foreach ((UserId who, long at) in await Connection.GetLastSeenAsync([user]))
                if (who == user && user == User)
                {
                    _lastSeen = at;
                    StateHasChanged();
                }
        }
    }

    /// <summary>
    /// _copied stays true, and the button reads "Copied", until the card switches to another user.
    /// </summary>
    async Task CopyAsync(IClipboard clipboard)
    {
        await clipboard.CopyAsync(User.ToString());
        _copied = true;
    }

    /// <summary>
    /// The change event may fire outside the renderer's context, so the work is sent through
    /// InvokeAsync. The returned task is not awaited by the event source.
    /// </summary>
    void OnProfilesChanged() => InvokeAsync(async () =>
    {
        StateHasChanged();          // name, bio, links, presence may have just arrived
        // A profile change may have set or changed the promoted room; LoadPromotedAsync returns at
        // once if it didn't.
        await LoadPromotedAsync(User);
    });

    /// <summary>
    /// Removes the handler added in OnInitialized.
    /// </summary>
    public void Dispose() => Profiles.Changed -= OnProfilesChanged;
}
