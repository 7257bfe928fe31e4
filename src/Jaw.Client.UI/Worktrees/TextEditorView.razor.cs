/*
 * Opens a live text session for one worktree item and shows it either in an editor surface taken
 * from the service provider or, when none is registered, as plain text. OnInitializedAsync looks
 * up the surface and opens the session. Once the editor element has rendered, OnAfterRenderAsync
 * attaches the surface once per session, pushes the text and focuses it. Edits, shown versions and
 * selections come back through callbacks into the session. Each session change pushes the whole
 * text and the other users' cursors back to the surface. Close, Reopen and disposal all store and
 * dispose the session and detach the surface.
 */
using Jaw.Client.UI.Messaging;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Worktrees;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Jaw.Client.UI.Worktrees;

public class TextEditorView : ComponentBase, IAsyncDisposable
{
    [Parameter, EditorRequired] public SealedObjectId Room { get; set; }
    [Parameter, EditorRequired] public string Channel { get; set; } = "";
    [Parameter, EditorRequired] public byte[] Item { get; set; } = [];
    [Parameter, EditorRequired] public string Name { get; set; } = "";
    [Parameter, EditorRequired] public Func<UserId, string> NameOf { get; set; } = default!;
    [Parameter] public EventCallback OnClose { get; set; }

    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private RoomService Rooms { get; set; } = default!;

    /// <summary>
    /// Fallback colors for users the room gives no color; ColorOf picks one by hash modulo the nine
    /// entries.
    /// </summary>
    private static readonly uint[] Palette =
        [0xF26B1D, 0xF5A524, 0x4CC38A, 0x2EC4B6, 0x3BA6F5, 0x7C6CF2, 0xC86CF2, 0xF26CA7, 0xE5484D];

    /// <summary>The per-file open: the local document, the joined channel, and the editor positions.</summary>
    private LiveTextSession? _session;
    /// <summary>An editor surface when the host offers one; absent elsewhere.</summary>
    private IEditorSurface? _surface;
    private ElementReference _root;
    private DotNetObjectReference<EditorCallbacks>? _callbacks;
    private bool _attached;
    /// <summary>
    /// Counts edits handed over by the surface since the session opened; it is sent with every
    /// ShowAsync and reset to zero on reopen.
    /// </summary>
    private int _processed;
    /// <summary>
    /// Set by OpenAsync when no session could be opened; while set, the body shows only this
    /// message.
    /// </summary>
    private string? _error;

