using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.NodeApps;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.NodeApps;

/// <summary>
/// One place on the screen that runs an app on a chosen channel of a room - a gateway tile
/// (falcon.md §12.2) or a message embed (§12.4). It monitors exactly the channel it is open
/// on (§14.3), keeps the channel's own 1:1 pairwise session (§14.1, kept per app and per
/// channel, suspended not closed, §14.8), and opens per use (§14.5).
/// </summary>
/// <remarks>
/// The protocol is channel-blind: the channel is named only inside the two places that must
/// name it - the DoubleRatchet header nonce and the event's AssociatedData (falcon.md §14.6,
/// §14.1). This type is the one place those become the same name; an embed exists because an
/// action dispatches to its own channel's app, so it holds the same two values without a
/// locator (§14.4).
/// </remarks>
public sealed class AppChannelClient : IAsyncDisposable
{
    private readonly NodeConnection connection;
    private readonly RoomService rooms;
    private readonly NodeAppClient apps;
    private readonly ILocalStore store;

    private RemoteAppSession? _session;
    private bool _disposed;
    private Place? _watching;
    private long _lastRefresh;
    /// <summary>
    /// This is the minimum spacing between refreshes raised by other members' moments, in
    /// milliseconds.
    /// </summary>
    private const long RefreshGapMs = 1000;
    private int _refreshWaiting;

    public AppChannelClient(NodeConnection connection, RoomService rooms, NodeAppClient apps, ILocalStore store)
    {
        this.connection = connection;
        this.rooms = rooms;
        this.apps = apps;
        this.store = store;
        rooms.LiveReceived += OnLive;
    }

    public event Action? Updated;

    public async Task<(Screen?, string?)> RefreshAsync()
        => _watching is { } place ? await OpenAsync(place) : (null, null);

    /// <summary>
    /// A moment is not an interaction (falcon.md §14.1). A moment on the watched place of a
    /// non-open app only tells this page to refresh, at most once per gap.
    /// </summary>
    private void OnLive(SealedObjectId room, RoomEvent e)
    {
        // Only a moment for exactly the watched place counts: same room, same channel, and a
        // payload equal to the place Id. Open-mode places never react, since they carry no room
        // state.
        if (e.Kind is not RoomEventKind.NodeAppMoment ||
            _watching is not { Mode: not SessionMode.Individual } place ||
            room != place.Entry.Id ||
            e.Channel != place.Channel ||
            System.Text.Encoding.UTF8.GetString(e.Payload) != place.Id)
            return;

        // The gap runs from when the last refresh *started*, not finished: its own reply takes
        // the same round trip, so measuring from the finish would always see an "empty" gap.
        var wait = RefreshGapMs - (Environment.TickCount64 - Interlocked.Read(ref _lastRefresh));
        // Only one delayed refresh is ever pending. Moments that arrive while one waits are
        // dropped, because that refresh will show their effect anyway. RaiseAfterAsync clears the
        // flag again.
        if (Interlocked.Exchange(ref _refreshWaiting, 1) == 1) return;
        // Example: if the last refresh started 300 ms ago, wait is 700 ms. If it started 1500 ms
        // ago, wait is -500, clamped to 0, so the refresh is raised at once.
        _ = RaiseAfterAsync(Math.Max(0, wait));
    }

    private async Task RaiseAfterAsync(long delayMs)
    {
        if (delayMs > 0) await Task.Delay(TimeSpan.FromMilliseconds(delayMs));
        // The start time is stamped before the flag is cleared. A moment that slips in after the
        // clear then measures its gap from this refresh, not the previous one.
        Interlocked.Exchange(ref _lastRefresh, Environment.TickCount64);
        Interlocked.Exchange(ref _refreshWaiting, 0);
        Updated?.Invoke();
    }

    private async Task AnnounceAsync(Place place)
    {
        if (place.Mode is not SessionMode.Individual)
        {
            // The payload is the place Id in UTF-8, which OnLive compares against its own watched
            // place.
            var id = System.Text.Encoding.UTF8.GetBytes(place.Id);
            await rooms.SendLiveAsync(place.Entry.Id, place.Channel, RoomEventKind.NodeAppMoment, e => e with
            {
                Channel = place.Channel,
                Payload = id
            });
        }
    }

    /// <summary>
    /// This is null until a session has been opened.
    /// </summary>
    public NodeAppAdvert? Advert => _session?.Advert;

    /// <summary>True while no group-confidential screen is above this viewer's trust threshold (falcon.md §14.5).</summary>
    public bool Alone => _session?.Alone ?? false;

