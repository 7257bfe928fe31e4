using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.Links;
using Jaw.Core.Messaging;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Messaging;

/// <summary>
/// Direct messages between people, end to end encrypted and carried in a room for each pair, so
/// that they arrive even when one of them isn't online.
/// </summary>
public sealed class Messenger : IDisposable
{
    private readonly NodeConnection _connection;
    private readonly IdentityService _identity;
    private readonly ILocalStore _store;

    /// <summary>The purpose the stored conversations are protected under.</summary>
    private const string HistoryPurpose = "messages";

    private readonly Dictionary<UserId, Conversation> _conversations = [];
    private readonly Dictionary<UserId, (UserRecord? Record, DeviceList? Devices)> _directory = [];
    /// <summary>
    /// Hex ids of every message and change already handled, used for deduplication.
    /// </summary>
    private readonly HashSet<string> _seen = [];
    private readonly SemaphoreSlim _processing = new(1, 1);
    private readonly SemaphoreSlim _sending = new(1, 1);
    private TaskCompletionSource _historyLoaded =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly Lock _openingLock = new();
    /// <summary>
    /// The last task in the chain of sealed batches, read and written only under _openingLock.
    /// </summary>
    private Task _opening = Task.CompletedTask;

    private RoomService? _rooms;
    private bool _started;
    private readonly List<Func<byte[], Task<bool>>> _itemHandlers = [];

    /// <summary>The largest a file message may be encoded while it still carries its thumbnail.</summary>
    public const int MaxFileMessageWithPreview = 34816;

    public Messenger(NodeConnection connection, IdentityService identity, ILocalStore store)
    {
        _connection = connection;
        _identity = identity;
        _store = store;
    }

    /// <summary>Someone new asked to start a conversation.</summary>
    public event Action<UserId>? RequestReceived;

    /// <summary>
    /// The people who asked.
    /// </summary>
    public IReadOnlyList<UserId> Requests =>
        _rooms is { } service
            ? [.. service.DirectRequests
                         .Select(r => r.InvitedBy)
                         .OfType<UserId>()
                         .Distinct()]
            : [];

    /// <summary>
    /// Accepts <paramref name="from"/>'s request. Returns why when it couldn't, or null.
    /// </summary>
    public async Task<string?> AcceptRequestAsync(UserId from)
    {
        ArgumentNullException.ThrowIfNull(from);

        RoomService? rooms = _rooms;
        List<RoomEntry> offers = rooms is null
            ? []
            : [.. rooms.DirectRequests.Where(r => r.InvitedBy == from)];
        // No room service yet counts the same as no request.
        if (offers.Count == 0)
        {
            return "There's no request from them.";
        }

        string? problem = null;
        foreach (RoomEntry entry in offers)
        {
            // The last non-null problem is kept, so a later accept that succeeds does not hide an
            // earlier failure. The result is null only when every accept succeeded.
            problem = await _rooms!.AcceptInviteAsync(entry.Id) ?? problem;
        }
        return problem;
    }

