/*
 * Loads the node's storage budgets once at start, shows each byte value as whole megabytes for
 * editing, and turns them back into bytes when saving. Field builds one numeric input per budget;
 * it is locked when its name is in the node's fixed list, and each change is parsed and clamped
 * before it is stored. UseSuggested only fills in the form, and nothing reaches the node until
 * SaveAsync runs. After a successful save, the panel reloads the current values so the form shows
 * what the node actually holds.
 */
using Jaw.Client.UI.Network;
using Jaw.Core.Protocol;
using Microsoft.AspNetCore.Components;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// The owner's view of the node's storage budgets (MB; 0 = no limit): the local data history, the file store and its per-user, per-file
/// and fetched-from-others caps, and the per-room settings this node keeps. Settings fixed by the node's configuration are shown but locked.
/// </summary>
public partial class NodeSettingsPanel : ComponentBase
{
    private const long Mb = 1024 * 1024;

    [Inject] private NodeConnection Connection { get; set; } = null!;

    private NodeSettingsMessages.Info? _info;
    /// <summary>
    /// These are whole megabytes. Show truncates, so 1,572,864 bytes (1.5 MB) appears as 1, and
    /// saving it again writes back 1,048,576 bytes.
    /// </summary>
    private long _history, _files, _perUser, _maxFile, _remote, _state; // MB
    private bool _share;
    private bool _busy;
    private string? _message, _error;

    protected override async Task OnInitializedAsync()
    {
        _info = await Connection.GetNodeSettingsAsync();
        if (_info != null)
            Show(_info.Current);
    }

    private RenderFragment Field(string label, string name, Func<long> get, Action<long> set) => builder =>
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "field");
        builder.OpenElement(2, "span"); builder.AddContent(3, label); builder.CloseElement();
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "number");
        builder.AddAttribute(6, "min", "0");
        builder.AddAttribute(7, "step", "1");
        builder.AddAttribute(8, "value", get());
        builder.AddAttribute(9, "disabled", IsFixed(name));
        builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => set(long.TryParse(e.Value?.ToString(), out var mb) ? Math.Max(0, mb) : get())));
        builder.CloseElement();
        builder.AddContent(11, " MB");
        builder.CloseElement();
    };

    /// <summary>
    /// Until the settings arrive (_info is null), nothing counts as fixed.
    /// </summary>
    private bool IsFixed(string name) => _info?.Fixed.Contains(name) == true;

    private void Show(NodeSettingsMessages.Budgets b)
    {
        _history = b.HistoryBytes / Mb;
        _files = b.FileBytes / Mb;
        _perUser = b.UserFileBytes / Mb;
        _share = b.ShareFilesEqually;
        _maxFile = b.MaxFileBytes / Mb;
        _remote = b.RemoteFileBytes / Mb;
        _state = b.StateBytesPerRoom / Mb;
    }

    private void UseSuggested()
    {
        if (_info == null)
            return;
        Show(_info.Suggested);
        _message = "Suggested values filled in from the free disk space. Press Save to use them.";
        _error = null;
    }

    private async Task SaveAsync()
    {
        _busy = true;
        // The old message and error are cleared before the call so a stale result never sits next
        // to the new one.
        _message = _error = null;
        var reply = await Connection.SetNodeSettingsAsync(new NodeSettingsMessages.Budgets(
            _history * Mb, _files * Mb, _perUser * Mb, _share, _maxFile * Mb, _remote * Mb, _state * Mb));
        if (reply.Ok)
        {
            _message = "Saved. The node applies them now.";
            // If the reload returns null, the earlier info is kept so the locks and suggested
            // values stay available.
            _info = await Connection.GetNodeSettingsAsync() ?? _info;
            if (_info != null)
                Show(_info.Current);
        }
        else
            _error = reply.Message;
        _busy = false;
    }

    /// <summary>
    /// Values of 2^30 bytes or more show in GB with one decimal, so 1,610,612,736 becomes "1.5 GB".
    /// Smaller values show as whole MB, so 5,242,880 becomes "5 MB".
    /// </summary>
    private static string Size(long bytes) => bytes >= 1L << 30
        ? $"{bytes / (double)(1L << 30):0.#} GB"
        : $"{bytes / (double)Mb:0} MB";
}
