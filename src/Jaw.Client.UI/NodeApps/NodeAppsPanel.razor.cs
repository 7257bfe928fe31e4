using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.NodeApps;
using static Jaw.Core.NodeApps.NodeAppMessages;
using Jaw.Core.Naming;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace Jaw.Client.UI.NodeApps;

public partial class NodeAppsPanel
{
    /// <summary>
    /// 900 KB (921600 / 1024 = 900). It caps both the size check in PreviewAsync and the read
    /// stream, so a larger file never reaches memory from here.
    /// </summary>
    private const long MaxStreamBytes = 921600;

    [Inject] private ILocalStore Store { get; set; } = null!;
    [Inject] private IdentityService Identity { get; set; } = null!;
    [Inject] private NodeConnection Connection { get; set; } = null!;

    // Every app the node has installed (any person can see the list).
    private IReadOnlyList<AppInfo> _apps = Array.Empty<AppInfo>();

    // Installing is the owner's to do; they alone see the install and remove controls.
    private bool _owner;

    // The app being opened, the AppID draft, whether the person agreed, its latest screen, a picked package, a checked
    // package, and whatever either side said went wrong.
    private AppInfo? _chosen;
    private string _appIdDraft = "";
    private bool _trusted;
    private Screen? _screen;
    private Preview? _preview;
    private byte[]? _package;
    private bool _busy;
    private string? _error;
    private NodeAppClient? _client;
    private AppInfo? _listing;

    // Keeps the client across calls.
    private NodeAppClient Client => _client ??= new NodeAppClient(Connection, Identity, Store);

    protected override async Task OnInitializedAsync()
    {
        if (!Connection.Supports("nodeapps"))
        {
            return;   // an older node: this display stays silent about apps it doesn't have
        }

        // Only the owner gets node settings back; a null answer means this person is not the owner
        // and sees no owner controls.
        _owner = (await Connection.GetNodeSettingsAsync()) is not null;
        await ReloadAsync();
    }

    private async Task ReloadAsync() => _apps = await Connection.ListNodeAppsAsync();

    /// <summary>Open or put away one app.</summary>
    private void Choose(AppInfo app)
    {
        _error = null;
        _screen = null;
        _trusted = false;
        _chosen = _chosen == app ? null : app;
    }

    /// <summary>Get the app's first screen, after the person accepts the warning about it.</summary>
    private async Task OpenAsync()
    {
        if (_chosen is not { } app) return;
        await RunAsync(async () =>
        {
            var (shown, problem) = await Client.OpenAsync(app.App);
            // The warning card stays up until the node returns a screen, so a failed open leaves
            // the person able to try again.
            _trusted = shown is not null;
            _screen = shown;
            _error = problem;
        });
    }

    /// <summary>One thing the person did in the window; the app works out what it means.</summary>
    private async Task ActAsync(ScreenAction action)
    {
        if (_chosen is not { } app) return;
        await RunAsync(async () =>
        {
            var (shown, problem) = await Client.ActAsync(app.App, action);
            // A failed action keeps the last screen shown, so the window doesn't empty out when an
            // error comes back.
            if (shown is not null) _screen = shown;
            _error = problem;
        });
    }

    /// <summary>Check the chosen package before offering to install it: nothing is kept until the owner does.</summary>
    private async Task PreviewAsync(InputFileChangeEventArgs e)
    {
        await RunAsync(async () =>
        {
            // The old preview is dropped first, so a too-large pick shows only the error. The
            // earlier _package stays, though, so Update and Install still act on it.
            _preview = null;
            if (e.File.Size > MaxStreamBytes)
            {
                _error = $"That package is over {MaxStreamBytes / 1024} KB: put it in the node's apps folder instead.";
                return;   // keeps the earlier package, if there was one
            }

            await using Stream stream = e.File.OpenReadStream(MaxStreamBytes);
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            _package = buffer.ToArray();
            _preview = await Connection.PreviewNodeAppAsync(_package);
            // Any earlier error is cleared once the node answers, since a rejected package comes
            // back as the preview's Problem instead.
            _error = _preview is null ? "The node didn't answer." : null;
        });
    }