    /// <summary>Declines <paramref name="from"/>'s request.</summary>
    public async Task DeclineRequestAsync(UserId from)
    {
        ArgumentNullException.ThrowIfNull(from);

        // Only their own request - never a stranger's invite to some other room.
        RoomService? rooms = _rooms;
        if (rooms is not null)
        {
            // The matching requests are copied to a list before any are declined.
            foreach (RoomEntry entry in rooms.DirectRequests
                .Where(r => r.InvitedBy == from).ToList())
            {
                await rooms.DeclineRequestAsync(entry.Id);
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Listens to our rooms for what was sealed for us and for new direct requests, no matter
    /// which screen is open.
    /// </summary>
    internal void Attach(RoomService rooms)
    {
        ArgumentNullException.ThrowIfNull(rooms);
        // Attaching the same service again doesn't subscribe twice.
        if (ReferenceEquals(_rooms, rooms))
        {
            return;
        }
        // Handlers come off the old service, so its events stop reaching this messenger.
        RoomService? replaced = _rooms;
        if (replaced is not null)
        {
            replaced.SealedCopiesReceived -= OnSealedCopies;
            replaced.DirectRequestArrived -= OnDirectRequest;
        }
        _rooms = rooms;
        rooms.SealedCopiesReceived += OnSealedCopies;
        rooms.DirectRequestArrived += OnDirectRequest;
    }

    /// <summary>
    /// Copies sealed for us reached us. They are opened one at a time, in the order they reached
    /// us, so a later arrival can't be handled ahead of an earlier one.
    /// </summary>
    private void OnSealedCopies(RoomEntry entry, RoomEvent carrier, bool live)
    {
        OpenInOrder([(entry, carrier)]);
    }

    /// <summary>
    /// Opens these carriers once the ones before it have finished - everything funnels
    /// through here, so a later arrival can't get ahead of one still waiting for the chain.
    /// </summary>
    private Task OpenInOrder(IReadOnlyList<(RoomEntry Entry, RoomEvent Carrier)> carriers)
    {
        using (_openingLock.EnterScope())
        {
            // Reading the tail and replacing it under one lock makes each batch wait on the one
            // queued just before it; without the lock, two arrivals could both chain after the
            // same task and run side by side.
            return _opening = OpenAfterAsync(_opening, carriers);
        }
    }

    private async Task OpenAfterAsync(
        Task before, IReadOnlyList<(RoomEntry Entry, RoomEvent Carrier)> carriers)
    {
        // A batch that failed must not stop the ones queued behind it, so an earlier fault is
        // swallowed here and only the ordering is kept.
        await before.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        try
        {
            await OpenSealedAsync(carriers);
        }
        catch (Exception exception) when (exception is ObjectDisposedException
                                                     or OperationCanceledException)
        {
            // This Messenger was stopped while the copies were in flight; there is nobody left to
            // read them, and this must not end up as an unobserved task exception.
        }
    }

    private async Task OpenSealedAsync(
        IReadOnlyList<(RoomEntry Entry, RoomEvent Carrier)> carriers)
    {
        // The stored conversations come back first, so nothing arrives into an empty list.
        await _historyLoaded.Task;

        LocalDevice? device = _identity.Device;
        if (device is null)
        {
            return;
        }
        List<DirectMessage> messages = [];
        foreach ((RoomEntry entry, RoomEvent carrier) in carriers)
        {
            // Entries that aren't a direct room between two members are skipped.
            if (RoomService.DirectMembers(entry) is not { } members) continue;
            // Copies that don't open for this device are dropped without a word.
            if (SealedCopies.TryOpenDirectMessage(
                carrier, members, device.Encryption, device.DeviceKey.PublicKey,
                out DirectMessage message))
                messages.Add(message);
        }
        if (messages.Count == 0)
        {
            return;
        }

        // The same lock as mailbox batches, so the conversations are changed by one batch at a
        // time.
        await _processing.WaitAsync();
        try
        {
            await TakeAsync(messages, device);
        }
        finally
        {
            _processing.Release();
        }
    }

    /// <summary>A request arrived from someone we hadn't heard from.</summary>
    private void OnDirectRequest(RoomEntry entry)
    {
        // The task isn't awaited; the request is answered once the history is back.
        AnswerRequestAsync(entry, announce: true);
    }

    /// <summary>
    /// Answers a request once the stored conversations are back: one from someone we already
    /// have a conversation with is accepted at once, anyone else's is announced when asked to.
    /// </summary>
    private async Task AnswerRequestAsync(RoomEntry entry, bool announce)
    {
        await _historyLoaded.Task;

        RoomService? rooms = _rooms;
        if (rooms is null || entry.InvitedBy is not { } sender
                          || !rooms.IsDirectRequest(entry))
        {
            return;
        }

        // A request from someone we already have a conversation with is accepted without asking.
        if (_conversations.ContainsKey(sender))
        {
            await rooms.AcceptInviteAsync(entry.Id);
        }
        else if (announce)
        {
            RequestReceived?.Invoke(sender);
        }
        Changed?.Invoke();
    }

    /// <summary>Raised after the conversations change.</summary>
    public event Action? Changed;

    /// <summary>
    /// Sees the mailbox items that aren't sealed for this device, in the order they've come off
    /// this messenger's queue, and says whether they're used. Return false for a kind it doesn't
    /// read, and the item still reaches <see cref="OtherItemHandler"/> afterwards.
    /// </summary>
    public void AddItemHandler(Func<byte[], Task<bool>> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // An equal delegate added twice is kept once.
        if (!_itemHandlers.Contains(handler))
        {
            _itemHandlers.Add(handler);
        }
    }

    /// <summary>Takes a reader back off when it's gone.</summary>
    public void RemoveItemHandler(Func<byte[], Task<bool>> handler)
    {
        _itemHandlers.Remove(handler);
    }

    /// <summary>Somebody else's mailbox item, for whatever reads it now.</summary>
    public Func<byte[], Task>? OtherItemHandler { get; set; }

    /// <summary>A message arrived from the other person.</summary>
    public event Action<Conversation, ChatEntry>? MessageReceived;

    /// <summary>A change to a message they sent us.</summary>
    public event Action<Conversation, DirectMessage, ChatEntry>? ChangeReceived;

    /// <summary>A message of ours was sent, or an edit of one.</summary>
    public event Action<UserId, byte[], string>? MessageSent;

    /// <summary>Everything said, newest last within each conversation.</summary>
    public IReadOnlyCollection<Conversation> Conversations => _conversations.Values;

    /// <summary>The conversation with somebody, if there is one yet.</summary>
    public Conversation? Get(UserId partner) => _conversations.GetValueOrDefault(partner);

    /// <summary>
    /// Loads the stored conversations, starts listening to the mailbox and catches up on what
    /// arrived in the meantime.
    /// </summary>
    public async Task StartAsync()
    {
        if (_started || _identity.Device is null)
        {
            return;
        }
        // This is set before the first await, so a second call made while starting returns at
        // once.
        _started = true;

        // A start after a lost connection loads the history again: arrivals wait for that load,
        // and a batch already being taken finishes before it begins.
        if (_historyLoaded.Task.IsCompleted)
        {
            _historyLoaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        await _processing.WaitAsync();
        try
        {
            await LoadHistoryAsync();
        }
        finally
        {
            _processing.Release();
        }
        // Waiters are let go only now, after the history is back. RunContinuationsAsynchronously
        // keeps them from running inline inside this call.
        _historyLoaded.TrySetResult();

        // The node is listened to only after the history has loaded.
        _connection.MailboxItemsPushed += OnPushed;
        _connection.Changed += OnConnectionChanged;
        await CatchUpAsync();
        await CollectMailboxAsync();
    }

    /// <summary>
    /// Opens what kept arriving while we were away: copies a room sealed for us then, and the
    /// people who asked for a conversation.
    /// </summary>
    private async Task CatchUpAsync()
    {
        RoomService? rooms = _rooms;
        if (rooms is null)
        {
            return;
        }
        // Stored copies go through the same chain as live ones, so a live arrival can't overtake
        // them.
        await OpenInOrder(rooms.StoredSealedCopies());
        foreach (RoomEntry entry in rooms.DirectRequests.ToList())
        {
            // During catch-up, requests from strangers are not announced; they stay in Requests.
            // Requests from known partners are still accepted.
            await AnswerRequestAsync(entry, announce: false);
        }
    }

    /// <summary>
    /// How many batches one collection fetches at most, and how full a batch must be for another
    /// to be fetched.
    /// </summary>
    internal const int MaxFetchRounds = 100;

    /// <summary>Drains the mailbox until its newest item is one we've already handled.</summary>
    private async Task CollectMailboxAsync()
    {
        ulong? newest = null;
        for (int round = 0; round < MaxFetchRounds; round++)
        {
            IReadOnlyList<MailboxMessages.Item> items = await _connection.FetchMailboxAsync();
            // A newest id no higher than the last round's means the node sent back only items
            // already handled, so fetching again would loop.
            if (items.Count == 0
                || newest is { } before && items.Max(i => i.Id) <= before)
            {
                break;
            }

            await ProcessAsync(items);
            newest = items.Max(i => i.Id);
            // The same constant of 100 is both the round limit and the full-batch size: a batch of
            // fewer than 100 items is taken to be the last. One collection therefore handles at
            // most 100 × 100 = 10,000 items.
            if (items.Count < MaxFetchRounds)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Sends <paramref name="text"/> to <paramref name="to"/>, to every one of their devices and to
    /// our own (so everything we send is in our conversation too, whichever screen it was sent on).
    /// Returns why nothing was sent, or null when it was.
    /// </summary>
    public async Task<string?> SendAsync(UserId to, string text)
    {
        ArgumentNullException.ThrowIfNull(to);
        if (_identity.Device is not { } device)
        {
            return "Unlock your identity first.";
        }

        // The text is trimmed before the length check, so all-whitespace is rejected and 4000
        // counts after trimming.
        text = (text ?? "").Trim();
        if (text.Length is > DirectMessage.MaxTextLength or 0)
        {
            return $"Messages are 1-{DirectMessage.MaxTextLength} characters.";
        }

        (UserRecord? recipient, DeviceList? devices) = await LookupAsync(to, refresh: true);
        IReadOnlyList<DeviceCertificate> targets = EncryptionTargets.For(to, devices);
        if (targets.Count == 0)
        {
            return "Couldn't find that person's devices on the mesh.";
        }

        DirectMessage message = DirectMessage.Create(
            device.UserId, device.DeviceKey, to, text, DateTimeOffset.UtcNow);

        string? problem = await DeliverToAllAsync(device, to, targets, message);
        if (problem is not null)
        {
            return problem;
        }

        // The message is recorded only after delivery succeeded.
        await _processing.WaitAsync();
        try
        {
            Add(message, outgoing: true, partnerName: recipient?.DisplayName);

            await SaveHistoryAsync();
        }
        finally
        {
            _processing.Release();
        }
        Changed?.Invoke();
        MessageSent?.Invoke(to, message.Id, message.Text);
        return null;
    }

    /// <summary>
    /// Sends a file to <paramref name="to"/>: it is uploaded once, and the message describing it
    /// reaches their devices like any other message - without its thumbnail when the message
    /// would otherwise be larger than <see cref="MaxFileMessageWithPreview"/>.
    /// Returns why nothing was sent, or null when it was.
    /// </summary>
    public async Task<string?> SendFileAsync(
        UserId to, string caption, string name, string mimeType, byte[] data, byte[] thumbnail,
        int width, int height, Action<int, int>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(to);
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(thumbnail);

        if (_identity.Device is not { } device)
        {
            return "Unlock your identity first.";
        }
        RoomService? rooms = _rooms;
        if (rooms is null)
        {
            return "Messages aren't ready yet.";
        }
        caption = (caption ?? "").Trim();
        if (caption.Length > DirectMessage.MaxTextLength)
        {
            return $"Captions are at most {DirectMessage.MaxTextLength} characters.";
        }

        (UserRecord? recipient, DeviceList? devices) = await LookupAsync(to, refresh: true);
        IReadOnlyList<DeviceCertificate> targets = EncryptionTargets.For(to, devices);
        if (targets.Count == 0)
        {
            return "Couldn't find that person's devices on the mesh.";
        }

        (FileAttachment? attachment, string? problem) =
            await rooms.UploadFileAsync(name, mimeType, data, thumbnail, width, height, progress);
        if (attachment is null)
        {
            return problem;
        }

        IReadOnlyList<FileAttachment> files = [attachment];
        DirectMessage message = DirectMessage.CreateFile(
            device.UserId, device.DeviceKey, to, caption, files, DateTimeOffset.UtcNow);
        // The message is encoded once just to measure it. An attachment with no thumbnail is sent
        // whatever its size.
        if (message.Encode().Length > MaxFileMessageWithPreview && attachment.Thumbnail.Length != 0)
        {
            // The uploaded attachment keeps its thumbnail; only the copy put into the message is
            // stripped. The stripped message is sent without being measured again.
            IReadOnlyList<FileAttachment> bare = [attachment with { Thumbnail = Array.Empty<byte>() }];
            message = DirectMessage.CreateFile(
                device.UserId, device.DeviceKey, to, caption, bare, DateTimeOffset.UtcNow);
        }
        string? send = await DeliverToAllAsync(device, to, targets, message);
        if (send is not null)
        {
            return send;
        }

        await _processing.WaitAsync();
        try
        {
            Add(message, outgoing: true, partnerName: recipient?.DisplayName);
            await SaveHistoryAsync();
        }
        finally
        {
            _processing.Release();
        }
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// Adds link previews to a message of yours that's already been sent. Claims them only when
    /// every one of them appears in the text as it stands. Returns why nothing was changed, or
    /// null when it was.
    /// </summary>
    public async Task<string?> SetLinkPreviewsAsync(
        UserId partner, byte[] messageId, IReadOnlyList<LinkPreview> links)
    {
        ArgumentNullException.ThrowIfNull(partner);
        ArgumentNullException.ThrowIfNull(messageId);
        ArgumentNullException.ThrowIfNull(links);

        if (_identity.Device is not { } device)
        {
            return "Unlock your identity first.";
        }
        ChatEntry? message = Get(partner)?.Messages.FirstOrDefault(
            m => m.Id.SequenceEqual(messageId));
        if (message is null || !message.Outgoing
            || !LinkPreview.AreValid(links) || !LinkPreview.AllAppearIn(links, message.Text))
        {
            return "You can only add link previews to your own messages.";
        }

        (UserRecord? _, DeviceList? devices) = await LookupAsync(partner);
        IReadOnlyList<DeviceCertificate> targets = EncryptionTargets.For(partner, devices);
        DirectMessage change = DirectMessage.CreateLinkPreview(
            device.UserId, device.DeviceKey, partner, messageId, links, DateTimeOffset.UtcNow);
        string? sent = await DeliverToAllAsync(device, partner, targets, change);
        if (sent is not null)
        {
            return sent;
        }

        // Applying our own change marks its id seen, so the copy that comes back through the room
        // is ignored.
        await _processing.WaitAsync();
        try
        {
            ApplyChange(change, outgoing: true, out _, out _);
            await SaveHistoryAsync();
        }
        finally
        {
            _processing.Release();
        }
        Changed?.Invoke();
        return null;
    }

    /// <summary>Edits a message of yours (delivered like a message, and re-put in our copy).</summary>
    public Task<string?> EditAsync(UserId partner, byte[] messageId, string text)
        => ChangeAsync(partner, messageId, DirectMessageKind.Edit, (text ?? "").Trim());

    /// <summary>Asks the people a message went to to take it away.</summary>
    public Task<string?> DeleteAsync(UserId partner, byte[] messageId)
        => ChangeAsync(partner, messageId, DirectMessageKind.Delete, "");

    private async Task<string?> ChangeAsync(
        UserId partner, byte[] messageId, DirectMessageKind kind, string text)
    {
        ArgumentNullException.ThrowIfNull(partner);
        ArgumentNullException.ThrowIfNull(messageId);
        if (_identity.Device is not { } device)
        {
            return "Unlock your identity first.";
        }
        ChatEntry? existing = Get(partner)?.Messages.FirstOrDefault(
            m => m.Id.SequenceEqual(messageId));
        if (existing is null || !existing.Outgoing)
        {
            return "You can only change your own messages.";
        }
        // A deletion carries empty text, so only edits are length-checked.
        if (kind == DirectMessageKind.Edit && text.Length is > DirectMessage.MaxTextLength or 0)
        {
            return $"Messages are 1-{DirectMessage.MaxTextLength} characters.";
        }

        (UserRecord? _, DeviceList? devices) = await LookupAsync(partner, refresh: true);
        IReadOnlyList<DeviceCertificate> targets = EncryptionTargets.For(partner, devices);
        DirectMessage change = DirectMessage.CreateChange(
            device.UserId, device.DeviceKey, partner, kind, messageId, text, DateTimeOffset.UtcNow);
        string? sent = await DeliverToAllAsync(device, partner, targets, change);
        if (sent is not null)
        {
            return sent;
        }

        // Same as for previews: the change id is marked seen here, so the change isn't applied a
        // second time when it echoes back.
        await _processing.WaitAsync();
        try
        {
            ApplyChange(change, outgoing: true, out _, out _);
            await SaveHistoryAsync();
        }
        finally
        {
            _processing.Release();
        }
        Changed?.Invoke();
        if (kind == DirectMessageKind.Edit)
        {
            // Raised with the id of the edited message, not the id of the change.
            MessageSent?.Invoke(partner, messageId, text);
        }
        return null;
    }

    /// <summary>
    /// Seals <paramref name="message"/> into our room with the other person, with copies for every
    /// one of their devices and for each of our other devices - so the whole exchange is on each
    /// of our own devices too.
    /// </summary>
    private async Task<string?> DeliverToAllAsync(
        LocalDevice device, UserId to, IReadOnlyList<DeviceCertificate> targets,
        DirectMessage message)
    {
        RoomService? rooms = _rooms;
        if (rooms is null)
        {
            return "Messages can't be sent yet; try again in a moment.";
        }
        // A direct room needs two different people.
        if (to == device.UserId)
        {
            return "You can't send a direct message to yourself.";
        }

        // Two sends at once would find the same missing room in two different lists and make
        // one each - leaving every message between them split that way forever.
        SealedObjectId room;
        string? problem;
        // The lock covers only finding or creating the room; the copies are posted outside it.
        await _sending.WaitAsync();
        try
        {
            (room, problem) = await rooms.DirectRoomForSendingAsync(to);
        }
        finally
        {
            _sending.Release();
        }
        if (problem is not null)
        {
            return problem;
        }

        // Our other devices, leaving out this one and any already among the targets. Asked afresh
        // as the partner's are, so a device linked since the last send gets its copy too.
        (UserRecord? _, DeviceList? ownDevices) =
            await LookupAsync(device.UserId, refresh: true);
        // Our own other devices, minus this one and any already in the targets, so no device gets
        // two copies.
        IEnumerable<DeviceCertificate> others = EncryptionTargets.For(device.UserId, ownDevices)
            .Where(d => d.DeviceKey != device.DeviceKey.PublicKey
                        && targets.All(t => t.DeviceKey != d.DeviceKey));
        List<DeviceCertificate> all = [.. targets, .. others];

        return await rooms.PostSealedCopiesAsync(
            room, fits => SealedCopies.SealDirectMessage(room, message, all, fits));
    }

    /// <summary>Forgets everything, as when the identity is locked again.</summary>
    public void Stop()
    {
        _connection.MailboxItemsPushed -= OnPushed;
        _connection.Changed -= OnConnectionChanged;
        _conversations.Clear();
        _directory.Clear();
        _seen.Clear();
        _early.Clear();
        _started = false;
        // A new source means arrivals after a restart wait for the next load. The old source is
        // cancelled, so whatever still waits on it lets the chain move on.
        _historyLoaded.TrySetCanceled();
        _historyLoaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Changed?.Invoke();
    }

    /// <summary>Throws away the conversations, on this device and in the stored history.</summary>
    public async Task DeleteHistoryAsync()
    {
        // With no user there is no key to delete under, but everything in memory is still
        // forgotten.
        if (_identity.UserId is not null)
        {
            await _store.DeleteAsync(StoreKey);
            await _store.DeleteAsync(LinksKey);
            await _store.DeleteAsync(FilesKey);
        }
        Stop();
    }

    private void OnConnectionChanged()
    {
        // A lost connection lets go of the node, so the next start attaches to it again.
        if (_connection.State == ConnectionState.Disconnected && _started)
        {
            _connection.MailboxItemsPushed -= OnPushed;
            _connection.Changed -= OnConnectionChanged;
            _started = false;
        }
    }

    public void Dispose()
    {
        _connection.MailboxItemsPushed -= OnPushed;
        _connection.Changed -= OnConnectionChanged;
        _processing.Dispose();
    }

    private void OnPushed(IReadOnlyList<MailboxMessages.Item> items) => ProcessAsync(items);

    /// <summary>
    /// Handles a batch of mailbox items and then acknowledges them all: an item that isn't sealed
    /// for this device goes to the readers added here, and to <see cref="OtherItemHandler"/> when
    /// none of them took it.
    /// </summary>
    private async Task ProcessAsync(IReadOnlyList<MailboxMessages.Item> items)
    {
        if (items.Count == 0 || _identity.Device is not { } device)
        {
            return;
        }

        await _processing.WaitAsync();
        try
        {
            foreach (MailboxMessages.Item item in items)
            {
                // Items sealed for this device are not handled on this path and never reach the
                // readers.
                if (MailboxEnvelope.TryOpen(device.Encryption, device.DeviceKey.PublicKey, item.Data, out _))
                {
                    continue;
                }

                bool handled = false;
                // This is a snapshot, so a reader can add or remove readers while the batch runs
                // without breaking the loop. Readers are asked in the order they were added, and
                // the first to return true ends the search.
                foreach (Func<byte[], Task<bool>> handler in _itemHandlers.ToArray())
                {
                    if (await handler(item.Data))
                    {
                        handled = true;
                        break;
                    }
                }
                if (!handled && OtherItemHandler is { } other)
                {
                    await other(item.Data);
                }
            }

            // Every id in the batch is acknowledged, including items sealed for this device that
            // were skipped above. If a reader throws, nothing in the batch is acknowledged.
            await _connection.AckAsync([.. items.Select(i => i.Id)]);
        }
        finally
        {
            _processing.Release();
        }
    }

    /// <summary>Whether the message a change is to is here, from the change's own author.</summary>
    private bool HasTarget(DirectMessage change, bool outgoing)
    {
        // Looked up under the partner: To for our own changes, From for theirs. It must also match
        // the author.
        return _conversations.TryGetValue(outgoing ? change.To : change.From, out Conversation? from)
               && from.Messages.Exists(m => m.Id.SequenceEqual(change.Target) && m.From == change.From);
    }

    /// <summary>Keeps a change whose message hasn't arrived yet, in case it does.</summary>
    private void Hold(DirectMessage change)
    {
        // Duplicates of a held change are kept once.
        if (_early.Exists(c => c.Id.SequenceEqual(change.Id)))
        {
            return;
        }
        _early.Add(change);
        // The list is kept in arrival order, so index 0 is the oldest; the 201st change pushes out
        // the first.
        if (_early.Count > MaxEarlyChanges)
        {
            _early.RemoveAt(0);
        }
    }

    /// <summary>
    /// How many changes that arrived before their message may wait for it.
    ///
    /// The oldest is let go when a new one would leave there being more, so changes to a message
    /// that never comes don't stay here for ever.
    /// </summary>
    internal const int MaxEarlyChanges = 200;
    private readonly List<DirectMessage> _early = [];

    private async Task TakeAsync(
        IReadOnlyList<DirectMessage> messages, LocalDevice device)
    {
        bool changed = false;
        var received = new List<(Conversation Conversation, ChatEntry Entry)>();
        var altered = new List<(Conversation Conversation, DirectMessage Change, ChatEntry Before)>();

        foreach (DirectMessage message in messages)
        {
            // Only messages to or from us are taken.
            if (message.To != device.UserId && message.From != device.UserId)
            {
                continue;
            }

            bool outgoing = message.From == device.UserId;
            // Every kind other than text and file is handled as a change to an earlier message.
            if (message.Kind is not (DirectMessageKind.Message or DirectMessageKind.File))
            {
                // A change to a message only looks at our own conversations - never a stranger's.
                // And one that got here before its message does is kept rather than thrown away
                // for ever - see Hold.
                if (!HasTarget(message, outgoing))
                {
                    Hold(message);
                    continue;
                }
                if (ApplyChange(message, outgoing, out Conversation edited, out ChatEntry before))
                {
                    changed = true;
                    if (!outgoing)
                    {
                        altered.Add((edited, message, before));
                    }
                }
                continue;
            }

            UserId partner = outgoing ? message.To : message.From;
            // This uses the cached record, without a refresh.
            string? name = (await LookupAsync(partner)).Record?.DisplayName;

            if (Add(message, outgoing, name) is { } entry)
            {
                changed = true;
                if (!outgoing)
                {
                    received.Add((GetOrCreate(message.From), entry));
                }
            }
        }

        // Changes held over whose message came in now - oldest first, so one message's changes
        // don't end up out of order with each other.
        foreach (DirectMessage change in _early
            .Where(c => HasTarget(c, c.From == device.UserId))
            .OrderBy(c => c.SentAt)
            .ToList())
        {
            _early.Remove(change);
            bool outgoing = change.From == device.UserId;
            if (ApplyChange(change, outgoing, out Conversation before, out ChatEntry beforeState))
            {
                changed = true;
                if (!outgoing)
                {
                    altered.Add((before, change, beforeState));
                }
            }
        }

        if (!changed)
        {
            return;
        }
        await SaveHistoryAsync();
        Changed?.Invoke();

        // Only messages still there after their changes are announced.
        var announced = received.Select(r => Convert.ToHexString(r.Entry.Id)).ToHashSet();
        // A message deleted by a change later in the same batch is not announced at all.
        foreach ((Conversation conversation, ChatEntry entry) in received
            .Where(r => r.Conversation.Messages.Exists(m => m.Id.SequenceEqual(r.Entry.Id))))
        {
            MessageReceived?.Invoke(conversation, entry);
        }
        foreach ((Conversation conversation, DirectMessage change, ChatEntry before)
            in altered)
        {
            // A change to a message that was just announced is already in what was announced.
            if (!announced.Contains(Convert.ToHexString(before.Id))
                && Differs(before, conversation.Messages.Find(
                    m => m.Id.SequenceEqual(before.Id))))
            {
                ChangeReceived?.Invoke(conversation, change, before);
            }
        }
    }

    /// <summary>Whether two states of a message are worth redrawing for.</summary>
    private static bool Differs(ChatEntry before, ChatEntry? now) =>
        now is null || now.Text != before.Text || now.Edited != before.Edited
        || !now.Links.Select(l => (l.Url, l.Title, l.Description, l.SiteName, l.Thumbnail.Length))
               .SequenceEqual(before.Links.Select(
                   l => (l.Url, l.Title, l.Description, l.SiteName, l.Thumbnail.Length)));

    /// <summary>
    /// Applies an edit to, a deletion of, or previews for a message we already have (whether ours
    /// or theirs).
    /// </summary>
    /// <returns>True when something changed.</returns>
    private bool ApplyChange(DirectMessage change, bool outgoing,
                             out Conversation conversation, out ChatEntry? before)
    {
        before = null;

        // A change is acted on once, however often it reaches us.
        if (!_seen.Add(Convert.ToHexString(change.Id))
            || !_conversations.TryGetValue(outgoing ? change.To : change.From, out conversation!))
        {
            conversation = null!;
            return false;
        }

        // Only the message's own author may change it - whatever the change says about itself.
        int index = conversation.Messages.FindIndex(
            m => m.Id.SequenceEqual(change.Target) && m.From == change.From);
        if (index < 0)
        {
            return false;
        }
        before = conversation.Messages[index];

        if (change.Kind == DirectMessageKind.Delete)
        {
            conversation.Messages.RemoveAt(index);
        }
        else if (change.Kind == DirectMessageKind.LinkPreview)
        {
            // Only ones that appear in the text as it now stands.
            if (!LinkPreview.AllAppearIn(change.Links, conversation.Messages[index].Text))
            {
                // A preview whose link is no longer in the text, for example after an edit removed
                // it, is refused as a whole. The message is left as it was, although before has
                // already been filled in.
                return false;
            }
            conversation.Messages[index] = conversation.Messages[index] with { Links = change.Links };
        }
        else
        {
            // An edit replaces only the text and marks the entry edited. Its links and files are
            // kept.
            conversation.Messages[index] = conversation.Messages[index] with
            {
                Text = change.Text,
                Edited = true
            };
        }
        return true;
    }

    /// <summary>Notes a message in its conversation, once.</summary>
    private ChatEntry? Add(DirectMessage message, bool outgoing, string? partnerName)
    {
        if (!_seen.Add(Convert.ToHexString(message.Id)))
        {
            return null;
        }

        UserId partner = outgoing ? message.To : message.From;
        Conversation from = GetOrCreate(partner);
        if (!string.IsNullOrEmpty(partnerName))
        {
            from.PartnerName = partnerName;
        }
        ChatEntry entry = new(message.Id, message.From, message.Text,
            DateTimeOffset.FromUnixTimeMilliseconds(message.SentAt), outgoing)
        {
            Files = message.Files
        };
        from.Messages.Add(entry);
        // List.Sort is not stable, so two messages with the same SentAt may swap places.
        from.Messages.Sort((a, b) => a.SentAt.CompareTo(b.SentAt));
        // Each conversation keeps at most 5000 messages, oldest first out; at 5003 the first 3 go.
        // Their ids stay in _seen, so a redelivered copy is not added again during this session.
        if (from.Messages.Count > Conversation.MaxKeptMessages)
        {
            from.Messages.RemoveRange(0, from.Messages.Count - Conversation.MaxKeptMessages);
        }
        return entry;
    }

    private Conversation GetOrCreate(UserId partner)
    {
        if (!_conversations.TryGetValue(partner, out Conversation? conversation))
        {
            conversation = new(partner);
            _conversations[partner] = conversation;
        }
        return conversation;
    }

    /// <summary>
    /// Their record and devices, cached - a send needs their devices and the conversation shows
    /// their name. Refreshed when asked to, and kept from before when the lookup fails.
    /// </summary>
    private async Task<(UserRecord? Record, DeviceList? Devices)> LookupAsync(
        UserId user, bool refresh = false)
    {
        // The cached pair is returned unless a refresh was asked for.
        if (!refresh && _directory.TryGetValue(user, out var known))
        {
            return known;
        }
        NodeReply reply = await _connection.LookupAsync(user);
        var found = (reply.Lookup?.User, reply.Lookup?.Devices);
        if (reply.Lookup is not null)
        {
            _directory[user] = found;
        }
        // A failed lookup falls back to what was cached, or to a pair of nulls.
        return reply.Lookup is not null ? found : _directory.GetValueOrDefault(user);
    }

    /// <summary>
    /// The conversations are stored encrypted under a key derived from this device's own key.
    /// </summary>
    private string StoreKey => "history:" + _identity.UserId;

    private LocalDataProtector Protector()
    {
        // The exported key is wiped whether or not the protector could be built.
        byte[] key = _identity.Device!.DeviceKey.ExportPrivateKey();
        try
        {
            return new LocalDataProtector(key, HistoryPurpose);
        }
        finally
        {
            Array.Clear(key);
        }
    }

    /// <summary>
    /// Takes another device's conversations, replacing whatever was stored here.
    /// </summary>
    public async Task ImportHistoryAsync(byte[] history)
    {
        ArgumentNullException.ThrowIfNull(history);

        using LocalDataProtector protector = Protector();
        // Only the store is written. The conversations in memory are read back from it at the next
        // load, and a save before then writes over it.
        await _store.SaveAsync(StoreKey, protector.Protect(history));
    }

    private async Task SaveHistoryAsync()
    {
        // One protector seals all three stores, and each plaintext is wiped once it is sealed.
        byte[] plaintext = ExportHistory();

        using LocalDataProtector protector = Protector();
        await _store.SaveAsync(StoreKey, protector.Protect(plaintext));
        Array.Clear(plaintext);

        // Previews and attachments are stored apart from the messages.
        byte[] preview = ExportLinks();
        await _store.SaveAsync(LinksKey, protector.Protect(preview));
        Array.Clear(preview);

        byte[] attached = ExportFiles();
        await _store.SaveAsync(FilesKey, protector.Protect(attached));
        Array.Clear(attached);
    }

    private string LinksKey => "history-links:" + _identity.UserId;

    private string FilesKey => "history-files:" + _identity.UserId;

    /// <summary>Which of the remembered messages carried files, and what each of them is.</summary>
    private byte[] ExportFiles()
    {
        List<ChatEntry> carrying = _conversations.Values
            .SelectMany(c => c.Messages)
            .Where(m => m.Files.Count > 0)
            .ToList();

        CborWriter writer = new(CborConformanceMode.Canonical);
        writer.WriteStartArray(carrying.Count);
        foreach (ChatEntry message in carrying)
        {
            writer.WriteStartArray(2);
            writer.WriteByteString(message.Id);
            writer.WriteStartArray(message.Files.Count);
            foreach (FileAttachment file in message.Files)
            {
                file.Write(writer);
            }
            writer.WriteEndArray();
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// Restores the attachments remembered for a message each - entries whose message we don't
    /// have any more, or that don't hold together as a file, are dropped rather than shown.
    /// </summary>
    private async Task LoadFilesAsync(LocalDataProtector protector)
    {
        byte[]? stored = await _store.LoadAsync(FilesKey);
        if (stored is null || !protector.TryUnprotect(stored, out byte[] plaintext))
        {
            return;
        }

        try
        {
            var entries = new Dictionary<string, (Conversation Conversation, int Index)>();
            foreach (Conversation conversation in _conversations.Values)
            {
                for (int i = 0; i < conversation.Messages.Count; i++)
                {
                    // With a duplicate id, the first message holding it gets the attachments.
                    entries.TryAdd(Convert.ToHexString(conversation.Messages[i].Id), (conversation, i));
                }
            }

            CborReader reader = new(plaintext, CborConformanceMode.Canonical);
            // Canonical mode only accepts definite-length arrays, so the count is always there;
            // the fallback to 0 only satisfies the nullable type.
            int count = reader.ReadStartArray() ?? 0;
            for (int i = 0; i < count; i++)
            {
                reader.ReadStartArray();
                string id = Convert.ToHexString(reader.ReadByteString());
                int carried = reader.ReadStartArray() ?? 0;
                var files = new List<FileAttachment>();
                // At most four attachments are read per message. An entry listing more leaves
                // items unread, so ReadEndArray throws and every attachment after it is left off
                // by the catch below.
                for (int j = 0; j < carried && j < 4; j++)
                {
                    files.Add(FileAttachment.Read(reader));
                }
                reader.ReadEndArray();
                reader.ReadEndArray();

                if (entries.TryGetValue(id, out (Conversation Conversation, int Index) placed)
                    && files.All(f => f.IsValid))
                {
                    // The indexes stay valid because the messages are not changed between building
                    // the map and this loop.
                    placed.Conversation.Messages[placed.Index]
                        = placed.Conversation.Messages[placed.Index] with { Files = files };
                }
            }
            reader.ReadEndArray();
        }
        catch (Exception exception) when (exception is CborContentException or OverflowException
                                              or InvalidOperationException or ArgumentException
                                              or FormatException)
        {
            // Attachments that don't read are left off; the messages stay.
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private byte[] ExportLinks()
    {
        CborWriter writer = new(CborConformanceMode.Canonical);
        List<ChatEntry> carrying = _conversations.Values
            .SelectMany(c => c.Messages)
            .Where(m => m.Links.Count > 0)
            .ToList();

        writer.WriteStartArray(carrying.Count);
        foreach (ChatEntry message in carrying)
        {
            writer.WriteStartArray(2);
            writer.WriteByteString(message.Id);
            LinkPreview.WriteList(writer, message.Links);
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
        return writer.Encode();
    }

    private async Task LoadLinksAsync(LocalDataProtector protector)
    {
        byte[]? stored = await _store.LoadAsync(LinksKey);
        if (stored is null || !protector.TryUnprotect(stored, out byte[] plaintext))
        {
            return;
        }

        try
        {
            var looked = new Dictionary<string, (Conversation Conversation, ChatEntry Message, int Index)>();
            foreach (Conversation conversation in _conversations.Values)
            {
                for (int i = 0; i < conversation.Messages.Count; i++)
                {
                    // The first message with a given id gets the previews.
                    looked.TryAdd(Convert.ToHexString(conversation.Messages[i].Id),
                        (conversation, conversation.Messages[i], i));
                }
            }

            CborReader reader = new(plaintext, CborConformanceMode.Canonical);
            int count = reader.ReadStartArray() ?? 0;
            for (int i = 0; i < count; i++)
            {
                reader.ReadStartArray();
                string id = Convert.ToHexString(reader.ReadByteString());
                IReadOnlyList<LinkPreview> links = LinkPreview.ReadList(reader);
                reader.ReadEndArray();

                if (looked.TryGetValue(id, out (Conversation Conversation, ChatEntry Message, int Index) placed)
                    && LinkPreview.AreValid(links))
                {
                    placed.Conversation.Messages[placed.Index] = placed.Message with { Links = links };
                }
            }
            reader.ReadEndArray();
        }
        catch (Exception exception) when (exception is CborContentException or OverflowException
                                              or InvalidOperationException or ArgumentException
                                              or FormatException)
        {
            // Previews that don't read are simply left off.
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>The conversations, in the canonical encoding the handoff wants.</summary>
    public byte[] ExportHistory()
    {
        CborWriter writer = new(CborConformanceMode.Canonical);
        writer.WriteStartArray(_conversations.Count);
        foreach (Conversation conversation in _conversations.Values)
        {
            // Each conversation is [partner key, name, messages], and each message is [id, from,
            // text, unix ms, outgoing, edited]. Links and files are kept in their own stores.
            writer.WriteStartArray(3);
            writer.WriteByteString(conversation.Partner.Key.Bytes);
            writer.WriteTextString(conversation.PartnerName);
            writer.WriteStartArray(conversation.Messages.Count);
            foreach (ChatEntry message in conversation.Messages)
            {
                writer.WriteStartArray(6);
                writer.WriteByteString(message.Id);
                writer.WriteByteString(message.From.Key.Bytes);
                writer.WriteTextString(message.Text);
                // Times are kept to the millisecond; anything finer is lost.
                writer.WriteInt64(message.SentAt.ToUnixTimeMilliseconds());
                writer.WriteBoolean(message.Outgoing);
                writer.WriteBoolean(message.Edited);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
        return writer.Encode();
    }

    private async Task LoadHistoryAsync()
    {
        // Starts from nothing, so a reload never mixes two histories.
        _conversations.Clear();
        _seen.Clear();

        byte[]? stored = await _store.LoadAsync(StoreKey);
        if (stored is null)
        {
            return;
        }

        using LocalDataProtector protector = Protector();
        // If the stored history can't be opened, conversations start empty, and the next save
        // writes over it.
        if (!protector.TryUnprotect(stored, out byte[] plaintext))
        {
            return;
        }
        try
        {
            CborReader reader = new(plaintext, CborConformanceMode.Canonical);
            int conversations = reader.ReadStartArray() ?? 0;
            for (int i = 0; i < conversations; i++)
            {
                reader.ReadStartArray();
                // Conversations stored twice for the same partner are merged.
                Conversation conversation = GetOrCreate(
                    new UserId(new PublicKey(reader.ReadByteString())));
                conversation.PartnerName = reader.ReadTextString();
                int messages = reader.ReadStartArray() ?? 0;
                for (int j = 0; j < messages; j++)
                {
                    // When the count is null or below 6, the comparison is false and Edited keeps
                    // its default.
                    int? fields = reader.ReadStartArray();
                    ChatEntry entry = new(reader.ReadByteString(),
                        new UserId(new PublicKey(reader.ReadByteString())),
                        reader.ReadTextString(),
                        DateTimeOffset.FromUnixTimeMilliseconds(reader.ReadInt64()),
                        reader.ReadBoolean());

                    // Stores made before messages could be edited have one field fewer.
                    if (fields >= 6)
                    {
                        entry = entry with { Edited = reader.ReadBoolean() };
                    }

                    reader.ReadEndArray();
                    // Stored messages are taken in the order they were written, without being
                    // sorted again or cut to the 5000 limit.
                    conversation.Messages.Add(entry);
                    // Stored ids go into _seen, so copies of these messages that arrive again are
                    // not added twice.
                    _seen.Add(Convert.ToHexString(entry.Id));
                }
                reader.ReadEndArray();
                reader.ReadEndArray();
            }
            reader.ReadEndArray();
        }
        catch (Exception exception) when (exception is CborContentException or OverflowException
                                              or InvalidOperationException or ArgumentException)
        {
            // A store that doesn't read, or one from another era, just starts the conversations over.
            _conversations.Clear();
            _seen.Clear();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }

        // Links and files attach to messages by id, so they can only load after the messages. When
        // there is no stored history, or it can't be unprotected, they are not loaded at all.
        await LoadLinksAsync(protector);
        await LoadFilesAsync(protector);
    }
}
