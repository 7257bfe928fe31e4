/*
 * Renders an emoji button that toggles a menu made of a full-screen backdrop, a search box and
 * grids of emoji buttons. With a non-blank query the menu shows catalog search results; otherwise
 * it shows the recent picks, then every catalog group. Picking by click, or by Enter on a
 * non-blank query, moves the emoji to the front of a recent list and passes its text to OnPick.
 * The recent list is static, so every picker instance reads and changes the same list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Shell;

public partial class EmojiPicker : ComponentBase
{
    /// <summary>
    /// Cap on the recent list: with 16 entries, picking a new emoji makes 17, and the oldest entry
    /// is trimmed.
    /// </summary>
    private const int MaxRecent = 16;
    private const string SmileIcon =
        "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"currentColor\" aria-hidden=\"true\"><path d=\"M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zm0 18a8 8 0 1 1 0-16 8 8 0 0 1 0 16zm-3.5-9a1.5 1.5 0 1 0 0-3 1.5 1.5 0 0 0 0 3zm7 0a1.5 1.5 0 1 0 0-3 1.5 1.5 0 0 0 0 3zM12 17.5a5.5 5.5 0 0 0 5.1-3.5H6.9a5.5 5.5 0 0 0 5.1 3.5z\"></path></svg>";
    /// <summary>
    /// Static, so picks made in one picker show up in every other picker.
    /// </summary>
    private static readonly List<EmojiChoice> Recent = [];
    private bool _open;
    private string _query = "";

    [Parameter, EditorRequired] public EventCallback<string> OnPick { get; set; }
    [Parameter] public bool Disabled { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "ghost composer-icon emoji-button");
        builder.AddAttribute(3, "title", "Emoji");
        builder.AddAttribute(4, "aria-label", "Choose an emoji");
        builder.AddAttribute(5, "aria-expanded", _open);
        builder.AddAttribute(6, "disabled", Disabled);
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddMarkupContent(8, SmileIcon);
        builder.CloseElement();

        // While closed, only the toggle button renders.
        if (!_open) return;

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "emoji-backdrop");
        // A click on the backdrop closes the menu without picking anything.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "emoji-menu");
        builder.AddAttribute(14, "role", "dialog");
        builder.AddAttribute(15, "aria-label", "Emoji");

        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "class", "emoji-search");
        builder.AddAttribute(18, "type", "search");
        // Ties the input to the form with this id rather than to an enclosing form.
        builder.AddAttribute(19, "form", "emoji-search-only");
        builder.AddAttribute(20, "placeholder", "Search emoji");
        builder.AddAttribute(21, "aria-label", "Search emoji");
        builder.AddAttribute(22, "autocomplete", "off");
        builder.AddAttribute(23, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyAsync));
        builder.AddAttribute(24, "value", BindConverter.FormatValue(_query));
        builder.AddAttribute(25, "oninput", EventCallback.Factory.CreateBinder(this, value => _query = value, _query));
        // Marks the value as updated by the oninput binder, so the renderer keeps the typed text
        // in sync with _query.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "emoji-groups");
        // A whitespace-only query counts as blank and shows the grouped view.
        if (!string.IsNullOrWhiteSpace(_query))
        {
            var matches = EmojiCatalog.Search(_query, 120);
            if (matches.Count == 0)
            {
                builder.OpenElement(28, "p");
                builder.AddAttribute(29, "class", "muted");
                builder.OpenElement(30, "small");
                builder.AddContent(31, "No emoji match “");
                builder.AddContent(32, _query.Trim());
                builder.AddContent(33, "”.");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(34, Grid(matches));
            }
        }
        else
        {
            // The Recent heading appears only once at least one emoji has been picked.
            if (Recent.Count > 0)
            {
                builder.AddMarkupContent(35, "<p class=\"emoji-group-title\"><small class=\"muted\">Recent</small></p>");
                builder.AddContent(36, Grid(Recent));
            }
            foreach (var (title, group) in EmojiCatalog.Groups)
            {
                builder.OpenElement(37, "p");
                builder.AddAttribute(38, "class", "emoji-group-title");
                builder.OpenElement(39, "small");
                builder.AddAttribute(40, "class", "muted");
                builder.AddContent(41, title);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddContent(42, Grid(group));
            }
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void Toggle()
    {
        _open = !_open;
        // Clearing the query means each opening starts on the grouped view.
        _query = "";
    }

    private void Close() => _open = false;

    private async Task PickAsync(EmojiChoice choice)
    {
        // Removing by emoji text first keeps entries unique. Picking an emoji already at index 5
        // of 16 moves it to the front, and the count stays 16.
        Recent.RemoveAll(e => e.Emoji == choice.Emoji);
        Recent.Insert(0, choice);
        if (Recent.Count > MaxRecent) Recent.RemoveRange(MaxRecent, Recent.Count - MaxRecent);
        // The recent list is updated before OnPick runs, so it holds the pick even if the callback
        // throws.
        await OnPick.InvokeAsync(choice.Emoji);
    }

    private async Task KeyAsync(KeyboardEventArgs e)
    {
        // Escape closes the menu but keeps _query, though the next Toggle clears it.
        if (e.Key == "Escape") Close();
        else if (e.Key == "Enter" && !string.IsNullOrWhiteSpace(_query))
        {
            var first = EmojiCatalog.Search(_query, 1);
            // Matches only a one-element result, so Enter with no match does nothing and leaves
            // the menu open.
            if (first is [var only])
            {
                await PickAsync(only);
                Close();
            }
        }
    }

    /// <summary>
    /// Builds one grid of buttons. For Recent, the live static list is read each time the fragment
    /// renders.
    /// </summary>
    private RenderFragment Grid(IReadOnlyList<EmojiChoice> emoji) => builder =>
    {
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "emoji-grid");
        foreach (var choice in emoji)
        {
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "type", "button");
            builder.AddAttribute(47, "class", "emoji-choice");
            builder.AddAttribute(48, "title", choice.Words);
            builder.AddAttribute(49, "aria-label", choice.Words);
            // Each button's handler captures its own choice, because a foreach variable is new on
            // every iteration.
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(choice)));
            builder.AddContent(51, choice.Emoji);
            builder.CloseElement();
        }
        builder.CloseElement();
    };
}
