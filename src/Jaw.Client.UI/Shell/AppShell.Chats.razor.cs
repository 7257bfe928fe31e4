/*
 * Drives the chat side of the shell: moving between views, building the merged chat list, sending
 * text, files and voice clips, and room membership actions. Most navigation goes through Show,
 * which drops any recording and resets transient UI state before the view changes. Open and
 * OpenRoom then set the target, reopen it in ClosedChats, take the unread point and mark what is
 * visible as read. The send paths share _draft, _editing, _error, _sending and _uploading. Voice
 * recording is a small state machine over _recording, _clipBusy, _clip, _voiceSend and a timer
 * token. Service events come back through InvokeAsync, and Dispose detaches the handlers.
 */
using Jaw.Client.UI.Calls;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Media;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Client.UI.Updates;
using Jaw.Core.Bots;
using Jaw.Core.Identity;
using Jaw.Core.Messaging;
using Jaw.Core.Naming;
using Jaw.Core.Objects;
using static Jaw.Core.Protocol.HandleMessages;
using Jaw.Core.Rooms;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace Jaw.Client.UI.Shell;

public partial class AppShell : ComponentBase, IDisposable
{
    /// <summary>
    /// Cache of user handles shown after "@". A null value means the lookup is still in flight or
    /// found nothing confirmed for that user. Because the key exists either way, HandleOf never
    /// queries the same user twice.
    /// </summary>
    private readonly Dictionary<UserId, string?> _handles = [];

    /// <summary>
    /// The current room channel. It falls back to "main" when a room lists no channels.
    /// </summary>
    private string _channel = "main";
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private ClosedChats Closed { get; set; } = null!;
    [Inject] private ReadMarkers Markers { get; set; } = null!;
    [Inject] private AccountSession Account { get; set; } = null!;
    [Inject] private ProfileService Profiles { get; set; } = null!;
    [Inject] private BotProfiles Bots { get; set; } = null!;
    [Inject] private RoomService Rooms { get; set; } = null!;
    [Inject] private Messenger Messenger { get; set; } = null!;
    /// <summary>
    /// Text typed into the invite box. InviteAsync resolves it and clears it on success.
    /// </summary>
    private string _invite = "";
    [Inject] private PeopleLookup People { get; set; } = null!;
    [Inject] private NodeConnection Connection { get; set; } = null!;
    [Inject] private IdentityService Identity { get; set; } = null!;
    /// <summary>
    /// Composer text shared by direct sends, room sends and file captions. Each sender empties it
    /// at once and puts it back if the send fails.
    /// </summary>
    private string _draft = "";
    private readonly MentionDraft _mentions = new();
    private List<MenuItem> _menuItems = [];

    private string _chatFilter = "";

    static readonly SealedObjectId NoDirectRoomYet = new(new byte[32]);

    // —————— Chats ––––––

    private string RoomName(RoomEntry r) => r.State?.Name is { Length: > 0 } name ? name
        : r.State is { } s ? string.Join(", ", s.Members.Keys.Concat(s.Invited)
            .Where(u => u != Me).Select(NameOf).DefaultIfEmpty("Just you"))
        : "Room";

    private string Name(Conversation c) =>
        Profiles.NameOf(c.Partner, c.PartnerName is { Length: > 0 } wire
            ? wire : HandleOf(c.Partner) is { Length: > 0 } handle ? handle : c.Partner.Key.Fingerprint());

    /// <summary>
    /// Gives an empty string for a conversation with no messages. Outgoing last messages get the
    /// "You: " prefix.
    /// </summary>
    private static string Preview(Conversation c) => c.Messages.LastOrDefault() is { } m
        ? (m.Outgoing ? "You: " : "") + m.Summary : "";

    /// <summary>Switching picture always begins at the top of it — neither mode reads
    /// the other's state, so going back shows the list a person left, not a chat they
    /// happened to pass through after.</summary>
    private void Show(View view)
    {
        // Runs first so a recording or pending clip can't outlive the view it was made in.
        DropRecording();
        _view = view;
        _roomMenu = false;
        _showInvite = false;
        _menuOpen = false;
        _listOpen = false;
        _error = null;
        _preselected = null;
        _editing = null;
        _unreadAfter = null;
    }

    private void ShowTimeline(UserId author)
    {
        // Cleared before Show so no card stays open over the author's timeline.
        _card = null;
        _timelineAuthor = author;
        Show(View.Timeline);
    }

