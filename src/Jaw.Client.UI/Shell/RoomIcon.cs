using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Jaw.Client.UI.Shell;

/// <summary>What goes inside a room's icon: its picture, or its initials when it has none. The
/// caller's <c>room-icon</c> element gives the shape and size.</summary>
public class RoomIcon : ComponentBase
{
    [Parameter] public string Name { get; set; } = "";
    [Parameter] public string? Url { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Url is not null)
        {
            builder.OpenElement(0, "img");
            builder.AddAttribute(1, "src", Url);
            // The room's name is beside the icon wherever it is shown, so the picture is decorative.
            builder.AddAttribute(2, "alt", "");
            builder.CloseElement();
        }
        else builder.AddContent(3, AppShell.RoomInitials(Name ?? ""));
    }
}
