using Microsoft.AspNetCore.Components;
using Jaw.Client.UI.Calls;
using Jaw.Client.UI.Media;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Updates;
using Jaw.Core.Bots;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Shell;

public partial class AppShell : ComponentBase, IDisposable
{
    /// <summary>
    /// What the main area shows: home, a chat or room (or its settings), or one of the rail's views.
    /// </summary>
    private enum View { Home, NewChat, Chat, Room, RoomSettings, Create, Browse, Apps, Settings, Timeline }

    private View _view = View.Home;
    private UserId? _open;
    private SealedObjectId? _room;
    private RoomListing? _preselected;

    private Jaw.Core.Protocol.RoomMessages.Directory? _directory;
    private bool _menuOpen;
    private bool _listOpen;
    private string _myHandle = "";

    private bool _roomMenu;
    private bool _showInvite;
    private DisappearingMessages? _disappearing;
    private int _viewSeconds;
    private string? _error;
    private bool _sending;
    private UserId? _commandBot;
    private bool _showPins;
    /// <summary>
    /// Set while a user card is shown for a person, with the room it was opened from (if any); X
    /// and Y hold where the card is drawn.
    /// </summary>
    private (UserId Author, SealedObjectId? Room, double X, double Y)? _card;

    private UserId? _menuBot;
    private BotProfile? _approvingBot;
    private UserId? _confirmRemove;
    private MessageLine? _editing;
    private long? _unreadAfter;
    private CallService? _calls;
    private double _menuX;
    private double _menuY;
    private UpdateService? _updates;
    /// <summary>
    /// A ulong, so it cannot go below zero.
    /// </summary>
    private ulong _updateLater;
    private bool _fingerPress;
    private UserId? _timelineAuthor;
    private string? _uploading;

    // Tools: audio play and record.
    private bool _toolsOpen;
    private IAudioTools? _sound;
    private bool _canRecord;
    private bool _recording;
    private bool _clipBusy;
    private TimeSpan _recordLength;
    private ElementReference _meter;
    /// <summary>
    /// Cancelling this source ends the timer that counts the recording length.
    /// </summary>
    private CancellationTokenSource? _recordTimer;
    private Func<byte[], Task>? _voiceSend;
    /// <summary>
    /// The recorded clip stays in memory until it is sent or thrown away, and its URL and length
    /// are kept beside it.
    /// </summary>
    private byte[]? _clip;
    private string? _clipUrl;
    private TimeSpan _clipLength;

    private ShellNavigation _navigation = new();
}
