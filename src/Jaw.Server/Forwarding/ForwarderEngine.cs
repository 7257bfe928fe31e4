using Jaw.Core.Crypto;
using Jaw.Core.Forwarding;
using Jaw.Core.Identity;
using Jaw.Core.Naming;
using Jaw.Core.NodeApps;
using Jaw.Core.Objects;
using Jaw.Core.Records;
using Jaw.Core.Rooms;
using Jaw.Server.Objects;
using Jaw.Server.Peers;
using Jaw.Server.Rooms;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Formats.Cbor;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Jaw.Server.Forwarding;

// The forwarding side of a node. Passes requests toward the object's home node and replies back the way they came.
// A request reaches this node one onion layer at a time, each layer sealed to one of this node's keypairs; the layer
// names either the next hop (another room, just for this traffic) or the operation to do here. This node learns only
// the next hop, and replies go back sealed with a key the requester chose.
//
// A relay room is plumbed like any other room: requests are appended to the upstream node's room, replies to the
// downstream one, matched up here in memory.
public sealed partial class ForwarderEngine : IDisposable
{
    public const int MaxRequestsPerRoomPerMinute = 60;
    public const int MaxWatches = 1000;
    public const int MaxWatchesPerRoom = 16;
    public const int MaxReplyContent = 28 * 1024;
    public static readonly TimeSpan IdleAfter = TimeSpan.FromHours(1);

    private readonly ForwarderRooms _rooms;
    private readonly ForwarderIdentity _identity;
    private readonly ForwarderKeyFetcher _fetcher;
    private readonly ObjectStore _store;
    private readonly RoomForwarder _sync;
    private readonly LocalNode _local;
    private readonly RecordDirectory<NodeId, NodeRecord> _nodes;
    private readonly TimeProvider _time;
    private readonly ILogger<ForwarderEngine> _logger;
    private readonly Lock _lock = new();
    /// <summary>
    /// Sized so a room at the per-minute request limit fills it over one guard lifetime: 60 per
    /// minute times the lifetime in minutes, plus a little slack. The per-room rate limit and this
    /// capacity should change together.
    /// </summary>
    private readonly ReplayGuards _guards = new(
        perRoom: MaxRequestsPerRoomPerMinute * (int)ReplayGuard.MaxLifetime.TotalMinutes + 16, maxRooms: 1000);
    // A relay room per (upstream room, next node): an onion tree shares its used prefixes, and a second request over an
    // established path shouldn't mint another room.
    private readonly Dictionary<(SealedObjectId Upstream, NodeId Next), SealedObjectId> _downstream = new();
    private readonly Dictionary<SealedObjectId, SealedObjectId> _upstream = new();
    private readonly Dictionary<SealedObjectId, HashSet<string>> _handled = new();
    private readonly Dictionary<SealedObjectId, List<(SealedObjectId Upstream, byte[] ReplyKey)>> _watches = new();
    private readonly Dictionary<SealedObjectId, (DateTimeOffset Since, int Count)> _rates = new();
    private readonly ITimer _sweep;

    // Node apps. An app host announces itself to a relay (the advert names that relay, so a requester still trusts
    // the directory), and the relay answers requests for it over rooms set up for the purpose; there's no separate
    // dial path for node apps.
    public const int MaxApps = 1000;
    public const int MaxPendingCalls = 10000;
    public bool ReachesApp(PublicKey app) { using (_lock.EnterScope()) return _apps.ContainsKey(app); }
    public const int MaxDelayed = 1000;
    private int _delayed;              // holds waiting out their random delay
    // How long a delayed request waits, between the two bounds. A node without options acts on delayed requests
    // right away.
    private ForwarderOptions? _options;
    public void Use(ForwarderOptions options) { _options = options; }

    private readonly Dictionary<PublicKey, SealedObjectId> _apps = new();
    // A call awaiting an answer: where it came from and where it was going, so the answer can be matched and so rooms
    // for finished or abandoned calls can be let go.
    private readonly Dictionary<string, (SealedObjectId Upstream, SealedObjectId Downstream, DateTimeOffset Expires)> _calls
        = new(StringComparer.Ordinal);
    private Func<PublicKey, bool>? _hostsApp;
    public void UseLocalApps(Func<PublicKey, bool> hosts, Func<AppDelivery, byte[], Task<byte[]?>> run) { _hostsApp = hosts; _runApp = run; }
    private Func<AppDelivery, byte[], Task<byte[]?>>? _runApp;
    private Action<NodeAppAdvert>? _publishAdvert;
    private Action<HandleClaim>? _submitAppId;

