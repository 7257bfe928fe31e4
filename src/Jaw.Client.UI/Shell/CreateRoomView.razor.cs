/*
 * Form state and the create action for a new room or group chat. CreateAsync checks the name,
 * resolves every typed invitee, checks whether the room service blocks creation, then creates the
 * room and passes its id to OnCreated. In group-chat mode the room is forced to single-channel and
 * private, no name is needed, and at least one invitee is required.
 */
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;
using Microsoft.AspNetCore.Components;

namespace Jaw.Client.UI.Shell;

public partial class CreateRoomView
{
    [Inject]
    private PeopleLookup People { get; set; } = default!;

    [Inject]
    private NodeConnection Connection { get; set; } = default!;

    [Inject]
    private RoomService Rooms { get; set; } = default!;

    [Parameter]
    public bool GroupChat { get; set; }

    [Parameter]
    public EventCallback<SealedObjectId> OnCreated { get; set; }

    [Parameter]
    public EventCallback OnCancel { get; set; }

    private RoomKind _kind = RoomKind.MultiChannel;
    private RoomVisibility _visibility = RoomVisibility.Public;
    private string _name = "";
    private string _topic = "";
    private string _description = "";
    private string _tags = "";
    private string _invites = "";
    private string? _error;
    private bool _busy;

    /// <summary>
    /// This runs on every parameter update, so group-chat mode resets kind and visibility each
    /// time. Switching GroupChat back to false does not restore the defaults.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (GroupChat)
        {
            _kind = RoomKind.SingleChannel;
            _visibility = RoomVisibility.Private;
        }
    }

    private async Task CreateAsync()
    {
        // Clears the last message so an old error does not stay visible after a retry.
        _error = null;

        if (!GroupChat && _name.Trim().Length == 0)
        {
            _error = "Give the room a name.";
            return;
        }

        _busy = true;
        try
        {
            // Resolve the invite list first: a typo should fail before
            // anything is published.
            var people = new List<UserId>();
            // Invites are split on spaces, commas and semicolons, and empty pieces are dropped, so
            // "a, b;;c" gives three names.
            foreach (string typed in _invites.Split(
                [' ', ',', ';'],
                StringSplitOptions.RemoveEmptyEntries))
            {
                var resolved = await People.ResolveAsync(typed);
                if (resolved.User is null)
                {
                    _error = $"{typed}: {resolved.Problem}";
                    return;
                }
                people.Add(resolved.User);
            }

            if (GroupChat && people.Count == 0)
            {
                _error = "Add at least one person.";
                return;
            }

            // A non-null reason from the room service stops creation and is shown as the error.
            if (Rooms.CannotCreateRooms is { } blocked)
            {
                _error = blocked;
                return;
            }

            SealedObjectId id = await Rooms.CreateAsync(
                _name,
                _topic,
                _kind,
                _visibility,
                people,
                _description,
                RoomTags.Parse(_tags));
            await OnCreated.InvokeAsync(id);
        }
        finally
        {
            // Runs on every exit, including the early validation returns and exceptions.
            _busy = false;
        }
    }
}
