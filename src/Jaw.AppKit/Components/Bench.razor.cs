/*
 * Renders the studio page: a bar for choosing the person, the session mode and starting over, then
 * either the app's load problems or its current screen, plus any error from the last call. Each
 * change of person or mode, each reset and each reload of the app folder reopens the screen
 * through the workbench, and actions from the screen go back through it. The page subscribes to
 * the folder watch's reload event when initialised and unsubscribes on dispose.
 */
using Jaw.Client.UI.NodeApps;
using Jaw.Core.NodeApps;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.AppKit.Components;

/// <summary>The studio page: pick a person and a session, watch what that session's screen looks like, act on it, and see the app's problems when it has any.</summary>
[Route("/")]
public class Bench : ComponentBase, IDisposable
{
    [Inject] private FolderWatch Watch { get; set; }
    [Inject] private Workbench Workbench { get; set; }

    /// <summary>
    /// Starts as the first of the workbench's people, "Alice".
    /// </summary>
    private string _person = Workbench.People[0];
    /// <summary>
    /// Set from the manifest's first mode in OnInitializedAsync, before the first open.
    /// </summary>
    private SessionMode _mode;
    /// <summary>
    /// Null until an open succeeds; a failed action leaves the previous screen in place.
    /// </summary>
    private Screen _screen;
    private string _error;
    /// <summary>
    /// True while a workbench call runs; passed to the screen view as Waiting.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Falls back to individual mode only when no manifest is loaded.
    /// </summary>
    private IEnumerable<SessionMode> Modes => Workbench.App.Manifest?.Modes ?? [SessionMode.Individual];

