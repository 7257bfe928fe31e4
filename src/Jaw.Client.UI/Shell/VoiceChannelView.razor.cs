using Jaw.Client.UI.Calls;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;
using Microsoft.AspNetCore.Components;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// A room's voice channel: who is in it, and the buttons to join, mute and leave.
/// </summary>
public partial class VoiceChannelView : ComponentBase, IDisposable
{
    /// <summary>The room whose channel this is.</summary>
    [Parameter, EditorRequired]
    public SealedObjectId Room { get; set; }

    /// <summary>The channel.</summary>
    [Parameter, EditorRequired]
    public RoomChannel Channel { get; set; } = null!;

    /// <summary>The room's current state, for who may join it.</summary>
    [Parameter, EditorRequired]
    public RoomState State { get; set; } = null!;

    /// <summary>Our identity.</summary>
    [Parameter, EditorRequired]
    public UserId Me { get; set; }

    /// <summary>
    /// The calling service. It lives with the app rather than with this node connection, so that
    /// leaving this screen does not hang up; without one there are no voice channels to offer.
    /// </summary>
    [Parameter]
    public CallService? Calls { get; set; }

    /// <summary>How to show a user: a contact's name, or a fingerprint.</summary>
    [Parameter]
    public Func<UserId, string>? NameOf { get; set; }

    private bool _joining;
    private string? _error;

    /// <summary>True when this channel is where our call is.</summary>
    private bool InHere => Calls?.Channel is { } c
        && c.Room == Room
        && c.Id == Channel.Id
        && Calls.Busy;

    /// <summary>True when the room lets us connect to this channel.</summary>
    private bool MayJoin => State.MayConnect(Me, Channel.Id);

    protected override void OnInitialized()
    {
        if (Calls is not null)
        {
            Calls.Changed += OnChanged;
        }
    }

    private async Task JoinAsync()
    {
        _joining = true;
        _error = null;

        // Calls is only null when the view offers no join button, so the null-forgiving operator
        // rests on the markup. A null result clears any earlier error.
        _error = await Calls!.JoinChannelAsync(Room, Channel.Id, "#" + Channel.Name);

        _joining = false;
    }

    /// <summary>
    /// CallService lives with the app and may raise Changed from outside the renderer, hence
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// The service outlives this view; without unhooking it would keep a reference to the disposed
    /// component.
    /// </summary>
    public void Dispose()
    {
        if (Calls is not null)
        {
            Calls.Changed -= OnChanged;
        }
    }
}
