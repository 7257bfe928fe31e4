/*
 * Shows a NodeApp room channel in two stages: first a trust card with the app's fingerprint, its
 * session mode and an always-trust checkbox, then, once the owner opens it, the app's current
 * screen drawn by AppScreenView. Opening, pressing and background refreshes all go through one
 * AppChannelClient, which is built lazily and disposed when the entry/channel pair changes or the
 * view is disposed. OnParametersSetAsync closes the old session for a new pair, and opens at once
 * when a trust flag for the app is in the local store. OpenAsync and ActAsync run through
 * RunAsync, which owns the busy flag and the error text. Both keep the last screen when a call
 * returns none.
 */
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.NodeApps;
using Jaw.Core.Rooms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.NodeApps;

/// <summary>
/// A <see cref="RoomChannelKind.NodeApp"/> channel's whole surface (DESIGN §6.9): the trust
/// card the owner is shown before a stranger's code ever runs, then what the app's node
/// renders. Every control shown belongs to the app, and so does what a press sends.
/// Jaw itself never asks for a key, identity, or passphrase inside these (constitution III.1).
/// </summary>
public class AppChannelView : ComponentBase, IAsyncDisposable
{
    [Parameter, EditorRequired]
    public RoomEntry Entry { get; set; } = null!;

    [Parameter, EditorRequired]
    public RoomChannel Channel { get; set; } = null!;

    [Inject] private ILocalStore Store { get; set; } = null!;
    [Inject] private IdentityService Identity { get; set; } = null!;
    [Inject] private RoomService Rooms { get; set; } = null!;
    [Inject] private NodeConnection Connection { get; set; } = null!;

