/*
 * Draws the browse panel as a hand-built Blazor render tree with two tabs. The Rooms tab shows
 * this node's public rooms, split into pinned ones and a kept sample of the rest, along with a
 * search box covering every node and a join confirmation. The Bots tab hosts BotDirectoryView when
 * the connection supports bots. Each parameter update picks up a newly handed-in invite and
 * reloads the directory from RoomService, and so does each pin change; both merge the result into
 * the stable sample. Search input is debounced through a shared counter, so only the newest
 * query's answer is shown, and a successful join passes the room id out through OnOpen.
 */
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using static Jaw.Core.Protocol.RoomMessages;
using Jaw.Core.Rooms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Directory = Jaw.Core.Protocol.RoomMessages.Directory;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// One place to find and join things that aren't yours: rooms (public ones on this node,
/// or any room behind an invite or a link) and bots.
/// </summary>
public class BrowseView : ComponentBase, IDisposable
{
    [Inject] private ProfileService Profiles { get; set; } = default!;
    [Inject] private NodeConnection Connection { get; set; } = default!;
    [Inject] private RoomService Rooms { get; set; } = default!;

    /// <summary>Opens an invite or a shared room's link, handed over from the + on the left.</summary>
    [Parameter] public RoomListing? Preselected { get; set; }

    /// <summary>A room was joined: hand it to the shell, which opens the settings page for it.</summary>
    [Parameter] public EventCallback<SealedObjectId> OnOpen { get; set; }

    /// <summary>
    /// Starts as Rooms, the enum's first member, so the room list shows until the user picks the
    /// Bots tab.
    /// </summary>
    private Tab _tab;
    /// <summary>
    /// Null until the first ListRoomsAsync call returns, which is when the loading spinner gives
    /// way to the room sections.
    /// </summary>
    private Directory? _directory;

    // The unconnected sample, chosen once when the node's list first arrives and then kept,
    // so the browse dialog doesn't reshuffle every time something on the same node changes.
    private IReadOnlyList<RoomListing>? _sample;

    /// <summary>
    /// Toggled by the "View all" / "Show fewer" button and only read when rendering this node's
    /// non-pinned rooms.
    /// </summary>
    private bool _showAll;

    // The invite or link about to be joined on.
    private RoomListing? _confirm;

    /// <summary>
    /// Mirrors the search input on every keystroke, untrimmed; it is trimmed only when deciding
    /// whether to search and what to send.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// The trimmed query that produced _results, so the "no match" note names the query that was
    /// searched rather than whatever is being typed now.
    /// </summary>
    private string _searched = "";
    /// <summary>
    /// Null means no search has produced results yet, or the box was cleared. An empty list means
    /// the search ran and found nothing.
    /// </summary>
    private IReadOnlyList<RoomListing>? _results;
    private bool _searching;
    /// <summary>
    /// Bumped on every keystroke and every submit. A search result is kept only if its number is
    /// still the latest, which drops both debounced runs and slow responses that a newer input has
    /// overtaken.
    /// </summary>
    private int _searchNumber;
    private string? _error;
    /// <summary>
    /// True while a join is in flight, which disables the Join button and changes its label.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The last Preselected object acted on, compared by reference so that re-rendering with the
    /// same listing does not reopen a confirmation the user dismissed.
    /// </summary>
    private RoomListing? _preselectedSeen;

