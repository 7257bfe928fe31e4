using Jaw.Core.Links;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Links;

// Sending is the same on both surfaces, so it lives here on shared services: watch for sent
// messages, parse their first links, fetch each card and attach it. Across sender restarts the
// attach can find the message already carrying a card and keep it, so a link is fetched at most
// once however often the message is accepted.
//
// The fetching is the client's own (LinkPreviewer, the same as receiving), so the app server stays
// just storage — but the client fetching is exactly the leak the setting exists to prevent, so it
// is gated on it: "sending messages makes the client load link previews, comes at a data leak".
// The setting is per-device and defaults on.
public sealed class LinkPreviewSender : IDisposable
{
    public const int MaxConcurrent = 2;
    // Its own key in the client's blob storage, not a conversation/room id (same pattern as the
    // pinned-conversations key).
    const string SettingKey = "settings:link-previews";
    public bool Enabled { get; private set; } = true;

    readonly Jaw.Client.UI.Messaging.RoomService _rooms;
    readonly Jaw.Client.UI.Messaging.Messenger _messenger;
    readonly LinkPreviewer _previewer;
    readonly Jaw.Client.UI.Messaging.ILocalStore _store;
    readonly SemaphoreSlim _slots = new(MaxConcurrent, MaxConcurrent);
    readonly CancellationTokenSource _stopping = new();
    bool _loaded;

    public LinkPreviewSender(
        Jaw.Client.UI.Messaging.RoomService rooms,
        Jaw.Client.UI.Messaging.Messenger messenger,
        LinkPreviewer previewer,
        Jaw.Client.UI.Messaging.ILocalStore store)
    {
        _rooms = rooms;
        _messenger = messenger;
        _previewer = previewer;
        _store = store;
        _rooms.MessageSent += OnRoomMessageSent;
        _messenger.MessageSent += OnDirectMessageSent;
    }

    // Call once per client so the first send already knows the choice; before it, the sender
    // assumes on.
    public async Task LoadAsync()
    {
        if (_loaded) return;
        _loaded = true;
        var bytes = await _store.LoadAsync(SettingKey);
        // Only a single stored byte 0 turns previews off; a missing entry or any other length
        // leaves them on.
        Enabled = bytes is not { Length: 1 } || bytes[0] != 0;
    }

    public async Task SetEnabledAsync(bool enabled)
    {
        Enabled = enabled;
        // Marks the choice as loaded so a later LoadAsync cannot overwrite it with the stored
        // value.
        _loaded = true;
        await _store.SaveAsync(SettingKey, [enabled ? (byte)1 : (byte)0]);
    }

    // The previews from existing (those whose links are still in the message, and already fetched)
    // plus one fetched for each of the message's links that still has none. null when there is
    // nothing to attach or to do, else a fresh list to attach.
    public static async Task<IReadOnlyList<LinkPreview>?> PreviewsForAsync(
        LinkPreviewer previewer, string? text, IReadOnlyList<LinkPreview> existing,
        CancellationToken cancellation = default)
    {
        var links = LinkFinder.ForPreview(text);
        // Cards whose link left the text, for example after an edit, are dropped. Text "a b" with
        // cards for a and c keeps a, fetches b and returns [a, b].
        var kept = existing.Where(p => links.Contains(p.Url)).ToList();
        var missing = links.Where(url => kept.All(p => p.Url != url)).ToList();
        // Every link already has a card and no card was dropped, so nothing is attached.
        if (missing.Count == 0 && kept.Count == existing.Count) return null;

        // All missing links of one message are fetched in parallel. The semaphore limits messages,
        // not single fetches.
        var fetched = await Task.WhenAll(missing.Select(url => previewer.PreviewAsync(url, cancellation)));
        kept.AddRange(fetched);
        return kept;
    }

    public void Dispose()
    {
        _rooms.MessageSent -= OnRoomMessageSent;
        _messenger.MessageSent -= OnDirectMessageSent;
        // Cancels waiting and running fetches. RunAsync absorbs the cancellation and the
        // ObjectDisposedException this can cause.
        _stopping.Cancel();
        _stopping.Dispose();
        _slots.Dispose();
    }

    void OnRoomMessageSent(Jaw.Core.Objects.SealedObjectId room, RoomEvent sent)
    {
        // An edit sends an Edit event that carries the replacement's links and whichever card was
        // fetched for them (Edit → Text, in both directions), so the card goes on the event the
        // copies keep — the copies fall back to it — and on the edited message, which is what
        // the timeline shows. Re-reading the card at each step is what lets CHAINED edits share
        // the one already made: the replacement's own event speaks the original's id, and
        // nothing on it says which link the original's text ended with.
        var messageId = sent.Kind == RoomEventKind.Edit ? sent.TargetEvent : sent.Id;
        Start(sent.Text,
            () => _rooms.LinkPreviewsOf(room, messageId),
            links => _rooms.SetLinkPreviewsAsync(room, messageId, links));
    }

    void OnDirectMessageSent(Jaw.Core.Identity.UserId partner, byte[] messageId, string text)
    {
        Start(text,
            () => _messenger.Get(partner)?.Messages.FirstOrDefault(m => m.Id.AsSpan().SequenceEqual(messageId))?.Links ?? [],
            links => _messenger.SetLinkPreviewsAsync(partner, messageId, links));
    }

    void Start(string? text, Func<IReadOnlyList<LinkPreview>> existing,
        Func<IReadOnlyList<LinkPreview>, Task<string>> attach)
    {
        // Runs on the event thread, so it only checks cheaply and starts the work. A message with
        // no links but existing cards still runs, so those cards get cleared.
        if (!Enabled || (LinkFinder.ForPreview(text).Count == 0 && existing().Count == 0)) return;
        _ = RunAsync(text, existing, attach);
    }

    async Task RunAsync(string? text, Func<IReadOnlyList<LinkPreview>> existing, Func<IReadOnlyList<LinkPreview>, Task<string>> attach)
    {
        try
        {
            // At most MaxConcurrent messages fetch at once. With 2 slots, a third sent message
            // waits here until one finishes.
            await _slots.WaitAsync(_stopping.Token);
            try
            {
                // existing() is read only after the slot is taken, so a card attached meanwhile
                // for the same message is kept, not fetched again.
                if (await PreviewsForAsync(_previewer, text, existing(), _stopping.Token) is { } previews)
                    await attach(previews);
            }
            finally { _slots.Release(); }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }   // disposed while the fetches were still running
    }
}