    /// <summary>
    /// Created by the first OpenAsync and reused until CloseAsync; its Updated event drives
    /// OnUpdated.
    /// </summary>
    private AppChannelClient? _client;
    /// <summary>
    /// Null means the trust card is drawn; set once an open returns a screen.
    /// </summary>
    private Screen? _screen;
    /// <summary>
    /// True while an open or action is in flight: it disables the open button, tells AppScreenView
    /// to wait and makes OnUpdated skip its refresh.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Bound to the checkbox, and read only when OpenAsync runs.
    /// </summary>
    private bool _alwaysTrust;
    private string? _error;
    /// <summary>
    /// Key of the entry and channel last shown, for example entry "r1" with channel "c2" gives
    /// "r1:c2".
    /// </summary>
    private string? _shownFor;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings app-channel");
        // Once a session has returned a screen, the app's surface replaces the trust card.
        if (_screen is { } screen)
        {
            builder.OpenElement(2, "section");
            if (_client?.Alone == true)
            {
                builder.AddMarkupContent(3, "<p class=\"muted\"><small>This network has a single node, so it runs the app and every forwarder: nothing is hidden from it.</small></p>");
            }
            builder.OpenComponent<AppScreenView>(4);
            builder.AddComponentParameter(5, "Screen", screen);
            // Falls back to the channel's own name until the client has the app's advert.
            builder.AddComponentParameter(6, "AppName", _client?.Advert?.Name ?? Channel.Name);
            builder.AddComponentParameter(7, "Waiting", _busy);
            builder.AddComponentParameter(8, "OnAction", EventCallback.Factory.Create<ScreenAction>(this, ActAsync));
            builder.CloseComponent();
            if (_busy)
            {
                builder.AddMarkupContent(9, "<p class=\"muted\"><small>Waiting for the app (through forwarders, a few seconds)…</small></p>");
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(10, "section");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "app-trust-card");

            builder.OpenElement(13, "p");
            builder.OpenElement(14, "strong");
            builder.AddContent(15, "#");
            builder.AddContent(16, Channel.Name);
            builder.CloseElement();
            builder.AddContent(17, " ");
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "muted");
            builder.AddContent(20, "· app ");
            builder.OpenElement(21, "code");
            builder.AddContent(22, Channel.App?.Fingerprint());
            builder.CloseElement();
            builder.AddContent(23, " · ");
            builder.AddContent(24, Mode);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(26, "<p>Apps are run by unknown people on unknown nodes, possibly your own. The app and its node can see and keep everything you send it. Jaw will never ask for your passphrase inside an app.</p>");

            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "muted");
            builder.OpenElement(29, "small");
            builder.AddContent(30, Channel.AppMode == SessionMode.RoomPseudonyms
                ? "Everyone in this channel shares one session. The app can tell members apart, by a name it can't link to anyone."
                : "Everyone in this channel shares one session, and the app can't tell who is who.");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(32, "label");
            builder.AddAttribute(33, "class", "row");
            builder.OpenElement(34, "input");
            builder.AddAttribute(35, "type", "checkbox");
            // Two-way binding: onchange writes _alwaysTrust, and SetUpdatesAttributeName keeps the
            // rendered checked attribute in step with what the browser changed.
            builder.AddAttribute(36, "checked", BindConverter.FormatValue(_alwaysTrust));
            builder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _alwaysTrust = value, _alwaysTrust));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(38, " Always trust this app");
            builder.CloseElement();

            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            // Disabled while busy, so a second press can't start another open over the first.
            builder.AddAttribute(42, "disabled", _busy);
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));
            builder.AddContent(44, _busy ? "Setting up a private path through forwarders…" : "I understand, open it");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        if (_error != null)
        {
            builder.OpenElement(45, "p");
            builder.AddAttribute(46, "role", "alert");
            builder.AddAttribute(47, "class", "error notice");
            builder.AddContent(48, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        var shown = Entry.Id + ":" + Channel.Id;
        // The parent can set the same parameters again on a re-render; returning here keeps the
        // running session instead of tearing it down.
        if (_shownFor == shown)
        {
            return;
        }
        _shownFor = shown;
        // A different pair means a different channel, so the old client is disposed and its screen
        // and error are cleared before anything else happens.
        await CloseAsync();

        // Always trust (KS3): once a device has opened this channel and said it trusts it, it
        // opens with no card in future. Nothing changes on the wire.
        if (await Store.LoadAsync(TrustKey) != null)
        {
            await OpenAsync();
        }
    }

    private string Mode => Channel.AppMode switch
    {
        SessionMode.RoomPseudonyms => "shared, telling members apart",
        _ => "shared in the room",
    };

    /// <summary>
    /// Only the presence of a value under this key matters; the stored byte itself is never read.
    /// </summary>
    private string TrustKey => "nodeapp-trust:" + Channel.App;

    private async Task OpenAsync()
    {
        // The trust flag is written only as part of an open, so ticking the box without pressing
        // open stores nothing.
        if (_alwaysTrust)
        {
            await Store.SaveAsync(TrustKey, [1]);
        }
        if (_client is null)
        {
            _client = new AppChannelClient(Connection, Rooms, new NodeAppClient(Connection, Identity, Store), Store);
            _client.Updated += OnUpdated;
        }
        await RunAsync(async () =>
        {
            var (screen, error) = await _client.OpenAsync(Entry, Channel);
            // A null screen, for example alongside an error, keeps the last screen shown, with the
            // error rendered below it.
            _screen = screen ?? _screen;
            _error = error;
        });
    }

    private Task ActAsync(ScreenAction action) => RunAsync(async () =>
    {
        // Reached only from the rendered AppScreenView, which exists only while _screen, and so
        // _client, are set.
        var (screen, error) = await _client!.ActAsync(Entry, Channel, action);
        _screen = screen ?? _screen;
        _error = error;
    });

    /// <summary>The forwarders answered again after the owner's app published (§6.6.4).</summary>
    private void OnUpdated()
    {
        // The Updated event may be raised outside the renderer's context, so the work is
        // marshalled through InvokeAsync before it touches component state.
        InvokeAsync(async () =>
        {
            var client = _client;
            // Skipped while an open or action runs, since that call sets the screen itself, and
            // before the first screen, while the trust card is still showing.
            if (_busy || client is null || _screen is null)
            {
                return;
            }
            var (screen, _) = await client.RefreshAsync();
            // The channel may have been switched or closed while the refresh was on its way.
            if (screen is not null && ReferenceEquals(client, _client))
            {
                _screen = screen;
                StateHasChanged();
            }
        });
    }

    private async Task RunAsync(Func<Task> work)
    {
        _busy = true;
        _error = null;
        // Renders the waiting state before the awaited call starts; completing the event handler
        // or lifecycle method triggers the next render.
        StateHasChanged();
        try
        {
            await work();
        }
        finally
        {
            // Reset even when the work throws, so the controls are not left locked; the exception
            // still propagates to the caller.
            _busy = false;
        }
    }

    private async Task CloseAsync()
    {
        _screen = null;
        _error = null;
        var client = _client;
        // Cleared before disposal, so a refresh already awaiting in OnUpdated fails its
        // ReferenceEquals check and its result is dropped.
        _client = null;
        if (client != null)
        {
            await client.DisposeAsync();
        }
    }

    /// <summary>
    /// Disposal is the same teardown as switching to another channel.
    /// </summary>
    public ValueTask DisposeAsync() => new(CloseAsync());
}
