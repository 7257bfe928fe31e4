using Jaw.Core.NodeApps;
using Microsoft.AspNetCore.Components;

namespace Jaw.Client.UI.NodeApps;

/// <summary>
/// Draws a node app's screen, which is the plain data it sent, as controls, and reports
/// back what was done with them. No HTML from the node is rendered and no script it
/// wrote is run. A link becomes a link only after a click on this device, and the page
/// says where it goes first.
/// </summary>
public partial class AppScreenView : ComponentBase
{
    /// <summary>Shown above the screen, so its owner can see whose page this is.</summary>
    [Parameter, EditorRequired] public string AppName { get; set; } = "";

    /// <summary>The screen to draw, as the node sent it.</summary>
    [Parameter, EditorRequired] public Screen Screen { get; set; } = null!;

    /// <summary>True while an action is on its way; the screen's controls are disabled.</summary>
    [Parameter] public bool Waiting { get; set; }

    /// <summary>An action's report, ready to send as 'app action'.</summary>
    [Parameter] public EventCallback<ScreenAction> OnAction { get; set; }

    private Screen? _shown;
    private readonly Dictionary<string, InputValue> _values = new(StringComparer.Ordinal);

    /// <summary>The link a reader has asked to follow, awaiting confirmation.</summary>
    private string? _pendingLink;

    private string? _error;

    protected override void OnParametersSet()
    {
        // Compared by reference, so a re-render with the same screen keeps what the user typed.
        if (!ReferenceEquals(_shown, Screen))
        {
            // A new screen: start it fresh, and forget any link a previous one had armed.
            _shown = Screen;
            _values.Clear();
            _pendingLink = null;
            _error = null;
        }
    }

    /// <summary>
    /// An input the user hasn't touched reports the screen's own default rather than being absent.
    /// </summary>
    private InputValue ValueOf(InputElement input) =>
        _values.TryGetValue(input.Id, out var value) ? value : ScreenAction.DefaultOf(input);

    private async Task PressAsync(ButtonElement button)
    {
        // A press clears the last error first, so only this press's error remains shown.
        _error = null;
        ScreenAction action;
        try
        {
            // A FormatException from building the action becomes the shown error, and nothing is
            // sent.
            action = ScreenAction.Build(Screen, button.Id, _values);
        }
        catch (FormatException ex)
        {
            _error = ex.Message;
            return;
        }

        await OnAction.InvokeAsync(action);
    }

    /// <summary>
    /// A string that isn't an absolute URI is returned whole, so the confirmation still names
    /// something.
    /// </summary>
    private static string HostOf(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : url;

    /// <summary>
    /// Only http and https links can be armed; any other scheme leaves the pending link null and
    /// nothing opens.
    /// </summary>
    private static bool IsWebAddress(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    private static string ClassOf(TextStyle style) => style switch
    {
        TextStyle.Bold => "app-bold",
        TextStyle.Italic => "app-italic",
        TextStyle.Code => "app-code",
        _ => ""
    };
}
