using Jaw.Client.UI.Messaging;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// A list the person can put in their own order: drag an item onto another, or Alt+Up/Down on the
/// focused one. Each item carries its key in <c>data-key</c>; <see cref="OnReordered"/> gets the
/// shown keys in their new order (the page's script, jaw-reorder.js, does the dragging).
/// </summary>
public class Reorderable : ComponentBase, IAsyncDisposable
{
    [Parameter] public string? Class { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<string>> OnReordered { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = null!;

    private ElementReference _list;
    private DotNetObjectReference<Reorderable>? _self;
    private IJSObjectReference? _module;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", Class);
        builder.AddElementReferenceCapture(2, value => _list = value);
        builder.AddContent(3, ChildContent);
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        // Without the script (a host that can't run it) the list simply stays in its order.
        try
        {
            _module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Jaw.Client.UI/jaw-reorder.js");
            _self = DotNetObjectReference.Create(this);
            await _module.InvokeVoidAsync("attach", _list, _self);
        }
        catch (JSException) { }
    }

    /// <summary>An item was dropped above <paramref name="before"/> (null: at the end).</summary>
    [JSInvokable]
    public Task Dropped(string[] shown, string key, string? before) => ReorderedAsync(SidebarOrder.MoveBefore(shown, key, before));

    /// <summary>The focused item moved by one place up (-1) or down (1).</summary>
    [JSInvokable]
    public Task Moved(string[] shown, string key, int by) => ReorderedAsync(SidebarOrder.MoveBy(shown, key, by));

    // A move that changes nothing is not reported.
    private Task ReorderedAsync(List<string>? order) => order is null ? Task.CompletedTask : OnReordered.InvokeAsync(order);

    public async ValueTask DisposeAsync()
    {
        _self?.Dispose();
        if (_module is null) return;
        try { await _module.DisposeAsync(); }
        catch (JSDisconnectedException) { } // page already gone
    }
}
