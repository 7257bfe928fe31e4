/*
 * Renders a decorative clock-shaped SVG icon, a circle with two hands, straight into the render
 * tree, with its pixel size taken from the Size parameter.
 */
using Microsoft.AspNetCore.Components;

namespace Jaw.Client.UI.Timelines;

public class TimelineIcon : ComponentBase
{
    [Parameter]
    public int Size { get; set; } = 20;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "svg");
        __builder.AddAttribute(1, "class", "timeline-icon");
        // Width and height both follow Size while the viewBox stays 24 units, so the drawing
        // scales; the default 20 gives a 20 by 20 icon.
        __builder.AddAttribute(2, "width", Size);
        __builder.AddAttribute(3, "height", Size);
        __builder.AddAttribute(4, "viewBox", "0 0 24 24");
        __builder.AddAttribute(5, "fill", "none");
        __builder.AddAttribute(6, "stroke", "currentColor");
        __builder.AddAttribute(7, "stroke-width", "2");
        __builder.AddAttribute(8, "stroke-linecap", "round");
        __builder.AddAttribute(9, "stroke-linejoin", "round");
        __builder.AddAttribute(10, "aria-hidden", "true");
        __builder.AddMarkupContent(11, "<circle cx=\"12\" cy=\"12\" r=\"9\"></circle><path d=\"M12 7v5l3 2\"></path>");
        __builder.CloseElement();
    }
}
