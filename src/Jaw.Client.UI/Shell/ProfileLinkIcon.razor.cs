/*
 * Renders a 16×16 inline SVG icon for a link URL as a Blazor component whose render tree is built
 * by hand. The icon comes from LinkIcons.For. When its Path is empty, an outline shape is drawn
 * from fixed markup; otherwise that Path is drawn as one filled shape. Both branches give the
 * icon's Name as an aria-label and a title.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// <c>&lt;ProfileLinkIcon Url="…" /&gt;</c> — inline 16×16
/// service icon for the given URL. Falls back to a generic globe outline
/// when the looked-up icon has no <c>Path</c>.
/// </summary>
public class ProfileLinkIcon : ComponentBase
{
    /// <summary>Absolute link URL.</summary>
    [Parameter] public string? Url { get; set; }

    /// <summary>
    /// Runs on every render and re-reads Url each time, so a changed Url changes the icon on the
    /// next render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        LinkIcons.Icon icon = LinkIcons.For(Url);
        if (icon.Path.Length == 0)
        {
            // Sequence numbers 0–14 here and 15–26 below never overlap, so the renderer's diff
            // treats the two shapes as different trees.
            __builder.OpenElement(0, "svg");
            __builder.AddAttribute(1, "class", "link-icon");
            __builder.AddAttribute(2, "viewBox", "0 0 24 24");
            __builder.AddAttribute(3, "width", "16");
            __builder.AddAttribute(4, "height", "16");
            __builder.AddAttribute(5, "role", "img");
            __builder.AddAttribute(6, "aria-label", icon.Name);
            // The outline is stroked, not filled, and takes the surrounding text colour through
            // currentColor.
            __builder.AddAttribute(7, "fill", "none");
            __builder.AddAttribute(8, "stroke", "currentColor");
            __builder.AddAttribute(9, "stroke-width", "2");
            __builder.AddAttribute(10, "stroke-linecap", "round");
            __builder.AddAttribute(11, "stroke-linejoin", "round");
            __builder.OpenElement(12, "title");
            __builder.AddContent(13, icon.Name);
            __builder.CloseElement();
            // This markup is fixed and inserted as is: a circle, a horizontal line and a closed
            // arc shape.
            __builder.AddMarkupContent(
                14,
                "<circle cx=\"12\" cy=\"12\" r=\"10\"></circle>"
                + "<path d=\"M2 12h20\"></path>"
                + "<path d=\"M12 2a15 15 0 0 1 0 20"
                + "a15 15 0 0 1 0-20z\"></path>");
            __builder.CloseElement();
            // Returning here keeps the filled branch from also rendering.
            return;
        }

        __builder.OpenElement(15, "svg");
        __builder.AddAttribute(16, "class", "link-icon");
        __builder.AddAttribute(17, "viewBox", "0 0 24 24");
        __builder.AddAttribute(18, "width", "16");
        __builder.AddAttribute(19, "height", "16");
        __builder.AddAttribute(20, "role", "img");
        __builder.AddAttribute(21, "aria-label", icon.Name);
        __builder.OpenElement(22, "title");
        __builder.AddContent(23, icon.Name);
        __builder.CloseElement();
        __builder.OpenElement(24, "path");
        // The Path is passed as an attribute value, so the renderer encodes it instead of
        // inserting raw markup.
        __builder.AddAttribute(25, "d", icon.Path);
        __builder.AddAttribute(26, "fill", "currentColor");
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