    public ForwarderEngine(
        ForwarderRooms rooms, ForwarderIdentity identity, ForwarderKeyFetcher fetcher, ObjectStore store,
        RoomForwarder sync, LocalNode local, RecordDirectory<NodeId, NodeRecord> nodes, TimeProvider time,
        ILogger<ForwarderEngine> logger)
    {
        _rooms = rooms;
        _identity = identity;
        _fetcher = fetcher;
        _store = store;
        _sync = sync;
        _local = local;
        _nodes = nodes;
        _time = time;
        _logger = logger;
        _rooms.Changed += OnChanged;
        _rooms.Dropped += OnDropped;
        _store.ItemsAdded += OnObjectItems;
        _sweep = time.CreateTimer(
            _ => _rooms.DropIdle(IdleAfter), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    // A room this node relayed through got dropped, so both sides of relays through it are gone: the upstream request
    // has timed out or is about to, and the downstream room nobody answers on any more.
    private void OnDropped(SealedObjectId room)
    {
        List<SealedObjectId> downstream;
        lock (_lock)
        {
            _guards.Forget(room);
            _handled.Remove(room);
            _rates.Remove(room);
            downstream = _downstream.Where(r => r.Key.Upstream == room).Select(r => r.Value).ToList();
            // Entries are removed whether this room was the upstream or the downstream side of a
            // pair.
            foreach (var pair in _downstream.Where(r => r.Key.Upstream == room || r.Value == room).Select(r => r.Key).ToList())
            {
                // Keeping the downstream room's entry would leave this upstream room wedged if the downstream one
                // were ever recreated under the same id.
                _upstream.Remove(_downstream[pair]);
                _downstream.Remove(pair);
            }
            _upstream.Remove(room);
            foreach (var app in _apps.Where(a => a.Value == room).Select(a => a.Key).ToList())
                _apps.Remove(app);
            foreach (var entry in _calls.Where(c => c.Value.Upstream == room || c.Value.Downstream == room).Select(c => c.Key).ToList())
                _calls.Remove(entry);
            foreach (var (watched, watchers) in _watches.ToList())
            {
                // Watches are keyed by the watched room, so each list is scanned for entries whose
                // reply path went through the dropped room.
                watchers.RemoveAll(w => w.Upstream == room);
                if (watchers.Count == 0) _watches.Remove(watched);
            }
        }
        // Downstream rooms are dropped outside the lock because Drop raises Dropped again, which
        // re-enters this handler.
        foreach (var down in downstream) _rooms.Drop(down);
    }

    private void OnChanged(SealedObjectId room) => _ = Task.Run(async () =>
    {
        try { await ProcessAsync(room); }
        catch (Exception e) when (e is not OperationCanceledException) { LogFailed(e.GetType().Name, e.Message); }
    });
    // Once a room has passed its limit its events get dropped unread, though each one still counts as handled.
    private bool Allow(SealedObjectId room)
    {
        var now = _time.GetUtcNow();
        lock (_lock)
        {
            var (since, count) = _rates.GetValueOrDefault(room);
            // A fresh minute starts from this event: anchoring the window at the room's first event would stop a
            // quiet room ever counting as idle again.
            if (now - since >= TimeSpan.FromMinutes(1)) (since, count) = (now, 1);
            else count++;
            _rates[room] = (since, count);
            // A room carrying a hosted app gets the node's advertised per-minute rate, but never
            // less than the default 60.
            var limit = _apps.ContainsValue(room) ? Math.Max(MaxRequestsPerRoomPerMinute, _identity.Info.MaxRequestsPerMinute) : MaxRequestsPerRoomPerMinute;
            return count <= limit;
        }
    }

    private async Task ProcessAsync(SealedObjectId room)
    {
        var me = _rooms.MemberIn(room);
        foreach (var e in _rooms.EventsOf(room).Where(e => e.Kind == RoomEventKind.Relay && e.Author != me))
        {
            lock (_lock)
            {
                var handled = _handled.TryGetValue(room, out var set) ? set : _handled[room] = [];
                // The event id marks the event handled before any other check, so an event that is
                // refused, unpadded or rate-limited is never looked at again.
                if (!handled.Add(Convert.ToHexString(e.Id))) continue;
            }
            if (!ForwardPadding.TryUnpad(e.Payload, out var plain)) continue;
            SealedObjectId? upstream;
            lock (_lock) upstream = _upstream.TryGetValue(room, out var u) ? u : null;
            // Counted after the handled check, so re-reading a room's history never charges the
            // rate again.
            if (!Allow(room)) { LogRateLimited(room); continue; }
            try
            {
                // A reply in a relay room this node made goes back upstream.
                if (upstream is not null) { LogTrace("reply relayed back", room, upstream); Relay(upstream, plain, 0); continue; }
                // Any other request in a relay room this node created is its own onward traffic
                // and must not be opened as a new layer.
                if (_rooms.Created(room)) continue;         // a room for a relay this node is carrying on
                // An app host announcing itself, an app answering a call, or an app publishing its records.
                if (AppRoomMessages.Decode(plain) is { } appMessage) { OnAppRoomMessage(room, appMessage); continue; }
                await HandleRequestAsync(room, plain);
            }
            catch (Exception x) when (x is not OperationCanceledException)
            {
                LogFailed(x.GetType().Name, x.Message);
            }
        }
    }

    private async Task HandleRequestAsync(SealedObjectId upstream, byte[] sealedLayer, bool sameNode = false)
    {
        ForwardLayer? layer = null;
        // The first key that opens the layer wins. Keeping several usable keypairs lets layers
        // sealed to a key being rotated out still open.
        foreach (var keys in _identity.Usable) if (ForwardLayer.TryOpen(keys.Encryption, keys.Signing.PublicKey, sealedLayer, out layer)) break;
        if (layer is null) return;                          // not for any of our keys
        lock (_lock)
            if (!_guards.TryAccept(upstream, layer, _time.GetUtcNow())) { LogRefused(upstream); return; }   // replayed, or we can't tell yet (see ReplayGuard)

        // Only the first layer at this node may be delayed. A layer re-opened for the same node
        // has already waited, or was never meant to.
        if (layer.Delay && !sameNode)
        {
            var options = _options;
            // A node with no delay configured acts on the request right away.
            if (options is not null && options.NodeAppDelayMax > TimeSpan.Zero)
            {
                // Past the cap the request is refused rather than waited on: an unbounded queue of sleeping
                // handlers is a memory and thread-pool exhaustion.
                if (Interlocked.Increment(ref _delayed) > MaxDelayed) { Interlocked.Decrement(ref _delayed); return; }
                var waitMs = options.NodeAppDelayMin.TotalMilliseconds;
                // Clamping to the minimum keeps the span non-negative when the maximum is
                // configured below the minimum.
                var waitRange = Math.Max(waitMs, options.NodeAppDelayMax.TotalMilliseconds);
                // GetInt32(1001) yields 0 to 1000, so the fraction runs from 0 to 1 inclusive.
                // With a minimum of 1 s and a maximum of 3 s the wait lands between 1000 and 3000
                // ms. A maximum below the minimum makes the range collapse, so the wait is exactly
                // the minimum.
                var wait = TimeSpan.FromMilliseconds(waitMs + RandomNumberGenerator.GetInt32(1001) / 1000.0 * (waitRange - waitMs));
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(wait, _time);
                        await ActOnAsync(upstream, layer);
                    }
                    catch (Exception e) when (e is not OperationCanceledException) { LogFailed(e.GetType().Name, e.Message); }
                    finally { Interlocked.Decrement(ref _delayed); }
                });
                return;
            }
        }

