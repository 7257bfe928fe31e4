using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using Microsoft.AspNetCore.Components;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// Offers to fetch the older messages this node no longer stores, when there are any. They live on the nodes that host the room, so
/// the button asks them instead of searching locally.
/// </summary>
public partial class OlderHistory : ComponentBase
{
    private const int PerRequest = 1024;

    [Parameter, EditorRequired] public SealedObjectId Room { get; set; }

    [Inject] private RoomService Rooms { get; set; } = null!;
    [Inject] private NodeConnection Connection { get; set; } = null!;

    private RoomMessages.HistoryInfo? _info;
    private RoomMessages.HistoryInfo? _result;
    private SealedObjectId _loadedFor;
    private bool _busy;

    protected override async Task OnParametersSetAsync()
    {
        // Parameters are set again on every parent render, so the node is only queried when the
        // room actually changes.
        if (_loadedFor == Room)
            return;
        _loadedFor = Room;
        // Cleared before the await so the previous room's counts and result don't show while the
        // new query runs.
        _info = null;
        _result = null;
        // A count of 0 reads how much history is missing. Only LoadAsync asks for PerRequest
        // messages.
        _info = await Connection.RestoreRoomHistoryAsync(Room, 0);
    }

    private async Task LoadAsync()
    {
        _busy = true;
        _result = await Connection.RestoreRoomHistoryAsync(Room, PerRequest);
        _busy = false;
    }
}
