/*
 * Shows an Always-Tor checkbox and a line describing the current connection path, both based on a
 * NetworkPrivacy service looked up at initialisation. The component subscribes to that service's
 * Changed event, re-renders on each event through InvokeAsync, and unsubscribes in Dispose.
 * Turning the setting on or off saves it first, then drops the node connection.
 */
namespace Jaw.Client.UI.Shell;

using System;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using Network;

/// <summary>Always-Tor switch and the current connection path. Hidden where no network privacy service is registered.</summary>
public class TorSettingsPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Null until OnInitializedAsync runs, and it stays null if no NetworkPrivacy is registered.
    /// </summary>
    private NetworkPrivacy? _privacy;
    private bool _busy;

    [Inject]
    private NodeConnection Connection { get; set; } = default!;

    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no service, nothing is rendered at all, not even the section.
        if (_privacy is not { } privacy)
        {
            return;
        }

        builder.OpenElement(0, "section");
        builder.AddMarkupContent(1, "<h3>Tor</h3>");
        if (privacy.TorAvailable)
        {
            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "class", "check");
            builder.OpenElement(4, "input");
            builder.AddAttribute(5, "type", "checkbox");
            // Reflects the stored setting, which Changed events keep current.
            builder.AddAttribute(6, "checked", privacy.AlwaysTor);
            builder.AddAttribute(7, "disabled", _busy);
            builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAsync));
            builder.CloseElement();
            builder.AddMarkupContent(9, "\r\n                ");
            builder.AddMarkupContent(10, "<span>Always connect through Tor\r\n                    <small class=\"muted\">Hides your IP address from your node, other nodes and the sites behind link previews. Slower.\r\n                        Onion nodes always go through Tor. Calls can't: before a call you're told it goes over the open internet.</small></span>");
            builder.CloseElement();
        }

        // Being on Tor is checked first. Otherwise the text depends on whether this platform can
        // use Tor at all.
        string path = privacy.OnTor
            ? "Connected through Tor."
            : privacy.TorAvailable
                ? "Not using Tor now: your node can see your IP address."
                : "This browser app can't use Tor itself. To reach onion nodes, open Jaw in Tor Browser, or use the Jaw app for Windows or Android.";

        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "muted");
        builder.AddContent(13, path);
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        _privacy = Services.GetService(typeof(NetworkPrivacy)) as NetworkPrivacy;
        if (_privacy is not null)
        {
            // Subscribes before loading, so a Changed event raised while EnsureLoadedAsync runs
            // still triggers a re-render.
            _privacy.Changed += OnChanged;
            await _privacy.EnsureLoadedAsync();
        }
    }

    private async Task ToggleAsync(ChangeEventArgs e)
    {
        if (_privacy is null)
        {
            return;
        }

        _busy = true;
        try
        {
            // Only a boolean true turns the setting on; any other value turns it off.
            await _privacy.SetAlwaysTorAsync(e.Value is true);
            // Runs only after the new setting has been saved.
            await Connection.DisconnectAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    private void OnChanged()
    {
        // Marshals the re-render onto the renderer's context, because the event may be raised from
        // elsewhere.
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // The subscription only exists when a service was found, so there is nothing to remove
        // otherwise.
        if (_privacy is not null)
        {
            _privacy.Changed -= OnChanged;
        }
    }
}
