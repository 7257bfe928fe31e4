using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.NodeApps;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.NodeApps;

/// <summary>
/// A <c>nodeapp://</c> embed inside a text message (DESIGN §6.9.6): the original behaviour, kept.
/// Knowing the link gives no right to press anything: the card shows who the app is, that it is
/// run by an unknown node, and opening it is its own request.
/// </summary>
public class AppEmbedView : ComponentBase, IAsyncDisposable
{
    [Parameter, EditorRequired]
    public (string Channel, SessionMode Mode) Embed { get; set; }

    [Parameter, EditorRequired]
    public RoomEntry Entry { get; set; } = null!;

    [Parameter, EditorRequired]
    public string Channel { get; set; } = "";

    [Parameter, EditorRequired]
    public byte[] Message { get; set; } = [];

    [Inject] private ILocalStore Store { get; set; } = null!;
    [Inject] private IdentityService Identity { get; set; } = null!;
    [Inject] private RoomService Rooms { get; set; } = null!;
    [Inject] private NodeConnection Connection { get; set; } = null!;

    /// <summary>
    /// Null until the lookup finds the app; the whole view renders empty while it is null.
    /// </summary>
    private PublicKey? _app;
    private AppChannelClient? _client;
    private Screen? _screen;
    private bool _busy;
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Covers both a lookup that is still pending and one that found no app.
        if (_app is not { } app)
        {
            return;
        }
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-embed");
        if (_screen is { } screen)
        {
            builder.OpenComponent<AppScreenView>(2);
            builder.AddComponentParameter(3, "Screen", screen);
            // Named by the embed's link rather than by an advert.
            builder.AddComponentParameter(4, "AppName", "nodeapp://" + Embed.Channel);
            builder.AddComponentParameter(5, "Waiting", _busy);
            builder.AddComponentParameter(6, "OnAction", EventCallback.Factory.Create<ScreenAction>(this, ActAsync));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "app-trust-card");

            builder.OpenElement(9, "p");
            builder.OpenElement(10, "strong");
            builder.AddContent(11, "nodeapp://");
            builder.AddContent(12, Embed.Channel);
            builder.CloseElement();
            builder.AddContent(13, " ");
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "muted");
            builder.AddContent(16, "· app ");
            builder.OpenElement(17, "code");
            builder.AddContent(18, app.Fingerprint());
            builder.CloseElement();
            builder.AddContent(19, " · ");
            builder.AddContent(20, ModeText);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(22, "<p><small>Apps are run by unknown people on unknown nodes, possibly your own. The app and its node can see and keep everything you send it. Jaw will never ask for your passphrase inside an app.</small></p>");

            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "class", "secondary");
            // Disabled while busy, so a second press can't start a second open.
            builder.AddAttribute(26, "disabled", _busy);
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));
            builder.AddContent(28, _busy ? "Setting up a private path through forwarders…" : "I understand, open it");
            builder.CloseElement();

            builder.CloseElement();
        }
        if (_error != null)
        {
            builder.OpenElement(29, "p");
            builder.AddAttribute(30, "role", "alert");
            builder.AddAttribute(31, "class", "error");
            builder.OpenElement(32, "small");
            builder.AddContent(33, _error);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Unlike the channel view, an embed may also use a per-person session; any mode other than the
    /// two room modes reads as one session each.
    /// </summary>
    private string ModeText => Embed.Mode switch
    {
        SessionMode.Room => "shared by everyone who reads this",
        SessionMode.RoomPseudonyms => "shared, telling readers apart",
        _ => "one session per person",
    };

    protected override async Task OnInitializedAsync()
    {
        // Runs once per component instance, so a later change to Embed does not repeat the lookup.
        _app = await Connection.LookupAppIdAsync(Embed.Channel);
    }

    private async Task OpenAsync()
    {
        // Built once and reused for every later open and action until disposal.
        if (_client is null)
        {
            _client = new AppChannelClient(Connection, Rooms, new NodeAppClient(Connection, Identity, Store), Store);
            _client.Updated += OnUpdated;
        }
        await RunAsync(async () =>
        {
            // _app is non-null here, because the button that calls this only renders after the
            // lookup has set it.
            var (screen, error) = await _client.OpenEmbedAsync(Entry, Channel, Message, _app!, Embed.Mode);
            // Keeps the previous screen when the call returns none, so an error shows beneath it.
            _screen = screen ?? _screen;
            _error = error;
        });
    }

    /// <summary>The forwarders answered again after the owner's app published (§6.6.4).</summary>
    private void OnUpdated()
    {
        InvokeAsync(async () =>
        {
            var client = _client;
            // Skipped while busy, because the running call sets the screen itself, and before any
            // screen exists.
            if (_busy || client is null || _screen is null)
            {
                return;
            }
            var (screen, _) = await client.RefreshAsync();
            // Drops the result if the client was disposed while the refresh was being awaited.
            if (screen is not null && ReferenceEquals(client, _client))
            {
                _screen = screen;
                StateHasChanged();
            }
        });
    }

    private Task ActAsync(ScreenAction action) => RunAsync(async () =>
    {
        var (screen, error) = await _client!.ActEmbedAsync(Entry, Channel, Message, _app!, Embed.Mode, action);
        _screen = screen ?? _screen;
        _error = error;
    });

    private async Task RunAsync(Func<Task> work)
    {
        _busy = true;
        _error = null;
        // Shows the waiting state before the awaited call starts.
        StateHasChanged();
        try
        {
            await work();
        }
        finally
        {
            // Reset even if the work throws, so the controls are not left disabled.
            _busy = false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        var client = _client;
        // Cleared first, so a refresh already in flight fails its ReferenceEquals check and its
        // result is dropped.
        _client = null;
        if (client != null)
        {
            await client.DisposeAsync();
        }
    }
}