    private UserId Me => Rooms.Me;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position across methods so Blazor's diff can match
        // elements between renders; each helper uses its own numeric range.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings browse");
        if (Connection.Supports("bots")) RenderTabs(builder);
        // The supports check is repeated so a stale Bots selection falls back to the rooms view if
        // the connection doesn't offer bots.
        if (_tab == Tab.Bots && Connection.Supports("bots"))
        {
            builder.OpenComponent<BotDirectoryView>(2);
            builder.AddComponentParameter(3, "YouAreOwner", _directory?.YouAreOwner ?? false);
            builder.CloseComponent();
        }
        else
        {
            // The confirmation sits above everything else on the Rooms tab, whether it came from a
            // preselected invite or from a Join… click in a list.
            if (_confirm is { } listing) RenderConfirm(builder, listing);
            if (_directory is not null && Pinned.Count > 0)
            {
                builder.OpenElement(4, "section");
                builder.AddMarkupContent(5, "<h3>Featured on this node</h3>");
                builder.AddContent(6, RoomList(Pinned));
                builder.CloseElement();
            }
            if (Connection.Supports("room-search")) RenderSearch(builder);
            RenderNodeRooms(builder);
        }
        // Outside the tab branch, so a join or pin error stays visible whichever tab is showing.
        if (_error is not null)
        {
            builder.OpenElement(7, "p");
            builder.AddAttribute(8, "role", "alert");
            builder.AddAttribute(9, "class", "error notice");
            builder.AddContent(10, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderTabs(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "tabs");
        builder.AddAttribute(22, "role", "tablist");
        builder.AddAttribute(23, "aria-label", "Browse");

        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "role", "tab");
        builder.AddAttribute(27, "aria-selected", _tab == Tab.Rooms);
        builder.AddAttribute(28, "class", _tab == Tab.Rooms ? "active" : null);
        // The lambda assigns the field; EventCallback re-renders the component after the handler,
        // so the tab switch shows without an explicit StateHasChanged.
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = Tab.Rooms));
        builder.AddContent(30, "Rooms");
        builder.CloseElement();

        builder.AddMarkupContent(31, " ");

        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "role", "tab");
        builder.AddAttribute(35, "aria-selected", _tab == Tab.Bots);
        builder.AddAttribute(36, "class", _tab == Tab.Bots ? "active" : null);
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = Tab.Bots));
        builder.AddContent(38, "Bots");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderConfirm(RenderTreeBuilder builder, RoomListing listing)
    {
        builder.OpenElement(40, "section");
        builder.AddMarkupContent(41, "<h3>Join this room?</h3>");

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "row");
        builder.AddAttribute(44, "style", "margin-bottom: 0.8rem");
        builder.OpenElement(45, "span");
        builder.AddAttribute(46, "class", "room-icon big");
        builder.OpenComponent<RoomIcon>(47);
        builder.AddComponentParameter(48, "Name", listing.Name);
        // A room already known to RoomService uses its picture first; otherwise the listing's own
        // picture from ProfileService is used.
        builder.AddComponentParameter(49, "Url", Rooms.PictureUrl(listing.Id) ?? Profiles.ListingPictureUrl(listing));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(50, "div");
        builder.OpenElement(51, "strong");
        builder.AddAttribute(52, "style", "font-size: 1.1rem");
        builder.AddContent(53, listing.Name);
        builder.CloseElement();
        builder.AddMarkupContent(54, "<br>");
        builder.OpenElement(55, "small");
        builder.AddContent(56, listing.Topic);
        builder.CloseElement();
        builder.AddMarkupContent(57, "<br>");
        if (listing.Description.Length > 0)
        {
            builder.OpenElement(58, "small");
            builder.AddContent(59, listing.Description);
            builder.CloseElement();
            builder.AddMarkupContent(60, "<br>");
        }
        builder.OpenElement(61, "small");
        // Singular only for exactly one, e.g. 1 gives "1 member" and 3 gives "3 members";
        // MultiChannel rooms read as "community", everything else as "single chat".
        builder.AddContent(62, $"{listing.Members} member{(listing.Members == 1 ? "" : "s")} · "
            + (listing.Kind == RoomKind.MultiChannel ? "community" : "single chat") + " · public");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(63, "<p class=\"muted\"><small>"
            + "Public rooms are end-to-end encrypted, but anyone who joins can read them, including everything said before. "
            + "Other members will see that you joined. A member's app hands you the keys, so it can take a moment."
            + "</small></p>");

        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "row");
        builder.OpenElement(66, "button");
        builder.AddAttribute(67, "type", "button");
        // JoinAsync takes the listing captured at render time, so it joins the room shown even if
        // _confirm changes meanwhile.
        builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => JoinAsync(listing)));
        builder.AddAttribute(69, "disabled", _busy);
        builder.AddContent(70, _busy ? "Joining…" : "Join");
        builder.CloseElement();
        builder.AddMarkupContent(71, " ");
        builder.OpenElement(72, "button");
        builder.AddAttribute(73, "type", "button");
        builder.AddAttribute(74, "class", "secondary");
        builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirm = null));
        builder.AddContent(76, "Not now");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderSearch(RenderTreeBuilder builder)
    {
        builder.OpenElement(80, "section");
        builder.AddMarkupContent(81, "<h3>Find a room</h3>");
        builder.OpenElement(82, "form");
        builder.AddAttribute(83, "class", "search-box");
        // Submitting the form (Enter) skips the typing pause and searches at once.
        builder.AddAttribute(84, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SearchNowAsync));
        builder.OpenElement(85, "input");
        builder.AddAttribute(86, "type", "search");
        builder.AddAttribute(87, "value", _query);
        builder.AddAttribute(88, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, QueryChangedAsync));
        builder.AddAttribute(89, "placeholder", "Start typing: name, tag or topic, on every node");
        builder.AddAttribute(90, "autocomplete", "off");
        builder.AddAttribute(91, "aria-label", "Find a room");
        builder.CloseElement();
        builder.CloseElement();

        // Earlier results stay on screen while a newer search runs, so "Searching…" only appears
        // when there is nothing to show yet.
        if (_searching && _results is null)
        {
            builder.AddMarkupContent(92, "<p class=\"muted search-note\"><small>Searching…</small></p>");
        }
        else if (_results is { } results)
        {
            if (results.Count == 0)
            {
                builder.OpenElement(93, "p");
                builder.AddAttribute(94, "class", "muted search-note");
                builder.AddContent(95, $"No public rooms match \"{_searched}\".");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "class", "search-results");
                builder.AddContent(98, RoomList(results));
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    private void RenderNodeRooms(RenderTreeBuilder builder)
    {
        if (_directory is null)
        {
            // Returns early: nothing else in this section makes sense until the directory has
            // loaded.
            builder.AddMarkupContent(100, "<section><div class=\"row\"><span class=\"spinner\"></span> <span class=\"muted\">Loading this node's rooms…</span></div></section>");
            return;
        }

        var others = Others;
        builder.OpenElement(101, "section");
        builder.AddMarkupContent(102, "<h3>Public rooms on this node</h3>");
        if (others.Count == 0)
        {
            builder.AddMarkupContent(103, "<p class=\"muted\">No other public rooms here yet. Create one with the + on the left.</p>");
        }
        else
        {
            // Shows the kept sample unless the user asked for all; before any sample exists, the
            // full list is used.
            builder.AddContent(104, RoomList(_showAll ? others : _sample ?? others));
            // The toggle only appears when the sample is smaller than the list, e.g. 10 other
            // rooms with a 6-room sample gives "View all 10 rooms". With no sample, both counts
            // are equal and no button is drawn.
            if (others.Count > (_sample?.Count ?? others.Count))
            {
                builder.OpenElement(105, "button");
                builder.AddAttribute(106, "type", "button");
                builder.AddAttribute(107, "class", "secondary");
                builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAll = !_showAll));
                builder.AddContent(109, _showAll ? "Show fewer" : $"View all {others.Count} rooms");
                builder.CloseElement();
            }
        }
        if (_directory.YouAreOwner)
        {
            builder.AddMarkupContent(110, "<p class=\"muted\" style=\"margin-top: 0.8rem\"><small>You own this node: pinned rooms show for everyone who uses it, above the search.</small></p>");
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Paired with the unsubscribe in Dispose so the service does not keep calling a removed
    /// component.
    /// </summary>
    protected override void OnInitialized() => Profiles.Changed += OnPicturesChanged;

    // A listed room's picture arriving from the node, and a joined room's picture arriving
    // or changing from any device — re-render, or it stays a letter all session.
    private void OnPicturesChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() => Profiles.Changed -= OnPicturesChanged;

    /// <summary>
    /// Pinned and Others split the same listings by pinned id; both build new lists on every access
    /// and are empty before the directory loads.
    /// </summary>
    private List<RoomListing> Pinned => _directory is null ? [] :
        _directory.Listings.Where(l => _directory.Pinned.Contains(l.Id)).ToList();
    private List<RoomListing> Others => _directory is null ? [] :
        _directory.Listings.Where(l => !_directory.Pinned.Contains(l.Id)).ToList();

    protected override async Task OnParametersSetAsync()
    {
        // Only a different listing object resets the confirmation. Switching to Rooms makes sure
        // the confirm section, which only renders there, is visible.
        if (!ReferenceEquals(Preselected, _preselectedSeen))
        {
            _preselectedSeen = Preselected;
            _confirm = Preselected;
            if (Preselected is not null) _tab = Tab.Rooms;
        }
        // Runs on every parameter set, so the directory is refetched whenever the shell passes new
        // parameters, not only on first load.
        await LoadDirectoryAsync();
    }

    private async Task LoadDirectoryAsync()
    {
        _directory = await Rooms.ListRoomsAsync();
        // Must follow the assignment, since RefreshSample reads Others from the new directory.
        RefreshSample();
    }

    /// <summary>
    /// Never reshuffles what's already here: a listing that arrives, changes or leaves just comes
    /// or goes, in place. Only when there is nothing on screen at all (the first result) is
    /// there enough of a room to pick at random, so a busy node still shows more than the first
    /// handful instead of always the same ones.
    /// </summary>
    private void RefreshSample()
    {
        var all = Others;
        // The first time, the sample comes from BrowseRules.Sample; later refreshes never call it
        // again.
        if (_sample is null) { _sample = BrowseRules.Sample(all, Random.Shared); return; }
        // Keeps the old sample's order but swaps in each room's current listing, and drops rooms
        // no longer among the others, for example ones just pinned or delisted.
        var kept = _sample.Select(s => all.FirstOrDefault(o => o.Id == s.Id))
            .OfType<RoomListing>().ToList();
        foreach (var o in all)
        {
            // Tops up from the full list in its own order until there are 6, or all rooms if
            // fewer. With 10 others and 5 survivors, the first unlisted room is added to make 6. A
            // sample already above the cap is left as is.
            if (kept.Count >= Math.Min(6, all.Count)) break;
            if (kept.All(k => k.Id != o.Id)) kept.Add(o);
        }
        _sample = kept;
    }

    private RenderFragment RoomList(IReadOnlyList<RoomListing> listings) => builder =>
    {
        builder.OpenElement(200, "ul");
        builder.AddAttribute(201, "class", "node-list");
        foreach (var l in listings)
        {
            // False when the room is unknown to RoomService or has no state, so such rooms get
            // Join… rather than Open.
            var joined = Rooms.Get(l.Id)?.State?.IsMember(Me) == true;
            var pinned = _directory?.Pinned.Contains(l.Id) == true;
            builder.OpenElement(202, "li");
            // Keying by room id lets Blazor keep each row's DOM and RoomIcon state when listings
            // are added, removed or reordered.
            builder.SetKey(l.Id.ToString());

            builder.OpenElement(203, "span");
            builder.AddAttribute(204, "class", "room-icon");
            builder.OpenComponent<RoomIcon>(205);
            builder.AddComponentParameter(206, "Name", l.Name);
            builder.AddComponentParameter(207, "Url", Rooms.PictureUrl(l.Id) ?? Profiles.ListingPictureUrl(l));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(208, "div");
            builder.AddAttribute(209, "class", "node-meta");
            builder.OpenElement(210, "strong");
            builder.AddContent(211, l.Name);
            builder.CloseElement();
            builder.AddContent(212, " ");
            builder.OpenElement(213, "small");
            builder.AddContent(214, $"· {l.Members} member{(l.Members == 1 ? "" : "s")}");
            builder.CloseElement();
            builder.AddMarkupContent(215, "<br>");
            builder.OpenElement(216, "small");
            builder.AddContent(217, l.Topic);
            builder.CloseElement();
            if (l.Description.Length > 0)
            {
                builder.OpenElement(218, "span");
                builder.AddAttribute(219, "class", "desc");
                builder.AddContent(220, l.Description);
                builder.CloseElement();
            }
            if (l.Tags.Count > 0)
            {
                builder.OpenElement(221, "span");
                builder.AddAttribute(222, "class", "tags");
                foreach (var tag in l.Tags)
                {
                    builder.OpenElement(223, "span");
                    builder.AddAttribute(224, "class", "tag");
                    builder.AddContent(225, "#" + tag);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(226, "div");
            builder.AddAttribute(227, "class", "list-actions");
            // Only the node owner sees Pin, and only for rooms in this node's directory; search
            // results from elsewhere get none.
            if (_directory?.YouAreOwner == true && _directory.Listings.Any(d => d.Id == l.Id))
            {
                builder.OpenElement(228, "button");
                builder.AddAttribute(229, "type", "button");
                builder.AddAttribute(230, "class", "ghost");
                // The pinned value is captured at render time, so the click requests the opposite
                // of what the row showed.
                builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PinAsync(l.Id, !pinned)));
                builder.AddContent(232, pinned ? "Unpin" : "Pin");
                builder.CloseElement();
            }
            if (joined)
            {
                builder.OpenElement(233, "button");
                builder.AddAttribute(234, "type", "button");
                builder.AddAttribute(235, "class", "secondary");
                builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpen.InvokeAsync(l.Id)));
                builder.AddContent(237, "Open");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(238, "button");
                builder.AddAttribute(239, "type", "button");
                // Joining always goes through the confirmation section first; Open is offered
                // instead for rooms the user is already a member of.
                builder.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirm = l));
                builder.AddContent(241, "Join…");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    };

    private async Task QueryChangedAsync(ChangeEventArgs e)
    {
        _query = e.Value?.ToString() ?? "";
        // Taking a number before the early return means clearing the box also invalidates any
        // search still pending or in flight.
        var number = ++_searchNumber;
        if (_query.Trim().Length == 0) { _results = null; _searching = false; return; }
        _searching = true;
        // The debounce: a search runs only if no newer keystroke or submit arrived during the
        // pause. For "c", "ca", "cat" typed quickly, numbers 1 and 2 are stale by then and only 3
        // searches.
        await Task.Delay(BrowseRules.TypingPause);
        if (number == _searchNumber) await RunSearchAsync(number); // still the latest letter typed
    }

    private async Task SearchNowAsync()
    {
        // A fresh number makes a pending debounced run for the same text give up, so submitting
        // never searches twice.
        var number = ++_searchNumber;
        if (_query.Trim().Length > 0) await RunSearchAsync(number);
    }

    private async Task RunSearchAsync(int number)
    {
        var asked = _query.Trim();
        _searching = true;
        var found = await Rooms.SearchAsync(asked);
        // Checked again after the await so that a slow answer to an older query cannot overwrite a
        // newer query's results or clear its Searching state.
        if (number != _searchNumber) return;
        _results = found;
        _searched = asked;
        _searching = false;
    }

    private async Task JoinAsync(RoomListing listing)
    {
        _busy = true;
        // RoomService returns an error message, or null on success. Any earlier error is replaced
        // either way.
        _error = await Rooms.JoinPublicAsync(listing);
        _busy = false;
        if (_error is null)
        {
            // The confirmation closes only on success; on failure it stays open with the error
            // shown below, so the user can retry.
            _confirm = null;
            await OnOpen.InvokeAsync(listing.Id);
        }
    }

    private async Task PinAsync(SealedObjectId room, bool pin)
    {
        _error = await Rooms.PinAsync(room, pin);
        // Reloads even when pinning failed, so pinned and other sections reflect the node's actual
        // state; RefreshSample then drops a newly pinned room from the sample.
        await LoadDirectoryAsync();
    }

    /// <summary>
    /// Builds a short label from a name: "blue team chat" gives "BT", "lobby" gives "LO", "x" gives
    /// "X", and a blank or all-space name gives "#".
    /// </summary>
    internal static string Initials(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "#",
            1 => parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant(),
            _ => $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}"
        };
    }

    private enum Tab
    {
        Rooms,
        Bots
    }
}
