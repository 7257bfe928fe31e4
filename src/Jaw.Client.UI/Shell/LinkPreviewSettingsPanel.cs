using Jaw.Client.UI.Links;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Jaw.Client.UI.Shell;

/// <summary>The switch for link previews on what this device sends. Hidden where no preview
/// sender is registered.</summary>
public class LinkPreviewSettingsPanel : ComponentBase
{
    private LinkPreviewSender? _sender;
    private bool _busy;

    [Inject] private IServiceProvider Services { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // Resolved by hand rather than injected, because an [Inject] property for an unregistered
        // service throws. Here a missing sender just leaves _sender null.
        _sender = Services.GetService(typeof(LinkPreviewSender)) as LinkPreviewSender;
        if (_sender is not null) await _sender.LoadAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Renders nothing without a sender. The first render can come while LoadAsync is still
        // pending, showing the setting as it was before loading.
        if (_sender is not { } sender) return;
        builder.OpenElement(0, "section");
        builder.AddMarkupContent(1, "<h3>Link previews</h3>");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "check");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "checkbox");
        builder.AddAttribute(6, "checked", sender.Enabled);
        builder.AddAttribute(7, "disabled", _busy);
        builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAsync));
        builder.CloseElement();
        builder.AddMarkupContent(9, " ");
        builder.AddMarkupContent(10, "<span>Add a preview to links in messages you send <small class=\"muted\">This device fetches each page to make the preview, so the site sees a visit from your address (or Tor's). Only on this device.</small></span>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Flips the sender's own value rather than reading the checkbox, so the box and the stored
    /// setting cannot drift apart. _busy disables the box while the change is saved.
    /// </summary>
    private async Task ToggleAsync()
    {
        if (_sender is null) return;
        _busy = true;
        await _sender.SetEnabledAsync(!_sender.Enabled);
        _busy = false;
    }
}