    private string Status
    {
        get
        {
            if (_session == null) return "";
            if (_session.Outdated)
                return "Someone uploaded a new version or deleted it: reopen to keep editing.";
            if (!_session.CanEdit)
                return "Read only: you can't edit this file.";
            // Counts users, not cursors: two cursors from one user and one from another give "Live
            // · 2 others here".
            var here = _session.CursorPositions().Select(c => c.Who.User).Distinct().Count();
            return here > 0 ? $"Live · {here} other{(here == 1 ? "" : "s")} here · saved automatically" : "Live · saved automatically";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "text-editor");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "text-editor-bar");
        builder.AddMarkupContent(4, "<span class=\"attachment-icon\" aria-hidden=\"true\">📝</span>\n        ");
        builder.OpenElement(5, "strong");
        builder.AddAttribute(6, "class", "text-editor-name");
        builder.AddContent(7, Name);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n        ");
        builder.OpenElement(9, "small");
        builder.AddAttribute(10, "class", "muted");
        builder.AddContent(11, Status);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n        <div class=\"spacer\"></div>");
        if (_session is { Outdated: true })
        {
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "class", "secondary");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReopenAsync));
            builder.AddContent(17, "Reopen");
            builder.CloseElement();
        }
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "secondary");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddContent(22, "Close");
        builder.CloseElement();
        builder.CloseElement();

        // The body is chosen in this order: error, spinner while opening, plain text when there is
        // no surface, else the editor markup.
        if (_error != null)
        {
            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "class", "error worktree-status");
            builder.AddContent(25, _error);
            builder.CloseElement();
        }
        else if (_session == null)
        {
            builder.AddMarkupContent(26, "<p class=\"worktree-status\"><span class=\"spinner\"></span> Opening…</p>");
        }
        else if (_surface == null)
        {
            builder.OpenElement(27, "pre");
            builder.AddAttribute(28, "class", "text-editor-plain");
            builder.AddContent(29, _session.Text);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "editor");
            // OnAfterRenderAsync waits until this capture has given _root a Context before
            // attaching.
            builder.AddElementReferenceCapture(32, reference => _root = reference);
            builder.AddMarkupContent(33, "<pre class=\"editor-gutter\" aria-hidden=\"true\"></pre>\n            ");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "editor-main");
            builder.OpenElement(36, "textarea");
            builder.AddAttribute(37, "spellcheck", "false");
            builder.AddAttribute(38, "autocomplete", "off");
            builder.AddAttribute(39, "autocapitalize", "off");
            builder.AddAttribute(40, "wrap", "off");
            builder.AddAttribute(41, "aria-label", Name);
            builder.CloseElement();
            builder.AddMarkupContent(42, "\n                <div class=\"editor-layer\" aria-hidden=\"true\"></div>");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // GetService yields null for an unregistered service, so _surface stays null and the
        // plain-text branch renders.
        _surface = Services.GetService(typeof(IEditorSurface)) as IEditorSurface;
        await OpenAsync();
    }

    private async Task OpenAsync()
    {
        (_session, _error) = await LiveTextSession.OpenAsync(Rooms, Room, Channel, Item);
        // OpenAsync returns either a session or an error; only a session gets the Changed
        // subscription.
        if (_session != null)
            _session.Changed += OnChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The attach needs a session, a surface and a captured root, and runs once; _attached is
        // set before the awaits so a render during them cannot attach twice.
        if (_session == null || _surface == null || _attached || _root.Context == null) return;
        _attached = true;
        // This reference is what the surface calls back through; CloseSessionAsync disposes it.
        _callbacks = DotNetObjectReference.Create(new EditorCallbacks(Edited, Shown, Selected));
        await _surface.AttachAsync(_root, _callbacks, readOnly: !_session.CanEdit);
        await PushAsync();
        await _surface.FocusAsync(_root);
    }

    /// <summary>The surface handed over a text change: apply it locally, then confirm to the surface.</summary>
    private void Edited(int start, int deleted, string inserted, int selectionStart, int selectionEnd)
    {
        // The counter grows even when there is no session or LocalEdit returns false; only a true
        // result triggers a push.
        _processed++;
        if (_session?.LocalEdit(start, deleted, inserted, selectionStart, selectionEnd) ?? false) _ = PushAsync();
    }

    private void Shown(int version) => _session?.Shown(version);

    private void Selected(int start, int end) => _session?.Select(start, end);

    /// <summary>
    /// InvokeAsync runs the push and re-render on the component's dispatcher, so Changed may be
    /// raised from any thread; the task is not awaited.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(async () =>
    {
        await PushAsync();
        StateHasChanged();
    });

    /// <summary>Hand the surface the whole text and everyone else's positions, colors included.</summary>
    private async Task PushAsync()
    {
        // Reads _session once so a close that sets the field to null meanwhile does not change
        // this push midway.
        var s = _session;
        if (s == null || _surface == null || !_attached) return;
        var (version, text) = s.Show();
        var cursors = s.CursorPositions();
        // Four parallel arrays with one index per cursor; a negative End is treated as a caret at
        // Start.
        var marks = new EditorCursors(
            cursors.Select(c => c.Start).ToArray(),
            cursors.Select(c => c.End < 0 ? c.Start : c.End).ToArray(),
            cursors.Select(c => NameOf(c.Who.User)).ToArray(),
            cursors.Select(c => ColorOf(c.Who.User)).ToArray());
        // A JavaScript failure is ignored; the next push sends the whole text again.
        try
        {
            await _surface.ShowAsync(_root, version, text, _processed, marks, readOnly: !s.CanEdit);
        }
        catch (JSException) { }
    }

    /// <summary>The room's color for the user, else one from the palette, as hex.</summary>
    private string ColorOf(UserId user)
    {
        // A room color above zero wins; otherwise the hash is cast to uint so negative hashes
        // still index: a hash of -1 becomes 4294967295, and 4294967295 % 9 = 3 picks 0x2EC4B6,
        // written "#2EC4B6".
        var color = Rooms.Get(Room)?.State?.ColorOf(user) is > 0 and var c ? c : Palette[(uint)user.GetHashCode() % (uint)Palette.Length];
        return $"#{color:X6}";
    }

    private async Task ReopenAsync()
    {
        // The old session is stored and closed first; clearing _attached and _processed lets the
        // new session attach afresh, and the null session renders the spinner until OpenAsync
        // finishes.
        await CloseSessionAsync();
        _attached = false;
        _processed = 0;
        _session = null;
        StateHasChanged();
        await OpenAsync();
    }

    private async Task CloseAsync()
    {
        await CloseSessionAsync();
        await OnClose.InvokeAsync();
    }

    /// <summary>
    /// Unsubscribes before storing so the store cannot trigger a push, and stores before disposing.
    /// Detach errors from JavaScript or a lost connection are ignored. A second call finds no
    /// session to store.
    /// </summary>
    private async Task CloseSessionAsync()
    {
        var session = _session;
        if (session != null)
        {
            session.Changed -= OnChanged;
            await session.StoreAsync();
            session.Dispose();
        }
        if (_surface != null && _attached)
            try { await _surface.DetachAsync(_root); } catch (Exception ex) when (ex is JSException or JSDisconnectedException) { }
        _callbacks?.Dispose();
        _callbacks = null;
        _session = null;
    }

    /// <summary>
    /// Also runs after CloseAsync; the session is null by then, so nothing is stored twice.
    /// </summary>
    public async ValueTask DisposeAsync() => await CloseSessionAsync();
}
