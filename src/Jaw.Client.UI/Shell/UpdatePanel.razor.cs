using Jaw.Client.UI.Network;
using Jaw.Client.UI.Updates;
using static Jaw.Core.Protocol.ReleaseMessages;
using Microsoft.AspNetCore.Components;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// The Updates panel: whether this app has a newer release, and, for the node's owner, whether the
/// node has one.
/// </summary>
public partial class UpdatePanel : ComponentBase, IDisposable
{
    private UpdateService? _updates;
    private NodeUpdate? _node;

    /// <summary>What is in flight for the node's release, and a message to say why it failed.</summary>
    private bool _nodeBusy;

    private string? _nodeProblem;

    [Inject]
    private IServiceProvider Services { get; set; } = null!;

    [Inject]
    private NodeConnection Connection { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        // Without an UpdateService there is nothing to offer for the app, and the panel shows only
        // the node's section, if any.
        _updates = Services.GetService(typeof(UpdateService)) as UpdateService;
        if (_updates is not null)
        {
            _updates.Changed += OnChanged;

            // Looking once when the panel opens means a user who came to it wanting an answer is
            // not shown one from last time.
            _ = _updates.CheckAsync();
        }

        _node = await Connection.GetNodeUpdateAsync();
    }

    /// <summary>
    /// A release's number in words: major.minor.patch.
    /// </summary>
    private static string Describe(ulong release) => release == 0
        ? "a development build"
        : $"{release / 1_000_000}.{release / 1000 % 1000}.{release % 1000}";

    private async Task InstallAppAsync()
    {
        if (_updates is not null)
        {
            await _updates.InstallAsync();
        }
    }

    private async Task InstallNodeAsync()
    {
        _nodeBusy = true;
        _nodeProblem = null;

        var reply = await Connection.InstallNodeUpdateAsync();
        // A reply that is not Ok leaves its message on screen until the next install attempt
        // clears it.
        _nodeProblem = reply.Ok ? null : reply.Message;

        // A failed refresh keeps the last known node state rather than hiding the node section.
        _node = await Connection.GetNodeUpdateAsync() ?? _node;
        _nodeBusy = false;
    }

    /// <summary>
    /// Changed may be raised off the renderer's context, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unhooks from the service, which outlives this panel, so it stops holding and re-rendering a
    /// disposed component.
    /// </summary>
    public void Dispose()
    {
        if (_updates is not null)
        {
            _updates.Changed -= OnChanged;
        }
    }
}
