using Jaw.Core.NodeApps;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.NodeApps;

/// <summary>
/// The on-device preview for app developers (docs PHILOSOPHY, "App development stays off the
/// main surface": behind a deliberately narrow host). Paste an app's screen as the JSON
/// <see cref="ScreenJson"/> documents, and it renders with the very same <see cref="AppScreenView"/>
/// a message gets: so what you see here is what your app's people will see, not a programmers'
/// view. Nothing is sent anywhere, and the bytes shown are what an app published through a node
/// would cost on the wire.
/// </summary>
public class AppScreenPreviewPanel : ComponentBase
{
    /// <summary>
    /// A small screen to start from: one of every control, so the panel can be tried without
    /// writing anything first.
    /// </summary>
    private const string Sample = """
        { "title": "Weather",
          "body": [
            { "type": "heading", "text": "London" },
            { "type": "text", "text": [ "Now ", { "text": "14°C", "style": "bold" }, " and dry." ] },
            { "type": "progress", "percent": 40, "label": "Chance of rain" },
            { "type": "table", "header": true, "rows": [ [ "Day", "High", "Low" ], [ "Mon", "12°", "6°" ], [ "Tue", "15°", "8°" ] ] },
            { "type": "link", "text": "Met Office forecast", "url": "https://www.metoffice.gov.uk/" },
            { "type": "group", "title": "Another city", "children": [
                { "type": "textbox", "id": "city", "label": "City", "placeholder": "e.g. Paris", "maxLength": 40 },
                { "type": "choice", "id": "units", "label": "Units", "options": [ { "value": "c", "label": "°C" }, { "value": "f", "label": "°F" } ], "selected": "c" },
                { "type": "button", "id": "show", "text": "Show", "style": "primary" } ] },
            { "type": "group", "title": "Alerts", "children": [
                { "type": "toggle", "id": "alerts", "label": "Warn me about storms" },
                { "type": "number", "id": "wind", "label": "Wind above (mph)", "value": 40, "min": 10, "max": 120 },
                { "type": "button", "id": "save", "text": "Save" } ] } ] }
        """;

    /// <summary>
    /// The panel starts out showing the sample text but no screen, because nothing is parsed until
    /// Show runs.
    /// </summary>
    private string _json = Sample;
    private Screen? _screen;
    private string? _error;
    private string _encodedSize = "";
    /// <summary>
    /// Newest press first, capped at ten entries by Pressed.
    /// </summary>
    private readonly List<string> _actions = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.OpenElement(1, "details");
        builder.AddMarkupContent(2, "<summary><h3 style=\"display: inline\">App screen preview</h3> <small class=\"muted\">for app developers</small></summary>");
        builder.AddMarkupContent(3, "<p class=\"muted\">Paste a NodeApp screen as JSON to see how Jaw draws it. Nothing leaves this device. The format is described in <code>docs/NODEAPPS.md</code> and DESIGN §6.9.</p>");

        builder.OpenElement(4, "textarea");
        builder.AddAttribute(5, "class", "app-preview-json");
        builder.AddAttribute(6, "rows", "12");
        builder.AddAttribute(7, "spellcheck", "false");
        builder.AddAttribute(8, "value", BindConverter.FormatValue(_json));
        // The text is bound on change, not on each keystroke. Show therefore parses the text as of
        // the last blur.
        builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _json = value, _json));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "row");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Show));
        builder.AddContent(16, "Show");
        builder.CloseElement();
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "secondary");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            _json = Sample;
            // Show is called directly, so the sample is drawn at once rather than waiting for
            // another press.
            Show();
        }));
        builder.AddContent(22, "Load the example");
        builder.CloseElement();
        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "role", "alert");
            builder.AddAttribute(25, "class", "error");
            builder.AddContent(26, _error);
            builder.CloseElement();
        }
        if (_screen is not null)
        {
            builder.OpenComponent<AppScreenView>(27);
            builder.AddComponentParameter(28, "Screen", _screen);
            builder.AddComponentParameter(29, "AppName", "preview");
            builder.AddComponentParameter(30, "OnAction", EventCallback.Factory.Create<ScreenAction>(this, Pressed));
            builder.CloseComponent();
            builder.OpenElement(32, "p");
            builder.AddAttribute(33, "class", "muted");
            builder.AddContent(34, _encodedSize);
            builder.CloseElement();
        }
        if (_actions.Count > 0)
        {
            builder.AddMarkupContent(35, "<h4>Actions sent</h4>");
            builder.OpenElement(36, "ul");
            builder.AddAttribute(37, "class", "app-preview-actions");
            foreach (var line in _actions)
            {
                builder.OpenElement(38, "li");
                builder.OpenElement(39, "code");
                builder.AddContent(40, line);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void Show()
    {
        _error = null;
        // The old press log is dropped whenever a new screen is shown, so listed actions always
        // belong to the screen on display.
        _actions.Clear();
        try
        {
            // Through the wire form, so what is drawn is what a NodeApp would send.
            var wire = ScreenJson.Parse(_json).Encode();
            // Decoding the encoded bytes catches anything the JSON parser accepts but the binary
            // form cannot carry, with the same checks a received screen gets.
            _screen = Screen.Decode(wire);
            // The size is shown with thousands separators, for example 1234 bytes becomes "1,234
            // bytes on the wire". The 256 KB limit is only display text here and is not enforced
            // by this panel.
            _encodedSize = $"{wire.Length:N0} bytes on the wire (at most {256} KB).";
        }
        catch (FormatException e)
        {
            // On error the previous screen is cleared, so a stale render never sits beside a new
            // error.
            _screen = null;
            _error = e.Message;
        }
    }

    /// <summary>What pressing a control sends, listed where the developer can see it.</summary>
    private void Pressed(ScreenAction action)
    {
        // Each entry shows the button id followed by its values as key=value pairs. A press with
        // no values gives "id: " with nothing after the colon.
        _actions.Insert(0, action.ButtonId + ": "
            + string.Join(", ", action.Values.Select(v => $"{v.Key}={v.Value}")));
        // One entry is added per press, so removing the oldest single entry keeps the list at ten
        // at most.
        if (_actions.Count > 10)
        {
            _actions.RemoveAt(_actions.Count - 1);
        }
    }
}