        await ActOnAsync(upstream, layer);
    }

    private async Task ActOnAsync(SealedObjectId upstream, ForwardLayer layer)
    {
        // A layer whose next hop is this node is opened again right here, in the request's own room; any other next
        // hop gets a relay room of its own.
        if (layer.Next is { } next)
        {
            // Recursion happens only with sameNode set, so a chain of layers for this node is
            // opened back to back without adding any delay.
            if (next.Node == _local.Identity.Id) { await HandleRequestAsync(upstream, layer.Inner, sameNode: true); return; }
            var passed = await RelayRoomAsync(upstream, next);
            if (passed is not null) { LogTrace("passed on", upstream, passed); Relay(passed, layer.Inner, layer.Bucket); }
            return;
        }
        ForwardOperation operation;
        // An operation that can't be decoded is dropped without a reply, the same as a layer not
        // meant for this node.
        try { operation = ForwardOperation.Decode(layer.Inner); }
        catch (FormatException) { return; }

        switch (operation.Kind)
        {
            case ForwardKind.Echo:
                Reply(upstream, operation, operation.Payload);
                break;
            case ForwardKind.Post:
                // PostAsync returns null on success, which becomes the reply "ok"; any other
                // string is the refusal text.
                Reply(upstream, operation, Encoding.UTF8.GetBytes(await PostAsync(operation.Room, operation.Payload) ?? "ok"));
                break;
            case ForwardKind.Watch:
                Watch(upstream, operation);
                break;
            case ForwardKind.App:
                await PassToAppAsync(upstream, operation);
                break;
        }
    }

    private async Task PassToAppAsync(SealedObjectId upstream, ForwardOperation operation)
    {
        AppDelivery delivery;
        try { delivery = AppDelivery.Decode(operation.Payload); }
        catch (FormatException) { return; }
        // An app that announced itself in one of this node's rooms: pass the call into that room.
        SealedObjectId? downstream;
        lock (_lock) downstream = _apps.TryGetValue(delivery.App, out var d) ? d : null;
        if (downstream is not null)
        {
            var token = new byte[MaxWatchesPerRoom];
            RandomNumberGenerator.Fill(token);
            var now = _time.GetUtcNow();
            lock (_lock)
            {
                // Expired calls are purged here, on the next call, rather than by a timer. This
                // keeps the count below honest when it is checked.
                foreach (var entry in _calls.Where(c => c.Value.Expires <= now).Select(c => c.Key).ToList()) _calls.Remove(entry);
                // A pile of parked calls would keep their rooms alive for nobody; refusing one costs the requester a
                // timeout, which a flood of them was going to produce anyway.
                if (_calls.Count >= MaxPendingCalls) return;
                // The token is random and hex-keyed, so an answer can only be matched by someone
                // who saw the call posted into that room.
                _calls[Convert.ToHexString(token)] = (upstream, downstream, now + ForwardPath.Lifetime);
            }
            LogTrace("app call posted", upstream, downstream);
            Relay(downstream, AppRoomMessages.Encode(new AppRoomMessages.AppCall(token, operation.ReplyKey, delivery.SealedRequest)), 0);
            return;
        }
        // One this node hosts itself: run it here and seal its answer back.
        byte[]? answer;
        {
            var run = _runApp;
            // The delegate is read once, so a concurrent UseLocalApps can't swap it between the
            // check and the call.
            if (_hostsApp?.Invoke(delivery.App) == true && run is not null) answer = await run(delivery, operation.ReplyKey);
            else answer = null;
        }
        // A locally run app returns an already-sealed answer, which is relayed as is rather than
        // wrapped by Reply.
        if (answer is not null) { Relay(upstream, answer, 0); return; }
        Reply(upstream, operation, Encoding.UTF8.GetBytes("That app can't be reached through this forwarder."));
    }

    // What an app host says in its room: announcing itself, answering a call, claiming an app id, or publishing an
    // advert.
    private void OnAppRoomMessage(SealedObjectId room, object message)
    {
        switch (message)
        {
            case AppRoomMessages.Hello hello when hello.Verify(room):
                lock (_lock)
                {
                    // A room speaks for one app: a room already holding another app's key is ignored.
                    var existing = _apps.FirstOrDefault(a => a.Value == room).Key;
                    // A key already registered may be repointed to this room, but a new key is
                    // taken only while under MaxApps.
                    if (existing is null || existing == hello.App) { if (_apps.ContainsKey(hello.App) || _apps.Count < MaxApps) _apps[hello.App] = room; }
                }
                break;
            case AppRoomMessages.Answer answer:
                (SealedObjectId Upstream, SealedObjectId Downstream, DateTimeOffset Expires) pending;
                lock (_lock)
                {
                    var key = Convert.ToHexString(answer.Token);
                    // From the same room it was posted into: an answer arriving any other way isn't one.
                    if (!_calls.TryGetValue(key, out pending) || pending.Downstream != room) return;
                    _calls.Remove(key);
                }
                LogTrace("answer relayed back", room, pending.Upstream);
                Relay(pending.Upstream, answer.SealedReply, 0);
                break;
            case AppRoomMessages.AppIdClaim { Claim: var claim }:
                lock (_lock)
                    if (!_apps.TryGetValue(claim.Id.Key, out var hostAt) || hostAt != room) { LogAdvertRefused(); break; }
                if (!claim.VerifySignature()) { LogAdvertRefused(); break; }
                _submitAppId?.Invoke(claim);
                break;
            case AppRoomMessages.Advert { Record: var record }:
                bool hosted;
                lock (_lock) hosted = _apps.TryGetValue(record.Id, out var hostedAt) && hostedAt == room;
                // The advert must name this node as its forwarder, so an advert can't be published
                // on behalf of another relay.
                if (!hosted || record.Forwarder != _local.Identity.Id || !record.VerifySignature()) { LogAdvertRefused(); break; }
                _publishAdvert?.Invoke(record);
                break;
        }
    }

    // The onward room for a layer naming someone else, creating it once and answering replies from it.
    private async Task<SealedObjectId?> RelayRoomAsync(SealedObjectId upstream, ForwardNext next)
    {
        // Reusing the room per (upstream, next node) means repeated requests down the same path
        // share one relay room.
        lock (_lock) if (_downstream.TryGetValue((upstream, next.Node), out var existing)) return existing;
        var made = _rooms.CreateRelay(next.Keys);
        if (made is null) return null;
        lock (_lock)
        {
            _downstream[(upstream, next.Node)] = made.Value.Room;
            // Registering both directions before the knock is sent means a reply arriving quickly
            // is already recognised as one to send back upstream.
            _upstream[made.Value.Room] = upstream;
        }
        // A create nobody received can never be posted to by the node it names; that timeout is the requester's to
        // take, like any other unanswered path, while this room just goes idle and gets dropped.
        if (!await _fetcher.DeliverAsync(next.Node, made.Value.Grant, CancellationToken.None)) LogUnreachable(next.Node);
        return made.Value.Room;
    }

    private void Relay(SealedObjectId room, byte[] payload, int bucket)
    {
        // Every payload a relay passes through is padded to one of a few fixed sizes (see ForwardPadding).
        byte[] padded;
        // A payload too big for every bucket is dropped without a trace upstream, and the
        // requester simply times out.
        try { padded = ForwardPadding.Pad(payload, bucket); } catch (ArgumentException) { return; }   // too big for any bucket
        var drop = _rooms.Post(room, RoomEventKind.Relay, e => e with { Channel = "main", Payload = padded });
        if (drop is not null) LogNotRelayed(room, drop);
    }

    private void Reply(SealedObjectId upstream, ForwardOperation operation, params byte[][] parts)
    {
        void Send(List<byte[]> items)
        {
            var content = new CborWriter(CborConformanceMode.Canonical);
            content.WriteStartArray(2);
            content.WriteUInt32((uint)operation.Kind);
            content.WriteStartArray(items.Count);
            foreach (var item in items) content.WriteByteString(item);
            content.WriteEndArray();
            content.WriteEndArray();
            Relay(upstream, ForwardReply.Seal(operation.ReplyKey, content.Encode()), 0);
        }
        var batch = new List<byte[]>();
        var size = 0;
        foreach (var part in parts.Where(p => p.Length <= MaxReplyContent))
        {
            // A batch that already holds a part is flushed before it would overflow. A single part
            // always fits, since oversized parts never reach here.
            if (batch.Count > 0 && size + part.Length > MaxReplyContent) { Send(batch); batch = []; size = 0; }
            batch.Add(part);
            // The extra 8 bytes per part allow for CBOR framing, so a batch stays under the cap
            // once encoded. Parts larger than MaxReplyContent were filtered out above and are
            // never sent.
            size += part.Length + 8;
        }
        // Always sends at least one reply, even with no parts, so an empty watch or GetInto still
        // gets an answer the requester can match.
        Send(batch);
    }

    // Make sure there's somewhere to post a request for this room, drawing it in if needed; false when there isn't.
    private bool Follow(SealedObjectId room)
    {
        if (_store.IsHosted(room)) return true;
        var self = _local.Identity.Id;
        // This node is added to the candidate set so placement is computed over the whole network,
        // then removed from the hosts it returns.
        var candidates = ObjectPlacement.CandidatesFor(room, _nodes.All.Where(n => n.Id != self).Append(_local.Record), ObjectPlacement.Target).Where(n => n != self);
        if (!_store.HostForForwarder(room, candidates, self)) return false;
        _sync.Reconcile(room);
        return true;
    }

    private async Task<string?> PostAsync(SealedObjectId room, byte[] itemBytes)
    {
        SealedItem item;
        try { item = SealedItem.Decode(itemBytes); }
        catch (FormatException) { return "Not a room item."; }
        if (item.Room != room) return "Not for that room.";
        if (!Follow(room)) return "This forwarder is full.";
        // An item can land ahead of the header it needs, so retry briefly for it: the same race a dropped connection
        // or a restart already had.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            var problem = _store.HeaderOf(room) is null ? "This node doesn't have this object's header yet." : _store.CheckWrite(item, true);
            if (problem is null)
            {
                // A timed item gets this node's receipt before it's stored.
                var accepted = item.IsTimed ? item.WithReceipt(_local.Identity.Key).Encode() : itemBytes;
                var added = _store.Add(room, [accepted], ItemSource.App, null);
                _sync.Forward(room, added);
                return null;
            }
            // A write signed by a key this node doesn't know yet may only be waiting on catch-up, so it gets one
            // retry before being refused.
            if (problem == "Not signed by this object's current write key." && _store.HeaderOf(room) is not null && attempt > 0)
                return problem;
            await Task.Delay(250);
        }
        // Reached only when every attempt failed for a reason other than the write key.
        return "This room has no write key, so it can't be posted to through forwarders.";
    }

    // Watching a room over a path: replies with what's already in it, then passes along each item posted.
    private void Watch(SealedObjectId upstream, ForwardOperation operation)
    {
        byte[][] existing;
        lock (_lock)
        {
            // Node-wide and per-upstream-room watch budgets: each of these holds a room live, so an unbounded number
            // of them is a place to sit indefinitely.
            var watchers = _watches.Values.Sum(w => w.Count);
            var inThisRoom = _watches.Values.Sum(w => w.Count(x => x.Upstream == upstream));
            // A second watch of the same room from the same upstream is ignored below. It doesn't
            // take a new slot or get a fresh copy of existing items.
            if (watchers >= MaxWatches || inThisRoom >= MaxWatchesPerRoom) return;
            if (_watches.TryGetValue(operation.Room, out var watching))
            {
                if (watching.Any(w => w.Upstream == upstream)) return;
                watching.Add((upstream, operation.ReplyKey));
            }
            else
                _watches[operation.Room] = [(upstream, operation.ReplyKey)];
        }
        // The watch is registered even when the room can't be followed; it is removed only when
        // its upstream room is dropped.
        if (!Follow(operation.Room)) return;
        // Only the first 256 items go back as the initial reply; later items arrive through
        // OnObjectItems.
        existing = _store.Page(operation.Room, 0, 256).Items.ToArray();
        Reply(upstream, operation, existing);
    }

    // The store calls this after an add; the replies go out on the thread pool rather than in the store's call.
    private void OnObjectItems(SealedObjectId room, IReadOnlyList<byte[]> items)
    {
        List<(SealedObjectId Upstream, byte[] ReplyKey)> watchers;
        // The watcher list and the items are copied so the background replies don't race later
        // changes to either.
        lock (_lock) if (!_watches.TryGetValue(room, out var w)) return; else watchers = [.. w];
        var copy = items.ToArray();
        _ = Task.Run(() =>
        {
            foreach (var (upstream, replyKey) in watchers)
                Reply(upstream, new ForwardOperation(ForwardKind.Watch, room, [], replyKey), copy);
        });
    }

    public void Dispose()
    {
        // The timer is disposed first so no sweep runs while the handlers are being detached.
        _sweep.Dispose();
        _rooms.Changed -= OnChanged;
        _rooms.Dropped -= OnDropped;
        _store.ItemsAdded -= OnObjectItems;
    }

    public void UseAdvertPublisher(Action<NodeAppAdvert> publish) { _publishAdvert = publish; }
    public void UseAppIdSubmitter(Action<HandleClaim>? submit) { _submitAppId = submit; }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Forwarder refused a request in {Room}: expired or seen before")]
    private partial void LogRefused(SealedObjectId room);
    [LoggerMessage(Level = LogLevel.Information, Message = "Couldn't reach the next forwarder {Node}")]
    private partial void LogUnreachable(NodeId node);
    [LoggerMessage(Level = LogLevel.Information, Message = "Forwarder couldn't relay in {Room}: {Problem}")]
    private partial void LogNotRelayed(SealedObjectId room, string problem);
    [LoggerMessage(Level = LogLevel.Information, Message = "Forwarder refused an app advert: not for this room's app, not naming us, or not signed by the app")]
    private partial void LogAdvertRefused();
    [LoggerMessage(Level = LogLevel.Information, Message = "Forwarder dropped an event in {Room}: too many this minute")]
    private partial void LogRateLimited(SealedObjectId room);
    [LoggerMessage(Level = LogLevel.Debug, Message = "Forwarder: {Step} ({From} -> {To})")]
    private partial void LogTrace(string step, SealedObjectId from, SealedObjectId to);
    [LoggerMessage(Level = LogLevel.Warning, Message = "Forwarder failed on a request: {Kind}: {Problem}")]
    private partial void LogFailed(string kind, string problem);
}