    /// <summary>New versions of apps already installed here, from the same person: what this key might be updating.</summary>
    private List<AppInfo> UpdateCandidates(Preview p) => Connection.Supports("nodeapp-updates") && p.Author is not null
        ? _apps.Where(a => a.Author == p.Author && string.Equals(a.Name, p.Name, StringComparison.OrdinalIgnoreCase)).ToList()
        : new List<AppInfo>();

    /// <summary>Update an installed app in place: its files and version change, its state stays with everyone's place in it.</summary>
    private async Task UpdateAsync(AppInfo app)
    {
        if (_package is null) return;
        await RunAsync(async () =>
        {
            NodeReply reply = await Connection.UpdateNodeAppAsync(app.App, _package);
            // On failure the preview and package are kept, so the owner can try again without
            // picking the file again.
            if (!reply.Ok) { _error = reply.Message; return; }

            _preview = null;
            _package = null;
            // Closes the window if the updated app was open; the screen it showed came from the
            // old version.
            if (_chosen is { } open && open.App == app.App) { _chosen = null; _screen = null; }
            await ReloadAsync();
        });
    }

    /// <summary>Install the package the owner already checked; the node checks it again on its own.</summary>
    private async Task InstallAsync()
    {
        if (_package is null) return;
        await RunAsync(async () =>
        {
            NodeReply reply = await Connection.InstallNodeAppAsync(_package);
            if (!reply.Ok) { _error = reply.Message; return; }

            _preview = null;
            _package = null;
            await ReloadAsync();
        });
    }

    private Task ToggleListingAsync(AppInfo app)
    {
        // Unlisting happens at once; listing first opens the AppID form, and SetListedAsync runs
        // when that form is submitted.
        if (app.Listed) return SetListedAsync(app, false);
        StartListing(app);
        return Task.CompletedTask;
    }

    /// <summary>Open the AppID form, its draft taken from the app's name the way a handle is normalized.</summary>
    private void StartListing(AppInfo app)
    {
        _listing = app;
        // The draft comes from the name with spaces turned into underscores, then normalized as a
        // handle would be. A name that can't be normalized leaves the draft empty, which lists the
        // app without an AppID.
        _appIdDraft = Handle.TryNormalize(app.Name.Replace(' ', '_'), out string? normal, out _) ? normal! : "";
    }

    /// <summary>Put the app into (or take it out of) everyone's Apps tab; <paramref name="appId"/> names it (checked unique across the network, and can't be changed once it's claimed).</summary>
    private async Task SetListedAsync(AppInfo app, bool listed, string? appId = null)
    {
        await RunAsync(async () =>
        {
            // Surrounding spaces are trimmed before the AppID goes to the node. A null AppID is
            // passed as null, as when unlisting.
            NodeReply reply = await Connection.SetNodeAppListedAsync(app.App, listed, appId?.Trim());
            _error = reply.Ok ? null : reply.Message;
            if (reply.Ok) _listing = null;
            // The list is reloaded even when the node refuses, so the List and Unlist buttons
            // match what the node now holds.
            await ReloadAsync();
        });
    }

    /// <summary>Let the app reach the websites it asks for, or stop it doing so.</summary>
    private async Task SetNetworkAsync(AppInfo app, bool on)
    {
        await RunAsync(async () =>
        {
            NodeReply reply = await Connection.SetNodeAppNetworkAsync(app.App, on);
            _error = reply.Ok ? null : reply.Message;
            await ReloadAsync();
        });
    }

    private async Task RemoveAsync(AppInfo app)
    {
        await RunAsync(async () =>
        {
            NodeReply reply = await Connection.RemoveNodeAppAsync(app.App);
            if (!reply.Ok) { _error = reply.Message; return; }

            // Take the window away too: what was open is what just stopped existing.
            if (_chosen == app) { _chosen = null; _screen = null; }
            await ReloadAsync();
        });
    }

    private async Task RunAsync(Func<Task> work)
    {
        _busy = true;
        // Every action clears the last error first. _busy disables the buttons while one runs, and
        // finally resets it even when the work throws.
        _error = null;
        try { await work(); }
        finally { _busy = false; }
    }
}