    /// <summary>
    /// Any mode other than the two room modes is labelled individual.
    /// </summary>
    private static string ModeName(SessionMode mode) => mode switch
    {
        SessionMode.RoomPseudonyms => "room, telling people apart",
        SessionMode.Room => "room (shared)",
        _ => "individual",
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "bench");

        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "bench-bar");
        __builder.OpenElement(4, "strong");
        __builder.AddContent(5, Workbench.App.Manifest?.Name ?? "Your app");
        __builder.CloseElement();
        __builder.AddMarkupContent(6, "\r\n        ");

        __builder.OpenElement(7, "label");
        __builder.AddMarkupContent(8, "As\r\n            ");
        __builder.OpenElement(9, "select");
        __builder.AddAttribute(10, "value", BindConverter.FormatValue(_person));
        // Writes the chosen name into _person and reopens that person's screen; the page
        // re-renders once the handler finishes.
        __builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, async value =>
        {
            _person = value;
            await OpenAsync();
        }, _person));
        __builder.SetUpdatesAttributeName("value");
        // Each option reuses sequence numbers 12 to 14: they mark the position in the render code,
        // not the item.
        foreach (var person in Workbench.People)
        {
            __builder.OpenElement(12, "option");
            __builder.AddAttribute(13, "value", person);
            __builder.AddContent(14, person);
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\r\n        ");

        __builder.OpenElement(16, "label");
        __builder.AddMarkupContent(17, "Mode\r\n            ");
        __builder.OpenElement(18, "select");
        __builder.AddAttribute(19, "value", BindConverter.FormatValue(_mode));
        // Parsing the option value back into a SessionMode relies on the enum names written as the
        // option values below.
        __builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder<SessionMode>(this, async value =>
        {
            _mode = value;
            await OpenAsync();
        }, _mode));
        __builder.SetUpdatesAttributeName("value");
        foreach (var mode in Modes)
        {
            __builder.OpenElement(21, "option");
            __builder.AddAttribute(22, "value", mode);
            __builder.AddContent(23, ModeName(mode));
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(24, "\r\n        ");

        __builder.OpenElement(25, "button");
        __builder.AddAttribute(26, "type", "button");
        __builder.AddAttribute(27, "class", "secondary");
        __builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
        __builder.AddAttribute(29, "title", "Forget every session's state and the app's store");
        __builder.AddContent(30, "Start over");
        __builder.CloseElement();
        __builder.AddMarkupContent(31, "\r\n        ");

        __builder.OpenElement(32, "small");
        __builder.AddAttribute(33, "class", "muted");
        __builder.AddContent(34, "session ");
        // In individual mode each person gets their own session id; in both room modes everyone
        // gets the same "room" id, so switching person shows one shared session. The member id is
        // non-null only in room-pseudonyms mode.
        __builder.AddContent(35, Workbench.SessionId(_person, _mode));
        var member = Workbench.MemberId(_person, _mode);
        __builder.AddContent(36, member != null ? " · member " + member : "");
        __builder.CloseElement();
        __builder.CloseElement();

        // Problems take precedence: while the folder has any, no screen is shown, even one kept
        // from an earlier open.
        if (Workbench.App.Problems.Count > 0)
        {
            __builder.OpenElement(37, "div");
            __builder.AddAttribute(38, "class", "bench-problems error");
            __builder.AddAttribute(39, "role", "alert");
            __builder.AddMarkupContent(40, "<p><strong>The app can't run yet.</strong> Fix these and save: the page reloads.</p>\r\n            ");
            __builder.OpenElement(41, "ul");
            foreach (var problem in Workbench.App.Problems)
            {
                __builder.OpenElement(42, "li");
                __builder.AddContent(43, problem);
                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (_screen is { } screen)
        {
            // The view's actions come back through ActAsync, and Waiting lets it show that a call
            // is still running.
            __builder.OpenComponent<AppScreenView>(44);
            __builder.AddComponentParameter(45, "Screen", screen);
            __builder.AddComponentParameter(46, "AppName", Workbench.App.Manifest.Name);
            __builder.AddComponentParameter(47, "Waiting", _busy);
            __builder.AddComponentParameter(48, "OnAction", EventCallback.Factory.Create<ScreenAction>(this, ActAsync));
            __builder.CloseComponent();
        }

        // Shown under either branch; a successful open or action sets _error back to null.
        if (_error is not null)
        {
            __builder.OpenElement(49, "p");
            __builder.AddAttribute(50, "role", "alert");
            __builder.AddAttribute(51, "class", "error");
            __builder.AddContent(52, _error);
            __builder.CloseElement();
        }

        __builder.AddMarkupContent(53, "<p class=\"muted\"><small>Running on this machine in the same sandbox Jaw nodes use. Nothing leaves your computer. In\r\n        room modes, Alice, Bob and Carol share one session; switch between them to see what each sees.</small></p>");
        __builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The mode must come from the manifest's list before the first open, because the workbench
        // refuses any mode the manifest doesn't offer.
        _mode = Modes.First();
        // Removed again in Dispose.
        Watch.Reloaded += OnReloaded;
        await OpenAsync();
    }

    private void OnReloaded()
        => InvokeAsync(async () =>
        {
            // A reloaded manifest may no longer offer the selected mode; in that case the first
            // mode it does offer is used.
            if (!Modes.Contains(_mode))
            {
                _mode = Modes.First();
            }

            await OpenAsync();
            StateHasChanged();
        });

    private async Task OpenAsync()
    {
        // The busy flag is set before the await so the view can show it is waiting while the
        // workbench call runs.
        _busy = true;
        (_screen, _error) = await Workbench.OpenAsync(_person, _mode);
        _busy = false;
    }

    private async Task ActAsync(ScreenAction action)
    {
        _busy = true;
        var (screen, error) = await Workbench.ActAsync(_person, _mode, action);
        // When the workbench refuses an action, for example with "The app's screen has changed;
        // open it again.", the screen comes back null, so the old screen stays up beside that
        // error.
        _screen = screen ?? _screen;
        _error = error;
        _busy = false;
    }

    private async Task ResetAsync()
    {
        // Clears every session's state and the storage folder, so the following open starts that
        // session from "{}".
        Workbench.Reset();
        await OpenAsync();
    }

    /// <summary>
    /// Unsubscribing keeps the watch from calling into this component once it is gone.
    /// </summary>
    public void Dispose()
        => Watch.Reloaded -= OnReloaded;
}