    /// <summary>Close whatever's open and go back to the chat list.</summary>
    private void GoHome()
    {
        Show(View.Home);
        // Clearing the partner after Show makes IsShowing false for every direct chat. _room is
        // left as it is, but the Home view already keeps rooms from counting as showing.
        _open = null;
    }

    private void Open(UserId partner)
    {
        Show(View.Chat);
        _open = partner;
        // The returned task isn't awaited, so the view switches without waiting for the reopen.
        Closed.OpenAsync(ClosedChats.Dm(partner));
        // Runs before MarkVisibleRead, so the unread point is taken before the visible messages
        // are marked read.
        CaptureUnreadPoint();
        MarkVisibleRead();
    }

    /// <summary>
    /// Switches channel inside the current room without Show, so the room menu, invite box, error
    /// and preselection stay as they were. Only recording, the list and the edit are reset.
    /// </summary>
    private void OpenChannel(string channel)
    {
        DropRecording();
        _channel = channel;
        _view = View.Room;
        _listOpen = false;
        _editing = null;
        CaptureUnreadPoint();
        MarkVisibleRead();
    }

    private void OpenRoom(SealedObjectId room)
    {
        Show(View.Room);
        _room = room;
        Closed.OpenAsync(ClosedChats.Group(room));
        // Starts on the room's first channel. It uses "main" when the entry, its state or its
        // channel list gives nothing.
        _channel = OpenEntry?.State?.Channels.FirstOrDefault()?.Id ?? "main";
        CaptureUnreadPoint();
        MarkVisibleRead();
    }

    /// <summary>Into the room listing, optionally straight on one room's page.</summary>
    private void Browse(RoomListing? preselected)
    {
        Show(View.Browse);
        _preselected = preselected;
    }

    /// <summary>Open a room if you're already in it — anywhere else it's a door to
    /// read about and knock on, the same as in the listing itself.</summary>
    private void OpenPinned(RoomListing listing)
    {
        // A missing entry or state makes the comparison false, so an unknown room opens in the
        // listing instead.
        if (Rooms.Get(listing.Id)?.State?.IsMember(Me) == true) OpenRoom(listing.Id);
        else Browse(listing);
    }

    private async Task OnRoomCreated(SealedObjectId room)
    {
        // The directory is reloaded before opening so the new room is in it.
        _directory = await Rooms.ListRoomsAsync();
        OpenRoom(room);
    }

    private void OnHandleChanged(string? handle) => _myHandle = handle;

    private string HandleOf(UserId user)
    {
        // The null placeholder is stored before the load starts, so later renders don't start
        // duplicate queries. The load isn't awaited, so the first call returns "" and a re-render
        // fills the handle in.
        if (!_handles.ContainsKey(user)) { _handles[user] = null; LoadHandleAsync(user); }
        return _handles[user] is { } h ? "@" + h : "";
    }

