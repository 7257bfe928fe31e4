using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Jaw.Client.UI.Messaging;

/// <summary>How many messages wait unread, as a badge shows it: past 99 it says "99+".</summary>
public class UnreadCount : ComponentBase
{
    [Parameter] public int Count { get; set; }

    public static string Text(int count) => count > 99 ? "99+" : count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, Text(Count));
}