    /// <summary>
    /// This channel's app, opened (falcon.md §14.5).
    /// Carrying the previous epoch's last state onto the new epoch happens at most once per
    /// epoch (falcon.md §14.3) - recorded, so a panel is not quietly edited underneath someone
    /// using it.
    /// </summary>
    public Task<(Screen? Screen, string? Error)> OpenAsync(RoomEntry entry, RoomChannel channel)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(channel);
        return channel.Kind is ChannelKind.App && channel.App is { } app
            ? OpenAsync(new Place(entry, channel.Id, channel.Id, app, channel.AppMode))
            : Task.FromResult<(Screen?, string?)>((null, "This isn't an app channel."));
    }

    /// <summary>An embed (falcon.md §12.4.2). The message itself says where the app is.</summary>
    public Task<(Screen? Screen, string? Error)> OpenEmbedAsync(RoomEntry entry, string channel,
        byte[] message, PublicKey app, SessionMode mode)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(app);
        return OpenAsync(new Place(entry, channel, AppEmbeds.PlaceOf(message), app, mode));
    }

    /// <summary>
    /// An interaction on this channel, and the fresh screen it produces (falcon.md §12.2).
    /// A press on a screen that changed first is told so and shown fresh, never applied to
    /// what the viewer was not looking at (falcon.md §12.5) - the viewer is prompted and
    /// retries on the new screen. No dead letters (falcon.md §3.4).
    /// </summary>
    public Task<(Screen? Screen, string? Error)> ActAsync(RoomEntry entry, RoomChannel channel, ScreenAction action)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(channel);
        return channel.App is { } app
            ? ActAsync(new Place(entry, channel.Id, channel.Id, app, channel.AppMode), action)
            : Task.FromResult<(Screen?, string?)>((null, "This isn't an app channel."));
    }

    public Task<(Screen? Screen, string? Error)> ActEmbedAsync(RoomEntry entry, string channel,
        byte[] message, PublicKey app, SessionMode mode, ScreenAction action)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(app);
        return ActAsync(new Place(entry, channel, AppEmbeds.PlaceOf(message), app, mode), action);
    }

    private async Task<(Screen? Screen, string? Error)> OpenAsync(Place place)
    {
        // The place is recorded before the session is opened, so RefreshAsync retries the same
        // place even when this open fails.
        _watching = place;
        var opened = await SessionAsync(place.App);
        if (opened is not null)
            return (null, opened);

        // Open mode uses no channel epoch and no carried state.
        if (place.Mode is SessionMode.Individual)
            return await SendAsync(place, epoch: null, AppRequestKind.Open,
                action: null, from: null);         // falcon.md §12.7

        var epoch = await rooms.ChannelKeyAsync(place.Entry.Id, place.Channel);
        if (epoch is null)
            return (null, "This channel's keys haven't arrived yet.");

        // This is the newest earlier epoch of this channel only. It is null on the channel's first
        // epoch, and then nothing is carried.
        var earlier = place.Entry.Epochs
            .Where(e => e.IsChannel && e.Channel == place.Channel && e.Index < epoch.Index)
            .MaxBy(e => e.Index);

        // The one exception to "the old panel stays where it is" (falcon.md §14.3), per
        // channel now that each has its own session and its own state (falcon.md §14.1):
        // reading the epoch key is not consent to a query, and carrying runs at most once
        // per epoch - another reader opening again later must not carry someone else's
        // just-written action onto a new epoch (falcon.md §14.2).
        var carriedKey = $"nodeapp-carried:{place.Entry.Id}:{place.Id}";
        // The marker holds the hex of the epoch Id that was last carried onto. Once it equals the
        // current epoch, carrying is skipped for every later open.
        var currentId = Convert.ToHexString(epoch.Id);
        var carriedBytes = await store.LoadAsync(carriedKey);
        var carried = carriedBytes is null ? null : System.Text.Encoding.UTF8.GetString(carriedBytes);
        if (earlier is not null && carried != currentId)
        {
            // The previous epoch's key lives only to the end of this block.
            using var previous = RoomAppKeys.SessionKey(place.Entry.Id, place.Id, place.App, earlier);
            var (last, _) = await SendAsync(place, epoch, AppRequestKind.Continue, null, previous);
            // The marker is saved whether or not the carry produced a screen, so a failed or empty
            // carry is not retried on this epoch.
            await store.SaveAsync(carriedKey, System.Text.Encoding.UTF8.GetBytes(currentId));
            if (last is not null)
                return (last, null);
        }
        return await SendAsync(place, epoch, AppRequestKind.Open, null, null);
    }

    private async Task<(Screen? Screen, string? Error)> ActAsync(Place place, ScreenAction action)
    {
        var first = await ActOnceAsync(place, action);
        // There is one retry at most: the fresh screen is shown and the press is not resent. If
        // reopening also fails, the first error is returned unchanged.
        if (first.Screen is null && NodeAppMessages.IsScreenChanged(first.Error))
        {
            // Show the fresh screen (falcon.md §12.5) - never change what is shown beneath a
            // live press.
            var (now, _) = await OpenAsync(place);
            if (now is not null)
                return (now, "The screen changed just before your press (someone else used it, or the app was updated), so your press wasn't sent. This is how it looks now.");
        }
        return first;
    }

    private async Task<(Screen? Screen, string? Error)> ActOnceAsync(Place place, ScreenAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (_session is null)
            return (null, "Open the app first.");

        if (place.Mode is SessionMode.Individual)
            return await SendAsync(place, epoch: null, AppRequestKind.Act, action, null);

        var epoch = await rooms.ChannelKeyAsync(place.Entry.Id, place.Channel);
        if (epoch is null)
            return (null, "This channel's keys haven't arrived yet.");

        // Already sealed under this channel's own key - the channel is never on the wire
        // (falcon.md §14.6, §12.7).
        var result = await SendAsync(place, epoch, AppRequestKind.Act, action, null);

        // Only a change the server made announces itself to the room (falcon.md §12.8).
        if (result.Screen is not null)
        {
            // A successful press makes this the watched place, so later moments from others
            // refresh it.
            _watching = place;
            await AnnounceAsync(place);
        }
        return result;
    }

    private async Task<string?> SessionAsync(PublicKey app)
    {
        // An open session is reused for every later place.
        if (_session is not null) return null;

        var advert = (await connection.SearchNodeAppAdvertsAsync(app.ToString()))
            .FirstOrDefault(a => a.Id == app);
        if (advert is null)
            return "This app isn't advertised right now.";

        var (session, error) = await RemoteAppSession.OpenAsync(connection, advert);
        // Disposed while the path was being set up: this session is no longer wanted.
        if (_disposed) { if (session is not null) await session.DisposeAsync(); return "Closed."; }
        // The session is stored even when an error is returned with it.
        _session = session;
        return error;
    }

    /// <param name="from">
    /// The caller's long-lived key for the system device. The connection's listener takes its
    /// callback identifier from the submit payload's device round (falcon.md §11.18); that
    /// round is the <i>sender</i>, and the system device's is not the right one, so the round
    /// is carried explicitly. Without it a pseudonymous key's screen is pushed to - and
    /// decrypted with - the wrong key.
    /// </param>
    private async Task<(Screen? Screen, string? Error)> SendAsync(Place place, EpochKey? epoch, AppRequestKind kind,
        ScreenAction? action, SigningKeyPair? from)
    {
        // The caller's long-lived user key, off the network thread (falcon.md §15.2).
        using var perAppKey = await apps.KeyForAsync(place.App);
        if (perAppKey is null)
            return (null, "Unlock Jaw first.");

        if (place.Mode is SessionMode.Individual)
            return await _session!.SendAsync(perAppKey, kind, action, SessionMode.Individual);

        // Per channel (falcon.md §14.1); lives only for this one use (falcon.md §14.5).
        using var key = RoomAppKeys.SessionKey(place.Entry.Id, place.Id, place.App, epoch!);
        // Only member-confidential mode gets a pseudonymous callback key, derived from the per-app
        // key and this use's session key. Otherwise the callback is null.
        using var callback = place.Mode is SessionMode.RoomPseudonyms
            ? RoomAppKeys.Pseudonym(perAppKey, key.PublicKey)
            : null;

        // Both keys are disposed when this call returns, so nothing channel-keyed outlives one
        // request.
        return await _session!.SendAsync(key, kind, action, place.Mode, callback, from);
    }

    public async ValueTask DisposeAsync()
    {
        // The handler is unsubscribed first, so no moment can schedule a refresh on a disposed
        // client.
        rooms.LiveReceived -= OnLive;
        _disposed = true;
        if (_session is { } session)
        {
            // The field is cleared before disposal awaits, so a concurrent call sees no session
            // rather than a disposing one.
            _session = null;
            await session.DisposeAsync();
        }
    }

    private sealed record Place(RoomEntry Entry, string Channel, string Id, PublicKey App,
        SessionMode Mode);
}
