using Jaw.Client.UI.Messaging;
using Jaw.Core.Objects;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// Where asking other members for a channel's older messages stands (it starts when the list is
/// scrolled to its top), with a button to ask again when nobody had any.
/// </summary>
public class MemberHistory : ComponentBase, IDisposable
{
    [Parameter, EditorRequired] public SealedObjectId Room { get; set; } = null!;
    [Parameter, EditorRequired] public string Channel { get; set; } = "";

    [Inject] private RoomService Rooms { get; set; } = null!;

    /// <summary>
    /// The handler added here is removed in Dispose, so the service does not keep this component
    /// alive after it leaves the page.
    /// </summary>
    protected override void OnInitialized() => Rooms.Changed += OnChanged;

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, whichever thread raises
    /// Changed.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var status = Rooms.OlderHistory(Room, Channel);
        // Nothing was asked yet: the list says nothing about it.
        if (status == OlderHistoryStatus.Idle) return;
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "older-history");
        builder.AddAttribute(2, "role", "status");
        switch (status)
        {
            case OlderHistoryStatus.Loading:
                builder.AddMarkupContent(3, "<span class=\"spinner\"></span> Asking other members for older messages…");
                break;
            case OlderHistoryStatus.Beginning:
                builder.AddContent(4, "This is the beginning of the channel.");
                break;
            // Available and every status not handled above land here. Only Available reads as a
            // success; any other status gets the "nobody had any" text and "Ask again".
            default:
                builder.AddContent(5, status == OlderHistoryStatus.Available
                    ? "Older messages came from other members. "
                    : "No member who is online had older messages. ");
                builder.OpenElement(6, "button");
                builder.AddAttribute(7, "type", "button");
                builder.AddAttribute(8, "class", "ghost");
                builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Rooms.LoadOlderAsync(Room, Channel)));
                builder.AddContent(10, status == OlderHistoryStatus.Available ? "Ask for more" : "Ask again");
                builder.CloseElement();
                break;
        }
        builder.CloseElement();
    }

    public void Dispose() => Rooms.Changed -= OnChanged;
}
