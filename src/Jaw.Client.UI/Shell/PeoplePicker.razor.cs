/*
 * Lets the user choose one or more people and then starts a direct chat or a private group room
 * with them. Each keystroke first lists matching people from local conversations and room members,
 * then waits 250 ms and merges results from the server's handle search. A shared
 * CancellationTokenSource is replaced on every keystroke, so only the newest search may change the
 * list. People found on the server are confirmed through PeopleLookup before they join the picked
 * list, and Enter with no suggestions resolves the typed text instead. StartAsync turns one picked
 * person into OnDirect and two or more into a newly created room passed to OnGroup.
 */
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using Jaw.Core.Rooms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Shell;

public class PeoplePicker : ComponentBase, IDisposable
{
    /// <summary>A single one-to-one conversation.</summary>
    [Parameter] public EventCallback<UserId> OnDirect { get; set; }

    /// <summary>A group conversation among the picked people.</summary>
    [Parameter] public EventCallback<SealedObjectId> OnGroup { get; set; }

    [Parameter] public EventCallback OnCancel { get; set; }
    /// <summary>
    /// Raised with the user and the click's client coordinates when an avatar is clicked, either in
    /// a picked chip or in a suggestion row.
    /// </summary>
    [Parameter] public EventCallback<PersonClick> OnProfile { get; set; }

    [Inject] private ProfileService Profiles { get; set; } = default!;
    [Inject] private IdentityService Identity { get; set; } = default!;
    [Inject] private RoomService Rooms { get; set; } = default!;
    [Inject] private Messenger Messenger { get; set; } = default!;
    [Inject] private PeopleLookup People { get; set; } = default!;
    [Inject] private NodeConnection Connection { get; set; } = default!;