    private async Task LoadHandleAsync(UserId user)
    {
        var holder = (await Connection.QueryHandleAsync(user.ToString())).Handle;
        // Only a claim held by this exact user in a confirmed, locked or pending state is kept.
        // Anything else leaves the placeholder null.
        if (holder is { State: HandleState.Confirmed or HandleState.Locked or HandleState.Pending, Holder: { } claim } && claim.Id == user)
        {
            _handles[user] = claim.Handle;
            // Marshalled back to the renderer because this continuation runs after a network
            // await.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>Every conversation — direct or group — most recent first, with each
    /// one's key so a leave for either kind can find the other's slot.</summary>
    private IEnumerable<ChatItem> AllChats =>
        GroupChats.Select(r => new ChatItem(ClosedChats.Group(r.Id), null, r, r.State.Messages.LastOrDefault()?.SentAt ?? 0))
            .Concat(Messenger.Conversations.Select(c =>
                new ChatItem(ClosedChats.Dm(c.Partner), c, null, LastAt(c))))
            .OrderByDescending(c => c.LastAt);

    // A closed chat leaves the list — except the one you're sitting in, which
    // stays until you go; `IsShowing` is what says which one that is.
    private IEnumerable<ChatItem> OpenChats =>
        AllChats.Where(c => !Closed.IsClosed(c.Key, c.LastAt) || IsShowing(c));

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads as two alternatives: an open direct chat
    /// with this partner, or an open room with this id.
    /// </summary>
    private bool IsShowing(ChatItem c) => c.Dm is { } dm && _view == View.Chat && _open == dm.Partner
        || c.Group is { } room && _view == View.Room && _room == room.Id;

    /// <summary>
    /// A conversation with no messages gets 0, so it sorts below every dated chat in the descending
    /// list.
    /// </summary>
    private static long LastAt(Conversation c) =>
        c.Messages.LastOrDefault()?.SentAt.ToUnixTimeMilliseconds() ?? 0;

    private bool MatchesFilter(ChatItem c)
    {
        // A blank or all-space filter matches every chat.
        var term = _chatFilter.Trim();
        // Rooms match on their display name. Direct chats match on name or handle, with a leading
        // "@" stripped from the term because HandleOf already adds one; "@ann" is checked as "ann"
        // against "@anna". This can start a handle lookup.
        return term.Length == 0 || (c.Group is { } r && RoomName(r).Contains(term, StringComparison.OrdinalIgnoreCase))
            || (c.Dm is { } d && (Name(d).Contains(term, StringComparison.OrdinalIgnoreCase)
                || HandleOf(d.Partner).Contains(term.TrimStart('@'), StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>What goes beside a chat in the list — a time if it ran today,
    /// a date otherwise.</summary>
    private static string When(long unixMs)
    {
        // Converted to local time before the comparison, so "today" is the viewer's day. The
        // output is, for example, "14:05" for today or "3 Mar" for other days.
        var at = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime();
        return at.Date == DateTime.Today ? at.ToString("HH:mm") : at.ToString("d MMM");
    }

    // ————— New chat —————

    private void NewChat() => Show(View.NewChat);
    /// <summary>
    /// Closing the chat currently on screen also leaves it, since OpenChats would otherwise keep
    /// showing it.
    /// </summary>
    private async Task CloseChatAsync(ChatItem chat)
    {
        await Closed.CloseAsync(chat.Key);
        if (IsShowing(chat)) GoHome();
    }
    // —————— Conversation ––––––

    private async Task SendDirectAsync()
    {
        // Does nothing without an open partner or with a blank draft.
        if (_open is not { } partner || string.IsNullOrWhiteSpace(_draft)) return;
        _sending = true;
        var text = _draft; _draft = "";
        var editing = _editing;
        // An edit takes priority. Otherwise a disappearing message is sent when a view time is
        // set, a direct room with the partner exists and the disappearing service serves that
        // room, always on "main". Anything else is a plain send.
        _error = editing is { } p ? await Messenger.EditAsync(partner, p.Id, _mentions.Encode(text))
            : _viewSeconds > 0
              && Rooms.DirectRoomWith(partner) is { } dm
              && _disappearing?.Available(dm.Id) is true
                ? await _disappearing.SendAsync(dm.Id, "main", _mentions.Encode(text), _viewSeconds)
                : await Messenger.SendAsync(partner, _mentions.Encode(text));
        if (_error is null) _editing = null; else _draft = text;
        _sending = false;
    }

    private async Task AttachAsync(FileSender send, InputFileChangeEventArgs e)
    {
        _error = null;
        var file = e.File;

        // Asked of the node each time rather than fixed here.
        var limits = await Connection.GetFileLimitsAsync();
        if (limits is null) { _error = "Your node doesn't accept files yet."; return; }

        // Never more than 200 MB, whatever the node says.
        var cap = limits.MaxFileBytes > 0 ? Math.Min(limits.MaxFileBytes, Core.Files.FileAttachment.MaxFileSize) : Core.Files.FileAttachment.MaxFileSize;
        // For example, a 300 MB file against a 50 MB cap is refused before anything is read.
        if (file.Size > cap) { _error = $"That file is {Megabytes(file.Size)}; your node takes files up to {Megabytes(cap)}."; return; }

        try
        {
            // The bar says which file's underway — taking the whole of it can be
            // slow enough that a person's waiting on something else to happen.
            _uploading = "Reading " + file.Name + "…"; StateHasChanged();
            // The cap is passed as the stream's allowed size, so an oversized stream fails here.
            // The IOException catch below reports that.
            await using var stream = file.OpenReadStream(cap);
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);

            var data = buffer.ToArray();
            // The type is chosen from the file name and the browser's reported type together.
            var mime = VoiceClips.TypeOf(file.Name, file.ContentType);

            // Only the cut-down copy of a picture crosses the wire — and the size
            // a chat has to leave room for, so what it draws never changes shape
            // between the instant before it lands and the instant after.
            var thumbnail = System.Array.Empty<byte>();
            var width = 0;
            var height = 0;
            // Media tools are optional. Without them, or when no preview comes back, the file goes
            // with an empty thumbnail and 0×0 size.
            if (Services.GetService(typeof(IMediaTools)) is IMediaTools media
                && await media.PreviewAsync(data, mime) is { } preview)
            { thumbnail = preview.Item1; width = preview.Item2; height = preview.Item3; }

            // The composer text becomes the file's caption.
            var caption = _draft; _draft = "";
            // Progress is an integer percentage; 3 of 8 parts shows 37%. A total of 1 or less
            // shows no percent.
            _error = await send(caption, file.Name, mime, data, thumbnail, width, height,
                (done, total) => { _uploading = total > 1 ? $"Uploading {file.Name}: {done * 100 / total}%" : "Uploading " + file.Name + "…"; _ = InvokeAsync(StateHasChanged); });
        }
        catch (IOException) { _error = "Couldn't read that file."; return; }
        finally { _uploading = null; }
    }

    /// <summary>Sends a file into one channel of a room.</summary>
    private FileSender ToRoom(RoomEntry r, string channel) =>
        (caption, name, mime, data, thumbnail, width, height, progress) =>
            Rooms.SendFileAsync(r.Id, channel, caption, name, mime, data, thumbnail, width, height, progress);

    /// <summary>
    /// Same shape as ToRoom, so AttachAsync and the voice paths can send without knowing the
    /// target.
    /// </summary>
    private FileSender ToPartner(UserId partner) =>
        (caption, name, mime, data, thumbnail, width, height, progress) =>
            Messenger.SendFileAsync(partner, caption, name, mime, data, thumbnail, width, height, progress);

    /// <summary>
    /// 1,572,864 bytes gives "1.5 MB", and 5,242,880 bytes gives "5 MB".
    /// </summary>
    private static string Megabytes(long bytes) => $"{bytes / (1024.0 * 1024):0.#} MB";

    private async Task StartRecordingAsync(Func<byte[], Task> send)
    {
        // Refuses while a recording runs, while start or stop is busy, or without a sound device.
        if (_sound is null || _recording || _clipBusy) return;
        _error = null;
        _clipBusy = true;
        try
        {
            // A non-null result is a refusal message and stops the start here.
            if (await _sound.StartRecordingAsync(_meter) is { } refusal) { _error = refusal; return; }
        }
        catch (JSException) { _error = "This device can't record audio."; return; }
        finally { _clipBusy = false; }

        // Recording state and the ticker are set up only after the device has actually started.
        _recording = true; _voiceSend = send;
        _recordLength = TimeSpan.Zero;
        _recordTimer = new CancellationTokenSource();
        _ = TickRecordingAsync(_recordTimer.Token);
    }

    /// <summary>Counts the recording's length up every quarter second; this is what
    /// cuts a clip off at the length cap.</summary>
    private async Task TickRecordingAsync(CancellationToken stop)
    {
        // Length is measured from the wall clock, not from counted ticks, so slow delays don't
        // make it drift.
        var started = DateTimeOffset.UtcNow;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // Cancelling the token makes this throw, and the empty catch below ends the loop
                // quietly.
                await Task.Delay(250, stop);
                _recordLength = DateTimeOffset.UtcNow - started;
                if (_recordLength >= VoiceClips.MaxLength)
                {
                    // Kept as it stands rather than dropped — stopping for being too
                    // long is the same as stopping by choice.
                    await InvokeAsync(StopRecordingAsync);
                    return;
                }
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Every stop, finish and cancel path goes through here, and it is what clears _recording.
    /// </summary>
    private void StopTimer()
    {
        _recordTimer?.Cancel();
        _recordTimer?.Dispose();
        _recordTimer = null;
        _recording = false;
    }

    /// <summary>Stops and sends straight into the chat, with no chance to listen first.</summary>
    private async Task FinishRecordingAsync()
    {
        // The length is copied before StopTimer ends the ticker. It is accurate to the last
        // quarter-second tick, and the MinLength check uses it.
        if (!_recording || _sound is null || _voiceSend is not { } send) return;
        var length = _recordLength;
        StopTimer();
        _clipBusy = true; StateHasChanged();
        try
        {
            var clip = await _sound.StopRecordingAsync();
            if (length < VoiceClips.MinLength) _error = "That clip was too short to send.";
            else if (clip is null) _error = "The recording couldn't be turned into a sound file.";
            else await send(clip);
        }
        catch (JSException) { _error = "The recording couldn't be finished."; }
        finally { _clipBusy = false; _voiceSend = null; StateHasChanged(); }
    }

    /// <summary>Nothing is sent here — the clip is kept to be listened back to before
    /// it goes in the chat or is thrown away.</summary>
    private async Task StopRecordingAsync()
    {
        if (!_recording || _sound is null) return;
        var length = _recordLength;
        StopTimer();
        _clipBusy = true; StateHasChanged();
        try
        {
            var clip = await _sound.StopRecordingAsync();

            // A short clip is thrown away, and clearing _voiceSend stops SendClipAsync from
            // sending anything.
            if (length < VoiceClips.MinLength)
            {
                _error = "That clip was too short to send.";
                _voiceSend = null;
                return;
            }

            if (clip is null)
            {
                _error = "The recording couldn't be turned into a sound file.";
                _voiceSend = null;
                return;
            }

            _clip = clip;
            _clipLength = length;

            // A playback URL is made only when media tools are present. Otherwise the clip is kept
            // with no URL.
            if (Services.GetService(typeof(IMediaTools)) is IMediaTools media)
                _clipUrl = await media.ObjectUrlAsync(clip, "audio/ogg");
        }
        catch (JSException) { _error = "The recording couldn't be finished."; _voiceSend = null; }
        finally { _clipBusy = false; StateHasChanged(); }
    }

    private async Task SendClipAsync()
    {
        // Needs both a kept clip and its send target.
        if (_clip is not { } clip || _voiceSend is not { } send) return;

        _clipBusy = true;
        try
        {
            await send(clip);
        }
        finally { _clipBusy = false; await ForgetClipAsync(); }
    }

    private async Task DiscardClipAsync()
    {
        if (_recording) await CancelRecordingAsync();
        await ForgetClipAsync();
    }

    private async Task ForgetClipAsync()
    {
        _clip = null; _voiceSend = null;
        if (_clipUrl is { } url && Services.GetService(typeof(IMediaTools)) is IMediaTools media)
        {
            // The field is cleared before the await so a second call can't revoke the same URL.
            // Revoke failures are ignored.
            _clipUrl = null; try { await media.RevokeAsync(url); } catch (JSException) { }
        }
        // Also cleared when no media tools exist to revoke with.
        _clipUrl = null;
    }

    /// <summary>Stops whatever was being recorded and keeps nothing — used on leaving
    /// the chat and on anything else that would otherwise strand the timer running.</summary>
    private async Task CancelRecordingAsync()
    {
        // Stopping the timer first makes the ticker stop before the device is told to cancel.
        StopTimer();
        _voiceSend = null;
        if (_sound is not null) try { await _sound.CancelRecordingAsync(); } catch (JSException) { }
    }

    private void DropRecording()
    {
        // Neither call is awaited, so Show and OpenChannel stay synchronous.
        if (_recording) _ = CancelRecordingAsync();
        if (_clip is not null) _ = ForgetClipAsync();
    }

    /// <summary>
    /// The file name comes from the current local time. There is no caption or thumbnail.
    /// </summary>
    private Task SendVoiceClipAsync(FileSender send, byte[] clip) =>
        UploadAsync(send, VoiceClips.FileName(DateTimeOffset.Now), "audio/ogg", clip, "");

    /// <summary>
    /// Same as AttachAsync's send step without the size check or preview, so the size is sent as
    /// 0×0.
    /// </summary>
    private async Task UploadAsync(FileSender send, string name, string mime, byte[] data, string caption)
    {
        try
        {
            _error = await send(caption, name, mime, data, System.Array.Empty<byte>(), 0, 0,
                (done, total) => { _uploading = total > 1 ? $"Uploading {name}: {done * 100 / total}%" : "Uploading " + name + "…"; _ = InvokeAsync(StateHasChanged); });
        }
        finally { _uploading = null; }
    }

    private async Task SendRoomAsync(RoomEntry r, RoomState state, string channel)
    {
        if (string.IsNullOrWhiteSpace(_draft)) return;

        ParsedCommand? command = null;
        // Slash commands are parsed only for new messages. An edit is sent as plain text.
        if (_editing is null)
        {
            command = SlashCommands.Parse(_draft, CommandsIn(state), _commandBot, out var refusal);
            // A refusal stops the send and leaves the draft and bot choice in place.
            if (refusal is not null) { _error = refusal; return; }
        }

        _sending = true;
        // Any chosen command bot and open bot menu are cleared with the draft.
        var text = _draft; _draft = ""; _commandBot = null; _menuBot = null;
        // A leading "//" escapes command parsing: "//shrug" is sent as "/shrug".
        if (command is null && text.TrimStart().StartsWith("//", StringComparison.Ordinal))
            text = text.TrimStart()[1..];
        var editing = _editing;

        // Priority is edit, then command, then disappearing message, then plain send. Commands go
        // as bot, name and arguments, without mention encoding.
        _error = editing is { } target
            ? await Rooms.EditAsync(r.Id, target.Id, _mentions.Encode(text))
            : command is { } ran
            ? await Rooms.SendCommandAsync(r.Id, channel, ran.Choice.Bot, ran.Choice.Command.Name, ran.Arguments)
            : _viewSeconds > 0 && _disappearing?.Available(r.Id) is true
                ? await _disappearing.SendAsync(r.Id, channel, _mentions.Encode(text), _viewSeconds)
                : await Rooms.SendAsync(r.Id, channel, _mentions.Encode(text));
        // Mentions are cleared only on success, so a failed send keeps both the text and its
        // mentions.
        if (_error is null) { _editing = null; _mentions.Clear(); } else _draft = text;
        _sending = false;
    }

    private async Task InviteAsync(RoomEntry r)
    {
        _error = null;

        var found = await People.ResolveAsync(_invite);

        // A bot can't accept an invite any more than it can be messaged directly,
        // so approving one against its profile is what lets it in.
        if (found.User is { } inviting && await Bots.FetchAsync(inviting) is { } bot)
        {
            _approvingBot = bot;
            _invite = "";
            return;
        }

        // When the lookup gives no user, its problem text becomes the error.
        _error = found.User is not { } user ? found.Problem : await Rooms.InviteAsync(r.Id, user);
        // A successful invite still shows any problem text the lookup returned with the user.
        if (_error is null) { _invite = ""; _error = found.Problem; }
    }

    private async Task KickAsync(RoomEntry r, UserId user)
    {
        // Closes the removal confirmation before the kick runs.
        _confirmRemove = null;
        _error = await Rooms.KickAsync(r.Id, user);
    }

    private async Task AcceptAsync(RoomEntry r)
        => _error = await Rooms.AcceptInviteAsync(r.Id);

    private async Task AcceptRequestAsync(UserId from)
    {
        // The chat opens only when the accept returns no error.
        if ((_error = await Messenger.AcceptRequestAsync(from)) is null) Open(from);
    }

    private async Task LeaveAsync(RoomEntry r)
    {
        // The result isn't checked, so the view goes home whatever the leave did.
        await Rooms.LeaveAsync(r.Id);
        GoHome();
    }

    /// <summary>Signs this browser out of the account.</summary>
    private async Task LockAsync()
    {
        _menuOpen = false;
        await Account.SignOutAsync();
    }

    /// <summary>
    /// Handles both read-marker and closed-chat changes, which only need a re-render.
    /// </summary>
    private void OnMarkersChanged() => InvokeAsync(StateHasChanged);

    private void OnLeftRoom(SealedObjectId room) => InvokeAsync(() => Profiles.StopPromotingAsync(room));

    /// <summary>
    /// Goes home only if the deleted room is the one open.
    /// </summary>
    private void OnRoomDeleted(SealedObjectId room) => InvokeAsync(() =>
    {
        if (_room == room) GoHome();
        StateHasChanged();
    });

    /// <summary>
    /// Shared by most service events. Visible messages are marked read before each re-render.
    /// </summary>
    private void OnChanged() => InvokeAsync(() => { MarkVisibleRead(); StateHasChanged(); });

    private void OnOpenChatRequested(UserId partner) => InvokeAsync(() => { Open(partner); StateHasChanged(); });

    public void Dispose()
    {
        // Stops the ticker so no timer loop outlives the component. The services behind the null
        // checks may never have been set.
        StopTimer();
        if (_calls is not null) _calls.Changed -= OnChanged;
        Messenger.Changed -= OnChanged;
        Markers.Changed -= OnMarkersChanged;
        Closed.Changed -= OnMarkersChanged;
        Rooms.Changed -= OnChanged;
        Rooms.Left -= OnLeftRoom;
        Rooms.Deleted -= OnRoomDeleted;
        if (_disappearing is not null) _disappearing.Changed -= OnChanged;
        Bots.Changed -= OnChanged;
        Profiles.Changed -= OnChanged;
        Connection.Changed -= OnChanged;
        if (_updates is not null) _updates.Changed -= OnChanged;
        if (_navigation is not null) _navigation.OpenChatRequested -= OnOpenChatRequested;
    }

    private sealed partial record ChatItem(string Key, Conversation? Dm, RoomEntry? Group, long LastAt);

}
