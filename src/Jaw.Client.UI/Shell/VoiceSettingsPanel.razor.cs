using Jaw.Client.UI.Network;
using static Jaw.Core.Protocol.VoiceMessages;
using Microsoft.AspNetCore.Components;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// The operator's switches for voice calls on this node.
///
/// This is the operator deciding whether the node carries calls at all, and whether it hosts them
/// for other people's nodes.
/// </summary>
public partial class VoiceSettingsPanel : ComponentBase
{
    private Settings? _settings;
    private bool _enabled;
    private bool _others;
    private bool _busy;
    private string? _message, _error;

    [Inject]
    private NodeConnection Connection { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        if (Connection.Supports("voice-settings"))
        {
            Show(await Connection.GetVoiceSettingsAsync());
        }
    }

    /// <summary>
    /// A null reply leaves the checkboxes as they were but hides the panel, since the markup needs
    /// _settings.
    /// </summary>
    private void Show(Settings? settings)
    {
        _settings = settings;
        if (settings is not null)
        {
            _enabled = settings.Enabled;
            _others = settings.HostForOthers;
        }
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _message = _error = null;

        // Hosting for others only counts while calls are enabled, so a leftover tick is sent as
        // false.
        var (saved, problem) = await Connection.SetVoiceSettingsAsync(_enabled, _enabled && _others);

        if (saved is null)
        {
            _error = problem;
        }
        else
        {
            // The saved settings come from the node, so the switches show what it actually kept,
            // including fixed values.
            Show(saved);
            _message = "Saved.";
        }

        _busy = false;
    }
}
