/*
 * Draws the logo as an inline SVG of two filled paths on a 64-unit square canvas, scaled to Size
 * pixels, with any extra CSS class added after its own.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Jaw.Client.UI.Shell;

/// <summary>A wave of little waves. It colours with the text around it.</summary>
public class JawLogo : ComponentBase
{
    /// <summary>
    /// Used for both width and height, so the logo is always square; the default is 28.
    /// </summary>
    [Parameter] public int Size { get; set; } = 28;
    [Parameter] public string? Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "svg");
        // When Class is null the concatenation yields "jaw-logo " with a trailing space.
        __builder.AddAttribute(1, "class", "jaw-logo " + Class);
        __builder.AddAttribute(2, "viewBox", "0 0 64 64");
        __builder.AddAttribute(3, "width", Size);
        __builder.AddAttribute(4, "height", Size);
        // Hides the drawing from screen readers.
        __builder.AddAttribute(5, "aria-hidden", "true");
        __builder.AddAttribute(6, "fill", "currentColor");
        __builder.AddMarkupContent(7,
            "<g transform=\"translate(0 -3)\">"
            + "<path d=\"M8 31L10.9 27.6L14.4 27.2L14.7 23.8L18 23.9L18.6 20.7L21.6 21.3L22.4 18.4L25.1 19.6L26.2 16.9L28.6 18.5L30.1 16.1L32 18.2L33.9 16.1L35.4 18.5L37.8 16.9L38.9 19.6L41.6 18.4L42.4 21.3L45.4 20.7L46 23.9L49.3 23.8L49.6 27.2L53.1 27.6L56 31L55.5 34.3L54.6 37.6L53.4 40.8L51.8 43.9L49.8 47L47.5 50L48.2 46.7L48.8 43.3L49.4 40L49.9 36.7L50.5 33.3L51 30L48 28.1L46.2 32.1L44.4 26.3L42.6 30.5L40.9 24.9L39.1 29.4L37.3 24L35.5 28.7L33.8 23.6L32 28.5L30.2 23.6L28.5 28.7L26.7 24L24.9 29.4L23.1 24.9L21.4 30.5L19.6 26.3L17.8 32.1L16 28.1L13 30L13.5 33.3L14.1 36.7L14.6 40L15.2 43.3L15.8 46.7L16.5 50L14.2 47L12.2 43.9L10.6 40.8L9.4 37.6L8.5 34.3L8 31Z\r\"></path>\n        "
            + "<path d=\"M20 50L21.9 52.8L24.8 52.9L24.4 55.7L27.1 55.2L27 57.8L29.2 56.6L29.5 59.1L31.1 57.2L32 59.5L32.9 57.2L34.5 59.1L34.8 56.6L37 57.8L36.9 55.2L39.6 55.7L39.2 52.9L42.1 52.8L44 50L44 48L43.7 46.1L43 44.2L42 42.4L40.7 40.7L39 39L39.6 40.8L40.1 42.7L40.4 44.5L40.6 46.3L40.6 48.2L40.5 50L38.8 51.3L37.7 47.4L36.5 52.5L35.4 48.4L34.3 53.3L33.1 48.9L32 53.5L30.9 48.9L29.7 53.3L28.6 48.4L27.5 52.5L26.3 47.4L25.2 51.3L23.5 50L23.4 48.2L23.4 46.3L23.6 44.5L23.9 42.7L24.4 40.8L25 39L23.3 40.7L22 42.4L21 44.2L20.3 46.1L20 48L20 50Z\r\"></path>"
            + "</g>");
        __builder.CloseElement();
    }
}
