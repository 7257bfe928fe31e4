/*
 * Runs the node-apps page: it loads the node's featured adverts on start, searches adverts as the
 * person types, checks each advert's claimed per-app id with a lookup on the node connection, and
 * opens a remote session for a chosen app. Rendering switches among three modes by state: an open
 * app (_open), a trust card for a chosen but untrusted app (_chosen), or the browse lists. Any
 * _error shows below whichever mode is active. Two counters guard the asynchronous work: _typed
 * lets only the newest search replace the list, and _opening lets a close or dispose cancel an
 * open that is still setting up its path. Opening goes from ChooseAsync to OpenAsync, which sends
 * a first Open request through SendAsync; later presses reach the same SendAsync through ActAsync.
 */
using Jaw.Core.Crypto;
using Jaw.Core.NodeApps;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Client.UI.Shell;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.NodeApps;

/// <summary>
/// Discovery, trust, session and display for node apps (NODE-APPS.md). Every action goes
/// through <see cref="NodeAppClient"/>: this page only renders what it says, and the
/// one same-stranger rule means an app's own buttons appear as plain ones for the user and
/// every watcher.
/// </summary>
public class AppsView : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// These are injected by the framework before OnInitializedAsync runs; the null! initialisers
    /// only silence the nullable warning.
    /// </summary>
    [Inject] private ILocalStore Store { get; set; } = null!;
    [Inject] private IdentityService Identity { get; set; } = null!;
    [Inject] private NodeConnection Connection { get; set; } = null!;

    /// <summary>
    /// This stays null until a search finishes after the box was last emptied, and null renders as
    /// "Searching…". An empty list renders the no-match note with _searched instead.
    /// </summary>
    private IReadOnlyList<NodeAppAdvert>? _results;
    private string _query = "";
    private IReadOnlyList<NodeAppAdvert> _featured = Array.Empty<NodeAppAdvert>();

    // What's currently on the screen, and how much was typed turns over: a slow answer to an
    // older word never overwrites a newer one's list, and never blanks the visible one.
    private string _searched = "";
    /// <summary>
    /// QueryChangedAsync and SearchAsync share this counter. Each keystroke and each search bumps
    /// it, so a later bump from either one makes an earlier pending wait or reply stale.
    /// </summary>
    private int _typed;

    private NodeAppAdvert? _chosen;       // open, trust question pending
    private NodeAppAdvert? _open;         // the app in use
    private RemoteAppSession? _session;
    private int _opening;                 // bumped by each open, close and dispose
    /// <summary>
    /// This is the last screen the app returned. It is kept when a later request fails, so the
    /// person still sees something.
    /// </summary>
    private Screen? _screen;
    /// <summary>
    /// Bound to the trust card's checkbox, and reset to false each time a trust card is shown.
    /// </summary>
    private bool _alwaysTrust;
    /// <summary>
    /// True only for the span of RunAsync. It drives the waiting note and disables the open button.
    /// </summary>
    private bool _busy;
    private string? _error;

    // An app's verified id, checked at most once per advert: whoever searched for it may
    // never have known this id (the id comes from the app, not from the person searching).
    private readonly Dictionary<PublicKey, string> _verified = new();

    private NodeAppClient? _client;
    /// <summary>
    /// Built lazily on first use, after injection has filled Connection, Identity and Store.
    /// </summary>
    private NodeAppClient Client => _client ??= new(Connection, Identity, Store);

    /// <summary>
    /// Set from the featured call. It shows the Feature buttons and the owner note.
    /// </summary>
    private bool _youAreOwner;

    protected override Task OnInitializedAsync() => LoadFeaturedAsync();

    /// <summary>
    /// Replaces the owner flag and the featured list together, then verifies their app ids, so
    /// after a feature change the list reflects what the node now holds.
    /// </summary>
    private async Task LoadFeaturedAsync()
    {
        (_youAreOwner, _featured) = await Connection.FeaturedNodeAppsAsync();
        await CheckAppIdsAsync(_featured);
    }

    // Type and the list follows: wait for a pause in the typing, then search. A search sent
    // is still answered, so the rule is just to wait.
    private async Task QueryChangedAsync(ChangeEventArgs e)
    {
        _query = e.Value?.ToString() ?? "";
        // For example, typing "ch" bumps _typed to 1, then to 2. After the pause only the wait
        // that started at 2 still matches, so one search goes out for "ch".
        int mine = ++_typed;
        await Task.Delay(BrowseRules.TypingPause);
        // SearchAsync bumps _typed again, so a keystroke that arrives during the search marks its
        // reply stale.
        if (mine == _typed) await SearchAsync();
    }

    private async Task SearchAsync()
    {
        string query = _query.Trim();
        // An emptied box drops the list at once, without a request. When reached from
        // QueryChangedAsync, that method's bump already makes any search still in flight stale.
        if (query.Length == 0) { _results = null; return; }

        int mine = ++_typed;          // only the newest request may show its list
        var found = await Connection.SearchNodeAppAdvertsAsync(query);
        // Ids are verified before the staleness check, so even a reply that is thrown away still
        // fills _verified for later lists.
        await CheckAppIdsAsync(found);
        if (mine != _typed) return;   // the person kept typing while it travelled
        (_results, _searched) = (found, query);
    }

    private bool IsFeatured(NodeAppAdvert app) => _featured.Any(f => f.Id == app.Id);

    private async Task FeatureAsync(NodeAppAdvert app, bool featured)
    {
        _error = null;
        var reply = await Connection.FeatureNodeAppAsync(app.Id, featured);
        if (!reply.Ok) _error = reply.Message;
        // The featured list is reloaded even when the node refuses, so the buttons show the node's
        // real state alongside its message.
        await LoadFeaturedAsync();
    }

    /// <summary>The same rendering for the search results and for the list the node features.</summary>
    private RenderFragment AppList(IReadOnlyList<NodeAppAdvert> apps) => builder =>
    {
        // Sequence numbers are fixed per source position, as the renderer's diff expects, so every
        // item in the loop reuses numbers 2 to 33.
        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "setup-list");
        foreach (var app in apps)
        {
            builder.OpenElement(2, "li");
            builder.AddAttribute(3, "class", "app-listing");
            // Keying each item by its app key lets the diff match items across re-renders when the
            // list order or contents change.
            builder.SetKey(app.Id);

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "what");
            builder.OpenElement(6, "strong");
            builder.AddContent(7, app.Name);
            builder.CloseElement();
            builder.AddMarkupContent(8, " ");
            builder.OpenElement(9, "small");
            builder.AddAttribute(10, "class", "muted");
            if (VerifiedAppId(app) is { } appId)
            {
                builder.OpenElement(11, "span");
                builder.AddContent(12, "nodeapp://");
                builder.AddContent(13, appId);
                builder.AddContent(14, " · ");
                builder.CloseElement();
            }
            builder.AddContent(15, "app ");
            builder.OpenElement(16, "code");
            builder.AddContent(17, app.Id.Fingerprint());
            builder.CloseElement();
            builder.AddContent(18, " · one session per person");
            builder.CloseElement();
            if (app.Description.Length > 0)
            {
                builder.OpenElement(19, "small");
                builder.AddContent(20, app.Description);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(21, " ");

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "actions");
            if (_youAreOwner)
            {
                // The lambda captures featured at render time, so a click always asks for the
                // opposite of what was rendered.
                bool featured = IsFeatured(app);
                builder.OpenElement(24, "button");
                builder.AddAttribute(25, "type", "button");
                builder.AddAttribute(26, "class", "secondary");
                builder.AddAttribute(27, "title", featured ? "Stop featuring it on this node" : "Feature it for everyone on this node");
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FeatureAsync(app, !featured)));
                builder.AddContent(29, featured ? "Unfeature" : "Feature");
                builder.CloseElement();
            }
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "type", "button");
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseAsync(app)));
            builder.AddContent(33, "Open");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>An app's verified per-app id, or null: a name or a displayed string without the
    /// key behind it verifies nothing (NODE-APPS.md; URI SCHEME.md).</summary>
    private string? VerifiedAppId(NodeAppAdvert app)
        => _verified.TryGetValue(app.Id, out string? appId) && appId == app.AppId ? appId : null;

    /// <summary>
    /// Adverts with no per-app id, or already verified for that same id, are skipped, and the rest
    /// are looked up one after another. Only a lookup that returns this advert's own key records
    /// the pair. A mismatch records nothing, so that advert shows only its key fingerprint.
    /// </summary>
    private async Task CheckAppIdsAsync(IReadOnlyList<NodeAppAdvert> adverts)
    {
        foreach (var app in adverts.Where(a => a.AppId.Length > 0 && VerifiedAppId(a) is null))
            if (await Connection.LookupAppIdAsync(app.AppId) == app.Id) _verified[app.Id] = app.AppId;
    }

    /// <summary>
    /// Any stored value under this key counts as trust, because ChooseAsync only tests for
    /// non-null.
    /// </summary>
    private static string TrustKey(NodeAppAdvert app) => $"nodeapp-trust:{app.Id}";

    private async Task ChooseAsync(NodeAppAdvert app)
    {
        _error = null;
        // An app trusted before skips the card and opens at once.
        if (await Store.LoadAsync(TrustKey(app)) is not null)
        {
            await OpenAsync(app);
            return;
        }
        // Each new card starts unticked, so one app's choice does not carry over to the next.
        _alwaysTrust = false;
        _chosen = app;
    }

    private async Task OpenAsync(NodeAppAdvert app)
    {
        // The trust mark is saved before the session is tried, so it stays even if opening fails.
        if (_alwaysTrust) await Store.SaveAsync(TrustKey(app), new byte[] { 1 });
        _chosen = null;
        _open = app;
        _screen = null;
        // Bumping here also makes any earlier open that is still setting up discard its session.
        int mine = ++_opening;
        await RunAsync(async () =>
        {
            var (session, error) = await RemoteAppSession.OpenAsync(Connection, app);
            // Closed or disposed while the path was being set up: this session is no longer wanted.
            if (mine != _opening) { if (session is not null) await session.DisposeAsync(); return; }
            // A failed open clears _open while _chosen is already null, so the view returns to the
            // lists with the error shown.
            if (session is null) { _error = error; _open = null; return; }
            _session = session;
            // The first Open request fetches the app's starting screen.
            await SendAsync(AppRequestKind.Open, null);
        });
    }

    /// <summary>
    /// Each press runs as busy work, so the screen view gets Waiting=true until the reply arrives.
    /// </summary>
    private Task ActAsync(ScreenAction action) => RunAsync(() => SendAsync(AppRequestKind.Act, action));

    private async Task SendAsync(AppRequestKind kind, ScreenAction? action)
    {
        // After a close, a press finds no session and does nothing.
        if (_session is not { } session) return;
        // The key is disposed at the end of the method, after both possible sends.
        using var key = await Client.KeyForAsync(session.Advert.Id);
        if (key is null) { _error = "Unlock Jaw first."; return; }

        var (screen, error) = await session.SendAsync(key, kind, action);
        // The app keeps asking for the screen it knows; only when the person was already
        // looking at one like it does showing it again add information. Otherwise the
        // honest message stands: what WAS shown is not something to hand back.
        if (screen is null && kind == AppRequestKind.Act && NodeAppMessages.IsScreenChanged(error))
        {
            // The retry's own error is dropped. If the retry also fails, the original
            // screen-changed error stays.
            var (now, _) = await session.SendAsync(key, AppRequestKind.Open, null);
            if (now is not null)
            {
                screen = now;
                error = "The screen changed just before your press (someone else used it, or the app was updated), so your press wasn't sent. This is how it looks now.";
            }
        }
        // A reply without a screen leaves the previous screen in place, while _error always takes
        // whatever this send produced.
        if (screen is not null) _screen = screen;
        _error = error;
    }

    private async Task CloseAsync()
    {
        // Bumping _opening first makes an open still in flight dispose its session when it
        // returns.
        _opening++;
        _open = null;
        _screen = null;
        _error = null;
        // _session is cleared before the await, so a second close or a dispose during it finds
        // nothing to dispose.
        if (_session is { } session) { _session = null; await session.DisposeAsync(); }
    }

    private async Task RunAsync(Func<Task> work)
    {
        // Rendering before the await shows the waiting note straight away. The finally clears
        // _busy even when work throws, and the exception still reaches the caller.
        _busy = true;
        _error = null;
        StateHasChanged();
        try { await work(); }
        finally { _busy = false; }
    }

    public async ValueTask DisposeAsync()
    {
        // Runs when the component goes away. It takes the same two steps as CloseAsync but leaves
        // the display state alone.
        _opening++;
        if (_session is not null) { var session = _session; _session = null; await session.DisposeAsync(); }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings apps");
        // The modes are exclusive and checked in order: an open app wins over a pending trust
        // card, which wins over the browse lists.
        if (_open is { } open)
        {
            builder.OpenElement(2, "section");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "row");
            builder.AddAttribute(5, "style", "justify-content: space-between");
            builder.OpenElement(6, "h3");
            builder.AddContent(7, open.Name);
            builder.CloseElement();
            builder.AddMarkupContent(8, " ");
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "type", "button");
            builder.AddAttribute(11, "class", "secondary");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            builder.AddContent(13, "Close");
            builder.CloseElement();
            builder.CloseElement();
            // NODE-APPS.md "Known limitations": a lone node serves the app and every
            // forwarder, so every special unit it sees is its own. Saying so is kinder
            // than the trust card's generalities.
            if (_session?.Alone == true)
            {
                builder.AddMarkupContent(14, "<p class=\"muted\"><small>This network has a single node, so it runs the app and every forwarder: nothing is hidden from it.</small></p>");
            }
            if (_screen is { } screen)
            {
                builder.OpenComponent<AppScreenView>(15);
                builder.AddComponentParameter(16, "Screen", screen);
                builder.AddComponentParameter(17, "AppName", open.Name);
                builder.AddComponentParameter(18, "Waiting", _busy);
                // The screen view reports each press back through this callback to ActAsync.
                builder.AddComponentParameter(19, "OnAction", EventCallback.Factory.Create<ScreenAction>(this, ActAsync));
                builder.CloseComponent();
            }
            if (_busy)
            {
                builder.OpenElement(20, "p");
                builder.AddAttribute(21, "class", "muted");
                builder.OpenElement(22, "small");
                // No session yet means RunAsync is still inside the open's path setup.
                builder.AddContent(23, _session == null ? "Setting up a private path through forwarders…" : "Waiting for the app (through forwarders, a few seconds)…");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (_chosen is { } chosen)
        {
            builder.OpenElement(24, "section");
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "app-trust-card");

            builder.OpenElement(27, "p");
            builder.OpenElement(28, "strong");
            builder.AddContent(29, chosen.Name);
            builder.CloseElement();
            builder.AddContent(30, " ");
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "muted");
            if (VerifiedAppId(chosen) is { } appId)
            {
                builder.OpenElement(33, "span");
                builder.AddContent(34, "· nodeapp://");
                builder.AddContent(35, appId);
                builder.CloseElement();
            }
            // The per-app id is the thing to compare with the author: one
            // without the other is no identity at all (CLI walkthrough 10).
            builder.AddContent(36, "· app ");
            builder.OpenElement(37, "code");
            builder.AddContent(38, chosen.Id.Fingerprint());
            builder.CloseElement();
            builder.AddContent(39, " · one session per person");
            builder.CloseElement();
            builder.CloseElement();

            if (chosen.Description.Length > 0)
            {
                builder.OpenElement(40, "p");
                builder.AddContent(41, chosen.Description);
                builder.CloseElement();
            }
            // PRODUCT-SHAPE.md section 10, in plain words: the person answers for their own judgment, not for a shared one.
            builder.AddMarkupContent(42, "<p>Apps are run by unknown people on unknown nodes, possibly your own. The app and its node can see and keep everything you send it. Jaw will never ask for your passphrase inside an app.</p>\n");
            builder.AddMarkupContent(43, "<p class=\"muted\"><small>The app sees a separate key for you, never your Jaw identity. Your requests go through three forwarders: none of them learns both who you are and which app.</small></p>\n");

            builder.OpenElement(44, "label");
            builder.AddAttribute(45, "class", "row");
            builder.OpenElement(46, "input");
            builder.AddAttribute(47, "type", "checkbox");
            builder.AddAttribute(48, "checked", BindConverter.FormatValue(_alwaysTrust));
            // This is two-way checkbox binding. The binder writes the new value into _alwaysTrust,
            // and SetUpdatesAttributeName tells the renderer that the browser changes "checked"
            // itself.
            builder.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _alwaysTrust = value, _alwaysTrust));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(50, " Always trust this app");
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n");

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "row");
            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "type", "button");
            builder.AddAttribute(56, "disabled", _busy);
            // OpenAsync reads _alwaysTrust at the click, so the box's state at that moment decides
            // whether trust is saved.
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(chosen)));
            builder.AddContent(58, "I understand, open it");
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n");
            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "type", "button");
            builder.AddAttribute(62, "class", "secondary");
            // Not now only hides the card; nothing is stored.
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _chosen = null));
            builder.AddContent(64, "Not now");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Featured first (the node's chosen ones), then whatever is being typed: two
            // sections, never one list blinking between two answers.
            if (_featured.Count > 0)
            {
                builder.OpenElement(65, "section");
                builder.AddMarkupContent(66, "<h3>Featured on this node</h3>\n");
                builder.AddContent(67, AppList(_featured));
                builder.CloseElement();
            }

            builder.OpenElement(68, "section");
            builder.AddMarkupContent(69, "<h3>Find an app</h3>\n");
            builder.OpenElement(70, "form");
            builder.AddAttribute(71, "class", "search-box");
            // Submitting the form with Enter searches at once, skipping the typing pause.
            builder.AddAttribute(72, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SearchAsync));
            builder.OpenElement(73, "input");
            builder.AddAttribute(74, "type", "search");
            builder.AddAttribute(75, "value", _query);
            builder.AddAttribute(76, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, QueryChangedAsync));
            builder.AddAttribute(77, "placeholder", "Start typing an app's name or what it does");
            builder.AddAttribute(78, "autocomplete", "off");
            builder.AddAttribute(79, "aria-label", "Find an app");
            builder.CloseElement();
            builder.CloseElement();
            // The note branches follow the trimmed text, as SearchAsync does, so spaces alone
            // count as empty.
            if (_query.Trim().Length == 0)
            {
                builder.AddMarkupContent(80, "<p class=\"muted search-note\"><small>Apps appear as you type: a letter or two finds names that start with them; more finds what apps do too.</small></p>");
            }
            else if (_results is null)
            {
                builder.AddMarkupContent(81, "<p class=\"muted search-note\"><small>Searching…</small></p>");
            }
            else if (_results.Count == 0)
            {
                builder.OpenElement(82, "p");
                builder.AddAttribute(83, "class", "muted search-note");
                builder.AddContent(84, "No apps match \"");
                // _searched names the query this empty list answered. It may lag behind the box
                // while a newer search travels.
                builder.AddContent(85, _searched);
                builder.AddContent(86, "\".");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(87, "div");
                builder.AddAttribute(88, "class", "search-results");
                builder.AddContent(89, AppList(_results));
                builder.CloseElement();
            }
            if (_youAreOwner)
            {
                builder.AddMarkupContent(90, "<p class=\"muted\" style=\"margin-top: 0.8rem\"><small>You own this node: featured apps show for everyone who uses it, above the search.</small></p>");
            }
            builder.CloseElement();
        }

        // Errors show under every mode, so a failed open, send or feature request stays visible
        // wherever the person is.
        if (_error is not null)
        {
            builder.OpenElement(91, "p");
            builder.AddAttribute(92, "role", "alert");
            builder.AddAttribute(93, "class", "error notice");
            builder.AddContent(94, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
