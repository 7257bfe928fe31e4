/*
 * Draws a positioned menu of items over a full-page overlay, or nothing at all when there are no
 * items. Clicking the overlay, or right-clicking it, invokes OnClose. Clicking an item first
 * invokes OnClose and then awaits the item's Run, so the parent can remove the menu before the
 * action runs.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Shell;

/// <summary>A floating menu at a point (PLAN §9.2) — the member menu behind a right-click. A click anywhere
/// off the menu (the transparent overlay) or on an item closes it, then runs the item's verb. An item
/// labelled "-" is a separator.</summary>
public class ContextMenu : ComponentBase
{
    [Parameter] public double X { get; set; }
    [Parameter] public double Y { get; set; }
    [Parameter] public IReadOnlyList<MenuItem> Items { get; set; } = [];
    [Parameter] public EventCallback OnClose { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no items, not even the overlay is drawn, so clicks reach the page normally.
        if (Items.Count == 0) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "context-overlay");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(3, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        // Keeps the browser's own context menu from opening when the user right-clicks the
        // overlay.
        builder.AddEventPreventDefaultAttribute(4, "oncontextmenu", true);
        builder.CloseElement();

        builder.AddMarkupContent(5, " ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "context-menu");
        builder.AddAttribute(8, "role", "menu");
        // Px clamps the position to at least 4 and formats it culture-invariantly, so -10 gives
        // "4px" and 123.6 gives "124px" whatever the locale.
        builder.AddAttribute(9, "style", "left: " + Px(X) + "; top: " + Px(Y));
        foreach (var item in Items)
        {
            if (item.Label == "-")
            {
                builder.AddMarkupContent(10, "<hr>");
                continue;
            }
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "role", "menuitem");
            // A null attribute value is omitted, so ordinary items get no class attribute.
            builder.AddAttribute(14, "class", item.Danger ? "danger-item" : null);
            // Each lambda captures that iteration's item, so every button runs its own entry.
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunAsync(item)));
            builder.AddContent(16, item.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private static string Px(double v) => Math.Max(4, v).ToString("F0", CultureInfo.InvariantCulture) + "px";
    private Task Close() => OnClose.InvokeAsync();
    private async Task RunAsync(MenuItem item)
    {
        // Close comes first and is awaited, then the item's action runs.
        await OnClose.InvokeAsync();
        await item.Run();
    }
}
