/*
 * Shows the signed releases the home node offers, lets the user download them, and manages the
 * copies already saved on this device. All state, including the offers, saved copies, the running
 * operation, its progress and messages, lives in a SetupFileService that is looked up as an
 * optional service; the panel only reads it and starts actions. Nothing is drawn when that service
 * is missing or reports itself unsupported. On first load the panel subscribes to the service's
 * Changed event and refreshes, re-rendering on each change, and unsubscribes when disposed. With
 * no download folder on the device, each downloaded file is handed to the media tools to be saved
 * instead.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Jaw.Core.Updates;

using Jaw.Client.UI.Media;
using Jaw.Client.UI.Updates;

namespace Jaw.Client.UI.Shell;

/// <summary>The node's lending library: the signed releases it mirrors, freshly fetched from it here.</summary>
/// <remarks>Everything shown is verified separately before it is offered, and again before it can be used.</remarks>
public class SetupFilesPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Null when the service is not registered, which makes the whole panel render nothing.
    /// </summary>
    private SetupFileService? _setup;

    /// <summary>For keeping the downloaded release on the machine, since a browser has no local folder to write into.</summary>
    private IMediaTools? _media;

    /// <summary>
    /// False until the first refresh finishes; until then the list reads "Asking your node…".
    /// </summary>
    private bool _loaded;

    [Inject] private IServiceProvider Services { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        _setup = Services.GetService(typeof(SetupFileService)) as SetupFileService;
        _media = Services.GetService(typeof(IMediaTools)) as IMediaTools;
        // Subscribing before the first refresh means changes raised during it already re-render
        // the panel.
        if (_setup is { Supported: true })
        {
            _setup.Changed += OnChanged;
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Only reachable with a supported service: initialisation checks it, and the Refresh button is
    /// drawn only then.
    /// </summary>
    private async Task RefreshAsync()
    {
        await _setup!.RefreshAsync();
        // Once set it never goes back to false, so later refreshes keep the previous list on
        // screen instead of the waiting text.
        _loaded = true;
    }

    /// <summary>Fetches one release; with no folder on this device, each file is handed over to be saved instead.</summary>
    private Task DownloadAsync(ReleaseBundle bundle)
        => _setup!.DownloadAsync(bundle,
            _setup.Folder is null && _media is not null
                ? (name, data) => _media.SaveAsync(data, name, "application/octet-stream")
                : null);

    /// <summary>
    /// InvokeAsync moves the re-render onto the renderer's context, since the event may be raised
    /// from elsewhere; the task is discarded because nothing waits on it.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing stops the service from calling back into a disposed panel; removing a handler
    /// that was never added does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_setup is not null) _setup.Changed -= OnChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Draws nothing at all unless the service is present and supported; the pattern binds it
        // to a local for the lambdas below.
        if (_setup is not { Supported: true } setup) return;

        builder.OpenElement(0, "section");
        builder.AddMarkupContent(1, "<h3>Setup files</h3>");
        builder.OpenElement(2, "p");
        builder.AddAttribute(3, "class", "muted");
        builder.AddMarkupContent(4, "Download Jaw from your node to set up your own node or install it on another device. Each release is checked against the Jaw release key built into this app, and every file against its signature. ");
        // Tells the user where downloads land, when the device has a folder for them.
        if (setup.Folder is { } target)
        {
            builder.AddContent(5, "Downloads go to ");
            builder.OpenElement(6, "code");
            builder.AddContent(7, target.Location);
            builder.CloseElement();
            builder.AddContent(8, ".");
        }
        builder.CloseElement();

        // Three cases: still waiting on the first refresh, nothing offered, or the list.
        if (!_loaded)
        {
            builder.AddMarkupContent(9, "<p class=\"muted\">Asking your node…</p>");
        }
        else if (setup.Offered.Count == 0)
        {
            builder.AddMarkupContent(10, "<p class=\"muted\">Your node has no releases to offer yet.</p>");
        }
        else
        {
            builder.OpenElement(11, "ul");
            builder.AddAttribute(12, "class", "setup-list");
            foreach (var offer in setup.Offered)
            {
                var manifest = offer.Bundle.Manifest;
                builder.OpenElement(13, "li");
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "what");
                builder.OpenElement(16, "strong");
                builder.AddContent(17, ReleaseDownload.ProductName(manifest.Product));
                builder.CloseElement();
                builder.AddContent(18, " ");
                builder.AddContent(19, manifest.Version);
                builder.AddContent(20, " ");
                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "class", "muted");
                builder.AddMarkupContent(23, "· ");
                builder.AddContent(24, ReleaseDownload.Size(manifest.TotalSize));
                builder.CloseElement();
                builder.OpenElement(26, "small");
                // Every offer is listed, valid or not, with its status text; only valid ones get a
                // Download button.
                builder.AddAttribute(27, "class", offer.Valid ? "valid" : "invalid");
                builder.AddContent(28, offer.Valid ? "✓" : "✗");
                builder.AddContent(29, " ");
                builder.AddContent(30, offer.Status);
                builder.CloseElement();
                // Compares by reference, so progress appears only under the bundle object the
                // service is currently downloading. Example: a Progress of 0.425 becomes 42.5,
                // truncated to 42, shown as "42%".
                if (ReferenceEquals(setup.Busy, offer.Bundle))
                {
                    builder.OpenElement(31, "small");
                    builder.AddMarkupContent(32, "Downloading… ");
                    builder.AddContent(33, (int)(setup.Progress * 100));
                    builder.AddContent(34, "%");
                    builder.CloseElement();
                }
                builder.CloseElement();
                if (offer.Valid)
                {
                    builder.OpenElement(35, "div");
                    builder.AddAttribute(36, "class", "actions");
                    builder.OpenElement(37, "button");
                    builder.AddAttribute(38, "type", "button");
                    builder.AddAttribute(39, "class", offer.Downloaded ? "secondary" : null);
                    // Busy is non-null while any operation runs, so every action button is
                    // disabled until it ends.
                    builder.AddAttribute(40, "disabled", setup.Busy is not null);
                    // Each button's lambda captures its own offer from this iteration.
                    builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadAsync(offer.Bundle)));
                    builder.AddContent(42, offer.Downloaded ? "Download again" : "Download");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Saved copies are listed only when the device has a folder and at least one copy exists.
        if (setup.Folder is { } folder && setup.Saved.Count > 0)
        {
            builder.AddMarkupContent(43, "<h4>On this device</h4>");
            builder.OpenElement(44, "ul");
            builder.AddAttribute(45, "class", "setup-list");
            foreach (var saved in setup.Saved)
            {
                // A saved release may have no readable bundle; then its file name is shown instead
                // of product and version.
                var manifest = saved.Release.Bundle?.Manifest;
                builder.OpenElement(46, "li");
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "what");
                if (manifest is not null)
                {
                    builder.OpenElement(49, "strong");
                    builder.AddContent(50, ReleaseDownload.ProductName(manifest.Product));
                    builder.CloseElement();
                    builder.AddContent(51, manifest.Version);
                }
                else
                {
                    builder.OpenElement(52, "strong");
                    builder.AddContent(53, saved.Release.Name);
                    builder.CloseElement();
                }
                builder.OpenElement(54, "small");
                builder.AddAttribute(55, "class", saved.Valid ? "valid" : "invalid");
                builder.AddContent(56, saved.Valid ? "✓" : "✗");
                builder.AddContent(57, " ");
                builder.AddContent(58, saved.Status);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "actions");
                // Open and check actions are offered only for copies that passed verification;
                // Delete is offered for every copy, including invalid ones.
                if (saved.Valid)
                {
                    builder.OpenElement(62, "button");
                    builder.AddAttribute(63, "type", "button");
                    builder.AddAttribute(64, "disabled", setup.Busy is not null);
                    builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => setup.ShowAsync(saved.Release)));
                    builder.AddContent(66, folder.ShowLabel);
                    builder.CloseElement();
                    builder.OpenElement(68, "button");
                    builder.AddAttribute(69, "type", "button");
                    builder.AddAttribute(70, "class", "secondary");
                    builder.AddAttribute(71, "disabled", setup.Busy is not null);
                    // Calls the service directly rather than the panel's RefreshAsync; _loaded is
                    // already true here, so the result is the same.
                    builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => setup.RefreshAsync()));
                    builder.AddContent(73, "Check again");
                    builder.CloseElement();
                }
                builder.OpenElement(74, "button");
                builder.AddAttribute(75, "type", "button");
                builder.AddAttribute(76, "class", "danger");
                builder.AddAttribute(77, "disabled", setup.Busy is not null);
                builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => setup.DeleteAsync(saved.Release)));
                builder.AddContent(79, "Delete");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(80, "button");
        builder.AddAttribute(81, "type", "button");
        builder.AddAttribute(82, "class", "secondary");
        builder.AddAttribute(83, "disabled", setup.Busy is not null);
        // Refresh goes through the panel's RefreshAsync, which also ends the waiting state after
        // the first attempt.
        builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddContent(85, "Refresh");
        builder.CloseElement();

        // Message and Problem are independent, so both paragraphs can show at once: the first as
        // status, the second as an alert.
        if (setup.Message is { } message)
        {
            builder.OpenElement(86, "p");
            builder.AddAttribute(87, "role", "status");
            builder.AddContent(88, message);
            builder.CloseElement();
        }
        if (setup.Problem is { } problem)
        {
            builder.OpenElement(89, "p");
            builder.AddAttribute(90, "role", "alert");
            builder.AddAttribute(91, "class", "error");
            builder.AddContent(92, problem);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