    /// <summary>
    /// People chosen so far, in the order they were added; Add keeps any user from appearing twice.
    /// </summary>
    private readonly List<Person> _picked = new();
    private ElementReference _input;
    private string _query = "";
    private List<Person> _suggestions = new();
    /// <summary>
    /// Warnings returned alongside successful lookups; they are added by PickAsync and
    /// LookUpTypedAsync and rendered below the suggestions.
    /// </summary>
    private readonly List<string> _notes = new();
    /// <summary>
    /// Token source for the newest keystroke's search; replacing it cancels the debounce or
    /// discards the result of any older OnInput still running.
    /// </summary>
    private CancellationTokenSource? _search;
    private string? _error;
    private string _groupName = "";
    /// <summary>
    /// Index into _suggestions for keyboard selection; it is reset to 0 on each input and wraps
    /// around with the arrow keys.
    /// </summary>
    private int _highlight;
    private bool _searching;
    /// <summary>
    /// Set while StartAsync runs, so the start button is disabled and repeated Enter or clicks
    /// return early instead of creating a second room.
    /// </summary>
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings picker");
        builder.OpenElement(2, "section");
        builder.AddMarkupContent(3, "<h3>New chat</h3>");
        builder.AddMarkupContent(4, "<p class=\"muted\"><small>Type a name or @handle and pick from the list. Add one person for a direct chat, or more for a group.</small></p>");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "picker-box");
        // A click anywhere in the chip box moves focus to the text input.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FocusAsync));
        foreach (var person in _picked)
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "picker-chip");

            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "picker-avatar");
            builder.AddAttribute(12, "title", "Profile");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                e => OnProfile.InvokeAsync(new PersonClick(person.User, e.ClientX, e.ClientY))));
            // Stops the avatar click from bubbling to the box, so opening a profile does not also
            // refocus the input.
            builder.AddEventStopPropagationAttribute(14, "onclick", true);
            builder.OpenComponent<Avatar>(15);
            builder.AddComponentParameter(16, "User", person.User);
            builder.AddComponentParameter(17, "Name", person.Name);
            builder.AddComponentParameter(18, "Size", 20);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(20, "span");
            builder.AddContent(21, person.Label);
            builder.CloseElement();

            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "class", "ghost");
            builder.AddAttribute(26, "title", "Remove");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(person)));
            builder.AddEventStopPropagationAttribute(28, "onclick", true);
            builder.AddContent(29, "✕");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "value", _query);
        builder.AddAttribute(32, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        builder.AddAttribute(33, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddAttribute(34, "placeholder", _picked.Count == 0 ? "Name, @handle or user id" : "Add someone else…");
        builder.AddAttribute(35, "autocomplete", "off");
        builder.AddAttribute(36, "spellcheck", "false");
        builder.AddAttribute(37, "aria-label", "Find people");
        builder.AddAttribute(38, "aria-autocomplete", "list");
        // Captures the input element so FocusAsync can focus it after picks and box clicks.
        builder.AddElementReferenceCapture(39, value => _input = value);
        builder.CloseElement();
        builder.CloseElement();

        // Only one of three states is shown: the list, a searching note, or a "nobody found" hint
        // once the search prefix reaches the same two-character threshold OnInput uses.
        if (_suggestions.Count > 0)
        {
            builder.OpenElement(40, "ul");
            builder.AddAttribute(41, "class", "picker-list");
            builder.AddAttribute(42, "role", "listbox");
            for (var i = 0; i < _suggestions.Count; i++)
            {
                var suggestion = _suggestions[i];
                // Copies the loop counter so each row's hover handler captures its own index
                // rather than the final value of i.
                var index = i;

                builder.OpenElement(43, "li");
                builder.AddAttribute(44, "role", "option");
                builder.AddAttribute(45, "aria-selected", index == _highlight);

                builder.OpenElement(46, "button");
                builder.AddAttribute(47, "type", "button");
                builder.AddAttribute(48, "class", index == _highlight ? "active" : null);
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(suggestion)));
                // Hovering moves the highlight, so a following Enter picks the row under the
                // pointer.
                builder.AddAttribute(50, "onmouseover", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _highlight = index; }));

                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "class", "picker-avatar");
                builder.AddAttribute(53, "title", "Profile");
                builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    e => OnProfile.InvokeAsync(new PersonClick(suggestion.User, e.ClientX, e.ClientY))));
                builder.AddEventStopPropagationAttribute(55, "onclick", true);
                builder.OpenComponent<Avatar>(56);
                builder.AddComponentParameter(57, "User", suggestion.User);
                builder.AddComponentParameter(58, "Name", suggestion.Name);
                builder.AddComponentParameter(59, "Size", 32);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(61, "span");
                builder.AddAttribute(62, "class", "who");
                builder.OpenElement(63, "span");
                builder.AddContent(64, suggestion.Name.Length > 0 ? suggestion.Name : suggestion.Label);
                builder.CloseElement();
                builder.OpenElement(66, "small");
                builder.AddContent(67, suggestion.Handle is { } handle ? "@" + handle : "");
                builder.AddContent(68, " ");
                // People who are only known from the server also show their key fingerprint after
                // the handle.
                builder.AddContent(69, suggestion.Known ? "" : "· " + suggestion.User.Key.Fingerprint());
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (_searching)
        {
            builder.AddMarkupContent(70, "<p class=\"muted\"><small>Searching…</small></p>");
        }
        else if (HandleMessages.SearchPrefix(_query).Length >= 2)
        {
            builder.OpenElement(71, "p");
            builder.AddAttribute(72, "class", "muted");
            builder.OpenElement(73, "small");
            builder.AddContent(74, "Nobody found. Press Enter to look up exactly “");
            builder.AddContent(75, _query);
            builder.AddContent(76, "”.");
            builder.CloseElement();
            builder.CloseElement();
        }

        foreach (var note in _notes)
        {
            builder.OpenElement(77, "p");
            builder.AddAttribute(78, "class", "notice");
            builder.OpenElement(79, "small");
            builder.AddContent(80, note);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The name field appears only for a group, meaning two or more picked people; the
        // placeholder lists their labels.
        if (_picked.Count > 1)
        {
            builder.OpenElement(81, "label");
            builder.AddContent(82, "Group name (optional) ");
            builder.OpenElement(83, "input");
            builder.AddAttribute(84, "maxlength", 64);
            builder.AddAttribute(85, "placeholder", string.Join(", ", _picked.Select(p => p.Label)));
            builder.AddAttribute(86, "value", BindConverter.FormatValue(_groupName));
            // The binder updates _groupName on change, meaning when the field is committed, not on
            // every keystroke.
            builder.AddAttribute(87, "onchange", EventCallback.Factory.CreateBinder(this, value => _groupName = value!, _groupName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "row");
        builder.OpenElement(90, "button");
        builder.AddAttribute(91, "type", "button");
        builder.AddAttribute(92, "disabled", _picked.Count == 0 || _busy);
        builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAsync));
        // The count adds one for the current user, so three picked people show "Start group chat
        // (4 people)".
        builder.AddContent(94, _picked.Count > 1 ? $"Start group chat ({_picked.Count + 1} people)" : "Start chat");
        builder.CloseElement();
        builder.OpenElement(96, "button");
        builder.AddAttribute(97, "type", "button");
        builder.AddAttribute(98, "class", "ghost");
        builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddContent(100, "Cancel");
        builder.CloseElement();
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(101, "p");
            builder.AddAttribute(102, "role", "alert");
            builder.AddAttribute(103, "class", "error");
            builder.AddContent(104, _error);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Focus can be set only after the first render, because the input reference is captured during
    /// rendering.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await FocusAsync();
        }
    }

    private async Task FocusAsync()
    {
        // An InvalidOperationException from focusing is swallowed; the picker still works without
        // focus.
        try { await _input.FocusAsync(); } catch (InvalidOperationException) { }
    }

    // --- suggestions -------------------------------------------------------------------------

    private async Task OnInput(ChangeEventArgs e)
    {
        _query = e.Value?.ToString() ?? "";
        _error = null;

        // The previous token source is cancelled before it is replaced, so its pending delay
        // throws or its post-search check returns.
        _search?.Cancel();
        _search?.Dispose();
        _search = new CancellationTokenSource();
        var token = _search.Token;

        // Local matches replace the list immediately, before any server round trip.
        _suggestions = Known(_query);
        _highlight = 0;

        // People not in any conversation need the server. Debounce, so typing doesn't send a
        // lookup per keystroke, and stale answers are dropped by the token.
        var prefix = HandleMessages.SearchPrefix(_query);
        // The server is asked only when the prefix has at least two characters and the connected
        // node reports the "handle-search" feature.
        _searching = prefix.Length >= 2 && Connection.Supports("handle-search");
        if (!_searching)
        {
            return;
        }

        try
        {
            // A newer keystroke within 250 ms cancels this delay, which throws
            // TaskCanceledException and is caught below. The search call itself gets no token, so
            // the check after it drops answers that arrive after newer input.
            await Task.Delay(250, token);
            var holders = await Connection.SearchHandlesAsync(prefix);

            if (token.IsCancellationRequested)
            {
                return;
            }

            // Builds the merge on a copy of the current suggestions. A server holder already in
            // the list gains its handle, and a new holder is appended unless it is the current
            // user or already picked.
            var people = _suggestions.ToList();
            foreach (var holder in holders)
            {
                var claim = holder.Holder;
                var existing = people.FindIndex(p => p.User == claim.Id);
                if (existing >= 0)
                {
                    // The with expression keeps Known true for a local match, so PickAsync adds it
                    // without confirming the handle.
                    people[existing] = people[existing] with { Handle = claim.Handle };
                }
                else if (claim.Id != Identity.UserId && _picked.All(p => p.User != claim.Id))
                {
                    people.Add(new Person(claim.Id, NameOf(claim.Id), claim.Handle, Known: false));
                }
            }

            // At most ten suggestions survive: up to six local matches and a possible pasted id,
            // followed by server results.
            _suggestions = people.Take(10).ToList();
        }
        catch (TaskCanceledException)
        {
        }
        finally
        {
            // Only the search that is still current clears the flag; a cancelled one leaves
            // _searching to the newer search that replaced it.
            if (!token.IsCancellationRequested)
            {
                _searching = false;
            }
        }
    }

    /// <summary>People already known, matched locally and listed before any server results.</summary>
    private List<Person> Known(string query)
    {
        // Surrounding spaces and leading @ signs are removed, so " @ann" matches on "ann"; an
        // empty result yields no suggestions.
        var q = query.Trim().TrimStart('@');
        if (q.Length == 0)
        {
            return [];
        }

        // Candidates come from conversation partners and from members of rooms whose state is
        // loaded, with names refined by Profiles. The current user and anyone already picked are
        // dropped, and DistinctBy keeps the first entry per user, so a conversation entry beats a
        // room entry. Names containing q are kept, prefix matches sort first because false orders
        // before true, then alphabetically, capped at six.
        var people = Messenger.Conversations
            .Select(c => new { User = c.Partner, Name = c.PartnerName })
            .Concat(Rooms.Rooms.Where(r => r.State is not null)
                .SelectMany(r => r.State!.Members.Keys)
                .Select(u => new { User = u, Name = Rooms.NameOf(u) }))
            .Select(p => new { p.User, Name = Profiles.NameOf(p.User, p.Name) })
            .Where(p => p.User != Identity.UserId && _picked.All(x => x.User != p.User))
            .DistinctBy(p => p.User)
            .Where(p => p.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => !p.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase))
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Take(6)
            .Select(p => new Person(p.User, p.Name, Handle: null, Known: true))
            .ToList();

        // A full user id pasted by hand is offered directly.
        if (q.Length > 32 && TryParseUser(q, out var typed) &&
            typed != Identity.UserId &&
            people.All(p => p.User != typed))
        {
            // Inserted at index 0 so the pasted id leads the list and gets the default highlight.
            people.Insert(0, new Person(typed!, NameOf(typed!), Handle: null, Known: false));
        }

        return people;
    }

    private string NameOf(UserId user)
    {
        // A non-empty conversation partner name is preferred. Otherwise the room name is used, but
        // a room name equal to the key fingerprint counts as no name and passes "" to Profiles.
        var conversation = Messenger.Get(user);
        if (!string.IsNullOrEmpty(conversation?.PartnerName))
        {
            return Profiles.NameOf(user, conversation!.PartnerName);
        }

        var shared = Rooms.NameOf(user);
        return Profiles.NameOf(user, shared == user.Key.Fingerprint() ? "" : shared);
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // Cases are tried in order. Enter picks the highlighted suggestion if there is one,
        // otherwise resolves non-empty typed text, otherwise starts the chat when someone is
        // picked.
        switch (e.Key)
        {
            case "ArrowDown" when _suggestions.Count > 0:
                // With three suggestions, ArrowDown from 2 gives (2 + 1) % 3 = 0, back to the top.
                _highlight = (_highlight + 1) % _suggestions.Count;
                break;
            case "ArrowUp" when _suggestions.Count > 0:
                // Adding Count before subtracting avoids a negative remainder: with three
                // suggestions, ArrowUp from 0 gives (0 + 3 - 1) % 3 = 2.
                _highlight = (_highlight + _suggestions.Count - 1) % _suggestions.Count;
                break;
            case "Enter" when _suggestions.Count > 0:
                // Clamping keeps a stale highlight from indexing past the end of the list.
                await PickAsync(_suggestions[Math.Clamp(_highlight, 0, _suggestions.Count - 1)]);
                break;
            case "Enter" when _query.Trim().Length > 0:
                await LookUpTypedAsync();
                break;
            case "Enter" when _picked.Count > 0:
                await StartAsync();
                break;
            // Backspace in an empty input removes the last chip.
            case "Backspace" when _query.Length == 0 && _picked.Count > 0:
                Remove(_picked[^1]);
                break;
            case "Escape":
                await OnCancel.InvokeAsync();
                break;
        }
    }

    private async Task PickAsync(Person person)
    {
        _error = null;

        // A suggestion found on the server is confirmed before it joins the picker.
        if (person.Handle is { } handle && !person.Known)
        {
            var resolved = await People.ResolveAsync("@" + handle);
            if (resolved.User != person.User)
            {
                _error = resolved.Problem ?? $"Couldn't confirm who @{handle} is.";
                return;
            }

            if (resolved.Problem is { } note)
            {
                _notes.Add(note);
            }
        }

        Add(person);
    }

    /// <summary>Enter with no suggestions: resolve what's typed.</summary>
    private async Task LookUpTypedAsync()
    {
        // Resolves the whole typed text. No user means the lookup's problem text is shown as the
        // error, and resolving to the current user is refused.
        var resolved = await People.ResolveAsync(_query);
        if (resolved.User is null)
        {
            _error = resolved.Problem;
            return;
        }

        if (resolved.User == Identity.UserId)
        {
            _error = "That's you.";
            return;
        }

        if (resolved.Problem is { } note)
        {
            _notes.Add(note);
        }

        Add(new Person(resolved.User, NameOf(resolved.User), resolved.Handle, Known: false));
    }

    private void Add(Person person)
    {
        // Adding someone already picked is a no-op for the list, but the query, suggestions and
        // searching flag are still cleared and focus returns to the input without being awaited.
        if (_picked.All(p => p.User != person.User))
        {
            _picked.Add(person);
        }

        _query = "";
        _suggestions = [];
        _searching = false;
        _ = FocusAsync();
    }

    private void Remove(Person person)
    {
        // Person is a record, so Remove matches by value: user, name, handle and Known must all be
        // equal.
        _picked.Remove(person);
    }

    private async Task StartAsync()
    {
        if (_picked.Count == 0 || _busy)
        {
            return;
        }

        _busy = true;
        try
        {
            // One person needs no room; the direct-chat callback handles it and the finally block
            // still clears _busy.
            if (_picked.Count == 1)
            {
                await OnDirect.InvokeAsync(_picked[0].User);
                return;
            }

            // A non-null CannotCreateRooms value is shown as the reason and blocks group creation.
            if (Rooms.CannotCreateRooms is { } why)
            {
                _error = why;
                return;
            }

            // The group name is trimmed and may be empty. Members are the distinct picked users,
            // in a private single-channel room.
            var id = await Rooms.CreateAsync(
                _groupName.Trim(), "", RoomKind.SingleChannel, RoomVisibility.Private,
                [.. _picked.Select(p => p.User).Distinct()]);

            await OnGroup.InvokeAsync(id);
        }
        finally
        {
            // Runs on every exit, including the early returns and exceptions, so the start button
            // is enabled again.
            _busy = false;
        }
    }

    private static bool TryParseUser(string text, out UserId? user)
    {
        try
        {
            // Only FormatException and ArgumentException count as "not an id"; any other exception
            // from Parse propagates.
            user = UserId.Parse(text);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            user = null;
            return false;
        }
    }

    private sealed record Person(UserId User, string Name, string? Handle, bool Known)
    {
        public string Label => Handle is null ? (Name.Length > 0 ? Name : User.Key.Fingerprint()) : "@" + Handle;
    }

    public void Dispose()
    {
        // Cancels any pending debounce so a search still running after disposal returns without
        // updating the list.
        _search?.Cancel();
        _search?.Dispose();
    }
}
