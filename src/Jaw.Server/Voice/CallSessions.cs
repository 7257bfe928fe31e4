using System.Collections.Concurrent;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Core.Voice;
using Jaw.Server.Clients;
using Jaw.Server.Peers;
using Microsoft.Extensions.Logging;
using static Jaw.Core.Protocol.VoiceMessages;

namespace Jaw.Server.Voice;

/// <summary>
/// Call sessions this node knows about, by the name their hosting node gave them.
///
/// A call between two of this node's own users is hosted here, with a session and a
/// ticket this node signs, the same way as any other call.
///
/// When the callee's home node is somewhere else, that node is asked to host the
/// session, or to sponsor one this node made. Either way the session names both nodes,
/// so a ticket signed by either of them admits a join.
///
/// A voice channel's call in a room is announced to the room's other hosts, and the
/// earliest claim for a channel wins.
/// </summary>
public sealed partial class CallSessions(
    VoiceHost host, LocalNode node, VoiceOptions options, HomeUsers homeUsers,
    Jaw.Core.Records.RecordDirectory<UserId, Jaw.Core.Records.UserRecord> users, PeerManager peers, PeerConnector connector,
    TimeProvider time, ILogger<CallSessions> log, Jaw.Server.Objects.ObjectStore? rooms = null, VoiceSettings? settings = null)
{
    /// <summary>A session nobody joined is remembered for this long.</summary>
    private static readonly TimeSpan UnansweredLifetime = TimeSpan.FromMinutes(2);

    /// <summary>A sponsored session stays on a long leash, since its only link is the host node.</summary>
    private static readonly TimeSpan SponsorLifetime = TimeSpan.FromHours(8);

    /// <summary>How long to wait for a node we asked to set up a call.</summary>
    public static readonly TimeSpan ProposalTimeout = TimeSpan.FromSeconds(5);

    // A claim's start time comes off the wire; these bound how far it may stray from
    // ours, so a stale claim or one stamped in the future is not honoured.
    private static readonly TimeSpan ClaimSkew = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MaxClaimAge = TimeSpan.FromHours(12);

    /// <summary>
    /// How long the whole session set-up may take. The mesh runs over Tor, and even the
    /// caller's dial to its own home node can take a while, so this is generous; every
    /// step that actually waits on something has its own, shorter limit inside it.
    /// </summary>
    public static readonly TimeSpan NegotiationBudget = TimeSpan.FromSeconds(12);

    private readonly Lock _gate = new();
    private readonly Dictionary<string, Entry> _sessions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (NodeId Peer, TaskCompletionSource<Agreed> Reply)> _proposals = new(StringComparer.Ordinal);

    private int _listening;

    /// <summary>Whether this node takes calls at all.</summary>
    private bool On => settings?.Enabled ?? true;

    /// <summary>Starts a call from a user of this node, asking the callee's home nodes when they are elsewhere.</summary>
    public async Task<CallStart> StartAsync(UserId caller, PublicKey callerDevice, UserId callee, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(caller);
        ArgumentNullException.ThrowIfNull(callee);
        if (caller == callee)
        {
            return new(null, null, "You can't call yourself.");
        }
        if (!On)
        {
            return new(null, null, OffProblem);
        }
        EnsureSettingsListened();

        var now = time.GetUtcNow();
        if (homeUsers.Contains(callee))
        {
            lock (_gate)
            {
                Prune();
                // MakeRoomFor runs before the capacity check, so a caller's oldest unanswered call
                // can free the slot for this one.
                MakeRoomFor(caller);
                if (Hosted >= options.MaxSessions)
                {
                    return new(null, null, FullProblem);
                }
                var session = NewSession(now);
                var entry = Add(session, caller, callee, hostedHere: true, new[] { node.Identity.Id });
                return new(session, Issue(entry!, caller, callerDevice, now), "");
            }
        }

        if (!users.TryGet(callee, out var record) || record is null)
        {
            return new(null, null, "That person isn't known to the mesh yet.");
        }
        // This node is left out of the list, and at most two home nodes are asked.
        var homes = record.HomeNodes.Where(home => home != node.Identity.Id).Take(HomeNodesAsked).ToList();
        if (homes.Count == 0)
        {
            return new(null, null, "That person has no home node to ask.");
        }

        // One session of our own, if there is room for it; it is only kept once a node agrees.
        VoiceSession? own;
        lock (_gate)
        {
            Prune();
            MakeRoomFor(caller);
            // Once this node is full, own stays null. The asked node is then asked to host, not to
            // sponsor.
            own = Hosted < options.MaxSessions ? NewSession(now) : null;
        }

        // The whole attempt has its own limit: several of the awaits below have none of their own.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(NegotiationBudget);

        var refusal = "Their node didn't answer. It may not support calls yet.";
        foreach (var home in homes)
        {
            Agreed? reply;
            try
            {
                // The homes are tried in order. The last refusal reason is kept to tell the caller
                // if none of them agrees.
                reply = await ProposeAsync(home, own, caller, callee, budget.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The limit above, not the caller hanging up.
                return new(null, null, "Their node took too long to answer.");
            }
            if (reply is null)
            {
                refusal = "Their node couldn't be reached.";
                continue;
            }
            if (!reply.Ok)
            {
                refusal = reply.Reason.Length > 0 ? reply.Reason : "Their node declined.";
                continue;
            }

            lock (_gate)
            {
                // The session we named ourselves, with both nodes sponsoring it.
                if (own is not null && Add(own, caller, callee, hostedHere: true, new[] { node.Identity.Id, home }) is { } entry)
                {
                    return new(own, Issue(entry, caller, callerDevice, now), "");
                }

                // The node we asked made it, and names us as the sponsor.
                if (own is null && reply.Session is { } asked
                    && asked.VerifySignature() && asked.Host == home && asked.Kind == VoiceSessionKind.DirectCall
                    && Add(asked, caller, callee, hostedHere: false, new[] { home, node.Identity.Id }) is { } sponsored)
                {
                    return new(asked, Issue(sponsored, caller, callerDevice, now), "");
                }
            }
            refusal = "Their node's answer didn't check out.";
        }

        return new(null, null, refusal);
    }

    public const int MaxUnansweredPerCaller = 2;

    /// <summary>How many sessions one peer may have waiting for a ticket.</summary>
    public const int MaxPendingPerPeer = 8;

    /// <summary>A device seated on a call: its participant name in the engine, its user, and how to write to it.</summary>
    private sealed record JoinedDevice(string Participant, UserId User, Func<Frame, Task> Push);

    /// <summary>How many of the callee's home nodes are asked.</summary>
    private const int HomeNodesAsked = 2;

    /// <summary>Another node asked this one to host a call.</summary>
    public Agreed OnPropose(NodeId peer, Propose proposal)
    {
        ArgumentNullException.ThrowIfNull(peer);
        ArgumentNullException.ThrowIfNull(proposal);
        if (!homeUsers.Contains(proposal.Callee))
        {
            return new(proposal.Correlation, false, "That person isn't on their node.", null);
        }
        if (!On)
        {
            return new(proposal.Correlation, false, "Their node has calls turned off.", null);
        }

        lock (_gate)
        {
            Prune();
            // One unauthenticated frame must not be able to ask this node to sign as many
            // tickets as it likes, any more than a node's user can. A sponsored session
            // has none of its own caller to count by, so it counts against the proposer.
            if (_sessions.Values.Count(e => e.Proposer == peer && !e.TicketIssued) >= MaxPendingPerPeer)
            {
                return new(proposal.Correlation, false, "Too many calls from your node are waiting to be answered.", null);
            }

            // A session the other node made already, which it now sponsors. The voice
            // server hosts the same way whatever produced the session: what it needs
            // is the session, and what it checks is the signature on it.
            if (proposal.Session is { } made)
            {
                if (!made.VerifySignature() || made.Host != peer || made.Kind != VoiceSessionKind.DirectCall)
                {
                    return new(proposal.Correlation, false, "That session didn't check out.", null);
                }
                // The sponsored cap is four times MaxSessions. With MaxSessions at 10, up to 40
                // sponsored sessions are kept.
                if (_sessions.Values.Count(e => !e.HostedHere) >= MaxSponsored)
                {
                    return new(proposal.Correlation, false, "Their node is sponsoring as many calls as it can right now.", null);
                }
                // A session already known under the same name is refused, not replaced.
                return Add(made, proposal.Caller, proposal.Callee, hostedHere: false, new[] { peer, node.Identity.Id }, peer) is null
                    ? new(proposal.Correlation, false, "That session is already known.", null)
                    : new Agreed(proposal.Correlation, true, "", null);
            }

            // Or asked to create one: this node hosts it and names the other as sponsor.
            if (!proposal.HostWanted)
            {
                return new(proposal.Correlation, false, "Nothing to agree to.", null);
            }
            if (settings?.HostForOthers == false)
            {
                return new(proposal.Correlation, false, "Their node doesn't host calls for other nodes.", null);
            }
            // Sessions hosted for other nodes may take at most half of MaxSessions, and never
            // fewer than one. With MaxSessions at 10, five are left for this node's own users.
            if (Hosted >= options.MaxSessions
                || _sessions.Values.Count(e => e.HostedHere && e.Proposer is not null) >= Math.Max(1, options.MaxSessions / 2))
            {
                return new(proposal.Correlation, false, "Their node is hosting as many calls as it can right now.", null);
            }
            var session = NewSession(time.GetUtcNow());
            Add(session, proposal.Caller, proposal.Callee, hostedHere: true, new[] { node.Identity.Id, peer }, peer);
            return new(proposal.Correlation, true, "", Session: session);
        }
    }

    /// <summary>Another node answered one of this node's proposals.</summary>
    public void OnAgreed(NodeId peer, Agreed agreed)
    {
        ArgumentNullException.ThrowIfNull(agreed);
        if (!_proposals.TryGetValue(Convert.ToHexString(agreed.Correlation), out var pending))
        {
            return; // nobody waiting - it timed out already, or was never this node's
        }
        // Only the node asked may answer.
        if (pending.Peer != peer)
        {
            return;
        }
        pending.Reply.TrySetResult(agreed);
    }

    /// <summary>
    /// Proves <paramref name="device"/>, on behalf of <paramref name="user"/>, may take part in
    /// the call in <paramref name="sessionId"/>, and issues them a ticket.
    /// </summary>
    public VoiceTicket? Ticket(byte[] sessionId, UserId user, PublicKey device, out string problem)
    {
        ArgumentNullException.ThrowIfNull(sessionId);
        ArgumentNullException.ThrowIfNull(user);
        problem = "";
        if (!On)
        {
            problem = OffProblem;
            return null;
        }
        lock (_gate)
        {
            if (!_sessions.TryGetValue(Name(sessionId), out var entry))
            {
                problem = "That call has ended.";
                return null;
            }
            if (!Allows(entry, user))
            {
                problem = "You're not part of that call.";
                return null;
            }
            // Issue marks the ticket as issued as well, so this assignment repeats what Issue
            // does.
            entry.TicketIssued = true;
            return Issue(entry, user, device, time.GetUtcNow());
        }
    }

    /// <summary>
    /// Seats a device on a call and returns the answer to its offer.
    ///
    /// <paramref name="offerSdp"/> is the client's WebRTC offer.
    /// </summary>
    /// <param name="push">How this node writes to the joining device.</param>
    public async Task<(string? Answer, string Problem)> JoinAsync(
        byte[] sessionId, VoiceTicket ticket, string offerSdp, UserId user, PublicKey device, Func<Frame, Task>? push = null)
    {
        EnsureListening();
        EnsureSettingsListened();
        if (!On)
        {
            return (null, OffProblem);
        }
        ArgumentNullException.ThrowIfNull(sessionId);
        ArgumentNullException.ThrowIfNull(ticket);
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(device);

        var now = time.GetUtcNow();
        string? replacing = null;
        // One critical section over the lookup and the swap: two of the same user's
        // devices joining at once must not both find the seat free and both create one.
        Entry entry;
        using (_gate.EnterScope())
        {
            if (!_sessions.TryGetValue(Name(sessionId), out var known))
            {
                return (null, "That call has ended.");
            }
            entry = known;
            if (!entry.HostedHere)
            {
                return (null, "This node isn't hosting that call.");
            }
            // A ticket has to be signed by one of the session's sponsors or, for a room's
            // call, by one of the room's hosts.
            var sponsoredBy = entry.Sponsors.Contains(ticket.Sponsor)
                || entry.Room is { } joinRoom && rooms is not null && rooms.Hosts(joinRoom).Contains(ticket.Sponsor);
            if (!ticket.VerifySignature() || !sponsoredBy)
            {
                return (null, "That ticket wasn't issued by a node sponsoring this call.");
            }
            if (!ticket.IsValidAt(now))
            {
                return (null, "That ticket has expired; ask for a new one.");
            }
            if (ticket.User != user || ticket.Device != device
                || !ticket.Session.AsSpan().SequenceEqual(sessionId))
            {
                return (null, "That ticket is for a different device or call.");
            }
            // A ticket this node signed, or one for an ordinary call, is checked against
            // who may be in the call.
            if ((ticket.Sponsor == node.Identity.Id || entry.Room is null)
                && !Allows(entry, user))
            {
                return (null, "You're not part of that call.");
            }

            // Vacate the device's old seat before joining it again.
            if (entry.Joined.Remove(device, out var seat))
            {
                replacing = seat.Participant;
            }
        }
        if (replacing is not null)
        {
            host.Leave(replacing);
        }

        // The engine join runs outside the lock. The entry may be pruned meanwhile, and the seat
        // is then written to an entry no longer in the table.
        var created = await host.JoinAsync(entry.Name, offerSdp, entry.MaxParticipants).ConfigureAwait(false);
        if (created.Answer is null || created.Participant is null)
        {
            // Every reason the engine refuses a join is told to the device.
            return created.Problem switch
            {
                "full" => (null, "That call is full."),
                "busy" => (null, "This node is hosting as many calls as it can right now."),
                "unavailable" or "no address to offer" => (null, "Calls are unavailable on this node right now."),
                "tor-only" => (null, "This call is hosted on an onion node, over Tor only. Join it from the Jaw app for Windows or Android."),
                _ => (null, $"The call couldn't be set up: {created.Problem}"),
            };
        }

        using (_gate.EnterScope())
        {
            // The push delegate is stored as given and may be null. Roster and end-of-call sends
            // filter out null pushes.
            entry.Joined[device] = new JoinedDevice(created.Participant, user, push!);
            entry.Answered = true;
        }
        PushRoster(entry);
        var call = Short(sessionId);
        LogJoined(call, device);
        return (created.Answer, "");
    }

    /// <summary>
    /// Drops a device from a call. Taking its connection away already does this, but
    /// a device can also hang up on a call it is staying connected for.
    /// </summary>
    public void Leave(byte[] sessionId, PublicKey device)
    {
        ArgumentNullException.ThrowIfNull(sessionId);
        ArgumentNullException.ThrowIfNull(device);

        JoinedDevice? left = null;
        Entry? call = null;
        using (_gate.EnterScope())
        {
            if (_sessions.TryGetValue(Name(sessionId), out var entry))
            {
                entry.Joined.Remove(device, out left);
                call = entry;
            }
        }
        if (left is not null && call is not null)
        {
            host.Leave(left.Participant);
            PushRoster(call);
            // A room call hosted here is released once its last device leaves.
            ReleaseIfEmpty(call);
        }
    }

    /// <summary>
    /// Starts a voice channel's call, or joins the one already running in it, and issues
    /// the caller a ticket for it.
    /// </summary>
    public CallStart JoinChannel(UserId user, PublicKey device, ChannelJoin join)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(join);
        var room = join.Room;
        var channel = join.Channel;
        if (JoinProblem(user, device, join) is { } problem)
        {
            return new(null, null, problem);
        }
        if (!On)
        {
            return new(null, null, OffProblem);
        }
        EnsureSettingsListened();

        var now = time.GetUtcNow();
        VoiceSession? broadcast = null;
        CallStart start;
        lock (_gate)
        {
            Prune();
            // At most one entry is expected for each room and channel, and the first match is
            // used.
            var existing = _sessions.Values.FirstOrDefault(e => e.Room == room && e.Channel == channel);
            if (existing is null)
            {
                // A channel with no call yet gets one hosted here.
                MakeRoomFor(user);
                if (Hosted >= options.MaxSessions)
                {
                    return new(null, null, FullProblem);
                }
                var created = VoiceSession.Create(VoiceSessionKind.ChannelVoice, node.Identity.Key, now, node.Record.Endpoints);
                existing = new Entry(created, user, user, hostedHere: true, [node.Identity.Id], time.GetTimestamp())
                {
                    Room = room,
                    Channel = channel,
                    MaxParticipants = options.MaxParticipants
                };
                _sessions[existing.Name] = existing;
                var call = Short(created.Id);
                LogStarted(call, true);
                broadcast = created;
            }
            // Remember the write key this user was admitted through.
            existing.Proven[user] = rooms?.HeaderOf(room)?.WriteKey;

            start = new(existing.Session, Issue(existing, user, device, now), "");
        }

        // A new call is announced to the room's other hosts.
        if (broadcast is not null)
        {
            // The claim is announced after the lock is released, because announcing may dial
            // peers.
            Announce(FrameType.VoiceClaim, room, VoiceMessages.Encode(new Claim(room, channel, broadcast)));
        }
        return start;
    }

    /// <summary>
    /// A peer hosting a room announced the call in one of its channels. When two calls
    /// name one channel, the one started earlier wins, with the host key breaking ties;
    /// a claiming host whose call loses is sent the one that won.
    /// </summary>
    public void OnClaim(NodeId peer, Claim claim)
    {
        ArgumentNullException.ThrowIfNull(peer);
        ArgumentNullException.ThrowIfNull(claim);
        if (!On)
        {
            return;
        }
        var session = claim.Session;
        // Only a host of a room this node hosts may claim a call for it, and only with a
        // room session it signed itself.
        if (rooms is null
            || !rooms.IsHosted(claim.Room)
            || !rooms.Hosts(claim.Room).Contains(peer)
            || !session.VerifySignature()
            || session.Host != peer
            || session.Kind != VoiceSessionKind.ChannelVoice)
        {
            return;
        }
        var now = time.GetUtcNow();
        var started = DateTimeOffset.FromUnixTimeMilliseconds(session.StartedAt);
        // A claim stamped more than five minutes ahead of this node's clock, or started over
        // twelve hours ago, is dropped. This keeps a replayed or back-dated claim from winning the
        // earliest-start contest.
        if (started > now + ClaimSkew || started < now - MaxClaimAge)
        {
            return;
        }
        var displaced = new List<Func<Frame, Task>>();
        // The id of a call this claim displaces, sent to the devices that had joined it.
        byte[]? displacedId = null;
        // The call we know, when it wins over the claim - sent back to the claiming host
        // below, outside the lock.
        VoiceSession? loser = null;
        lock (_gate)
        {
            Prune();
            var known = _sessions.Values.FirstOrDefault(e => e.Room == claim.Room && e.Channel == claim.Channel);
            // A claim for the very session already known is ignored. This stops a broadcast
            // echoing back and forth between hosts.
            if (known is not null && session.Id.AsSpan().SequenceEqual(known.Session.Id))
            {
                return; // gossip from elsewhere, or our own broadcast coming back
            }
            // A claim that does not start earlier than the call this node knows loses. On equal
            // start times the lower host key wins, so every host settles on the same call.
            if (known is not null && !Earlier(session, known.Session))
            {
                loser = known.Session;
            }
            else
            {
                // A winning claim becomes a sponsored entry, so it falls under the same per-peer
                // and sponsored-count limits as a proposal. A host cannot fill this node with
                // claims.
                if (_sessions.Values.Count(e => e.Proposer == peer && !e.TicketIssued) >= MaxPendingPerPeer)
                {
                    return;
                }
                if (_sessions.Values.Count(e => !e.HostedHere) >= MaxSponsored)
                {
                    return;
                }
                if (known is not null)
                {
                    // The outgoing call's seats are collected under the lock, but the devices are
                    // told only after it is released, so no push runs while the gate is held.
                    _sessions.Remove(known.Name);
                    // Every device that had joined the outgoing call is told it is gone.
                    displaced = known.Joined.Values.Select(j => j.Push).OfType<Func<Frame, Task>>().ToList();
                    displacedId = known.Session.Id;
                }
                // A claimed call has no caller of its own, so the claiming host's key stands in as
                // both parties. Access is judged by the room's write key through Proven, not by
                // these.
                var entry = new Entry(session, new UserId(peer.Key), new UserId(peer.Key), hostedHere: false, [peer, node.Identity.Id], time.GetTimestamp())
                {
                    Room = claim.Room,
                    Channel = claim.Channel,
                    MaxParticipants = options.MaxParticipants,
                    Proposer = peer
                };
                _sessions[entry.Name] = entry;
            }
        }
        // The losing host is sent the call that won, so both sides end up on the same session for
        // the channel.
        if (loser is not null && !peers.TrySend(peer, new Frame(FrameType.VoiceClaim, 0,
            VoiceMessages.Encode(new Claim(claim.Room, claim.Channel, loser)))))
        {
            // Not connected to that host right now; log it rather than drop it silently.
            var host = peer.Key.Fingerprint();
            LogClaimUnsent(host);
        }
        if (displacedId is not null)
        {
            var sent = new Frame(FrameType.VoiceMove, 0, VoiceMessages.EncodeSessionId(displacedId));
            foreach (var push in displaced)
            {
                push(sent);
            }
        }
    }

    /// <summary>
    /// The host of a channel's call says it has ended. Only the node that made the call,
    /// and only an entry that still matches it, is obeyed.
    /// </summary>
    public void OnRelease(NodeId peer, Release release)
    {
        ArgumentNullException.ThrowIfNull(peer);
        ArgumentNullException.ThrowIfNull(release);
        using (_gate.EnterScope())
        {
            if (_sessions.TryGetValue(Name(release.Session), out var entry)
                && !entry.HostedHere && entry.Session.Host == peer
                && entry.Room == release.Room && entry.Channel == release.Channel)
            {
                _sessions.Remove(entry.Name);
            }
        }
    }

    /// <summary>Deterministic tie-break when two claims name the same room+channel at once.</summary>
    private static bool Earlier(VoiceSession a, VoiceSession b)
        => a.StartedAt != b.StartedAt
            ? a.StartedAt < b.StartedAt
            : a.Host.Key.Bytes.SequenceCompareTo(b.Host.Key.Bytes) < 0;

    /// <summary>Tells the room's other hosts.</summary>
    private void Announce(FrameType type, SealedObjectId room, byte[] body)
    {
        var frame = new Frame(type, 0, body);
        // Without a room store there is no one to tell.
        foreach (var host in rooms?.Hosts(room).Where(h => h != node.Identity.Id) ?? [])
        {
            // Not every host of the room is connected right now: connect, then send.
            if (!peers.TrySend(host, frame))
            {
                // This call is not awaited: dialling goes on in the background and its result is
                // dropped.
                DialAndSendAsync(host, frame);
            }
        }
    }

    private async Task DialAndSendAsync(NodeId host, Frame frame)
    {
        var connected = await connector.EnsureConnectedAsync(host, CancellationToken.None).ConfigureAwait(false);
        if (connected)
        {
            peers.TrySend(host, frame);
        }
    }

    private bool Allows(Entry entry, UserId user)
    {
        if (entry.Room is not { } room)
        {
            return entry.Caller == user || entry.Callee == user;
        }
        // A room member is allowed while the write key they were admitted with is still the room's.
        return entry.Proven.TryGetValue(user, out var proven)
            ? proven == rooms?.HeaderOf(room)?.WriteKey
            : false;
    }

    /// <summary>Whether a join may start or keep a channel's call; null if it may.</summary>
    private string? JoinProblem(UserId user, PublicKey device, ChannelJoin join)
    {
        if (rooms is null || !rooms.IsHosted(join.Room))
        {
            return "That room isn't hosted on this node.";
        }
        var header = rooms.HeaderOf(join.Room);
        if (header is null)
        {
            return "This node doesn't have the room's header yet; try again in a moment.";
        }
        return Jaw.Core.Protocol.VoiceMessages.IsProven(join, user, device, header.WriteKey, time.GetUtcNow())
            ? null
            : "Only the room's members can join its voice channels (update the app if you are one).";
    }

    /// <summary>Hangs up every call when calls are switched off, instead of only refusing new ones.</summary>
    private void EnsureSettingsListened()
    {
        // Interlocked.Exchange makes sure the handler is subscribed only once, even when several
        // calls race.
        if (settings is not null && Interlocked.Exchange(ref _settingsListened, 1) == 0)
        {
            settings.Changed += OnSettingsChanged;
        }
    }
    private int _settingsListened;
    private void OnSettingsChanged()
    {
        if (On)
        {
            return;
        }
        List<Entry> ended;
        using (_gate.EnterScope())
        {
            // The table is copied and cleared under the lock. Engine leaves and release
            // announcements then happen outside it.
            ended = [.. _sessions.Values];
            _sessions.Clear();
        }
        foreach (var entry in ended)
        {
            // Seats here are dropped, and the room's other hosts are told a call hosted here has ended.
            foreach (var joined in entry.Joined.Values)
            {
                host.Leave(joined.Participant);
            }
            if (entry.HostedHere && entry.Room is { } room)
            {
                Announce(FrameType.VoiceRelease, room, VoiceMessages.Encode(new Release(room, entry.Channel, entry.Session.Id)));
            }
        }
    }

    /// <summary>Notices a participant leaving, so an empty scratch session can be released.</summary>
    private void EnsureListening()
    {
        if (Interlocked.Exchange(ref _listening, 1) == 0)
        {
            host.ParticipantLeft += OnParticipantLeft;
        }
    }

    private void OnParticipantLeft(string callName, string participant)
    {
        Entry entry;
        List<PublicKey> left;
        using (_gate.EnterScope())
        {
            if (!_sessions.TryGetValue(callName, out var found))
            {
                return;
            }
            entry = found;
            // One engine participant may match several device seats, and every matching seat is
            // removed.
            left = entry.Joined.Where(j => j.Value.Participant == participant).Select(j => j.Key).ToList();
            if (left.Count == 0)
            {
                return;
            }
            foreach (var device in left)
            {
                entry.Joined.Remove(device);
            }
        }
        PushRoster(entry);
        ReleaseIfEmpty(entry);
    }

    /// <summary>
    /// Forgets a room's call hosted here once no device is seated in it, and tells the
    /// room's other hosts that it has ended.
    /// </summary>
    private void ReleaseIfEmpty(Entry entry)
    {
        using (_gate.EnterScope())
        {
            // The removal is done inside the same lock as the check. If two leavers race, only the
            // one that actually removes the entry announces the release.
            if (entry.Room is null || !entry.HostedHere || entry.Joined.Count > 0 || !_sessions.Remove(entry.Name))
            {
                return;
            }
        }
        Announce(FrameType.VoiceRelease, entry.Room, VoiceMessages.Encode(new Release(entry.Room, entry.Channel, entry.Session.Id)));
    }

    /// <summary>Hands the live connections back to a device after its old socket went.</summary>
    public void Reattach(PublicKey device, Func<Frame, Task> push)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(push);
        var touched = new List<Entry>();
        using (_gate.EnterScope())
        {
            foreach (var entry in _sessions.Values)
            {
                if (entry.Joined.TryGetValue(device, out var seat))
                {
                    // Records are immutable, so the seat is replaced with a copy that carries the
                    // new push.
                    entry.Joined[device] = seat with { Push = push };
                    touched.Add(entry);
                }
            }
        }
        foreach (var entry in touched.Distinct())
        {
            PushRoster(entry);
        }
    }

    /// <summary>Sends the call's member list to every device in it.</summary>
    private void PushRoster(Entry entry)
    {
        List<Func<Frame, Task>> pushes;
        Roster roster;
        Frame frame;
        using (_gate.EnterScope())
        {
            var session = entry.Session.Id;
            var participants = new List<RosterEntry>();
            // The roster lists at most 64 devices, but every seated device is still sent it.
            participants.AddRange(entry.Joined.Take(64)
                .Select(j => new RosterEntry(j.Value.User, j.Key)));
            roster = new Roster(session, participants);
            pushes = [.. entry.Joined.Values.Select(j => j.Push).OfType<Func<Frame, Task>>()];
        }
        frame = new Frame(FrameType.VoiceRoster, 0, VoiceMessages.Encode(roster));
        foreach (var push in pushes)
        {
            push(frame);
        }
    }

    /// <summary>How many calls are in play, for status output.</summary>
    public int Count { get { using (_gate.EnterScope()) { return _sessions.Count; } } }

    /// <summary>
    /// What this node knows about a call by its name: whether it knows the call at
    /// all, and whether it is one of the nodes hosting it.
    /// </summary>
    public (bool Known, bool HostedHere) Status(byte[] sessionId)
    {
        ArgumentNullException.ThrowIfNull(sessionId);
        using (_gate.EnterScope())
        {
            return _sessions.TryGetValue(Name(sessionId), out var entry)
                ? (true, entry.HostedHere)
                : (false, false);
        }
    }

    // --- internals ------------------------------------------------------

    private sealed class Entry(
        VoiceSession session, UserId caller, UserId callee, bool hostedHere,
        IReadOnlyList<NodeId> sponsors, long created)
    {
        public VoiceSession Session { get; } = session;
        public string Name { get; } = CallSessions.Name(session.Id);
        public UserId Caller { get; } = caller;
        public UserId Callee { get; } = callee;
        public bool HostedHere { get; } = hostedHere;
        /// <summary>Nodes whose tickets admit a join.</summary>
        public IReadOnlyList<NodeId> Sponsors { get; } = sponsors;
        public long Created { get; } = created;
        /// <summary>Someone joined.</summary>
        public bool Answered { get; set; }
        /// <summary>The node that asked for or claimed this session, if another node did.</summary>
        public NodeId? Proposer { get; init; }
        /// <summary>Whether this node has signed a ticket for this call.</summary>
        public bool TicketIssued { get; set; }
        /// <summary>The devices seated, by device key. Several of one user's devices can share a call.</summary>
        public Dictionary<PublicKey, JoinedDevice> Joined { get; } = new();
        /// <summary>The room this call is for, if any. Null for ordinary 1:1 calls.</summary>
        public SealedObjectId? Room { get; init; }
        /// <summary>The room's channel this call is for; empty for an ordinary 1:1 call.</summary>
        public string Channel { get; init; } = "";
        /// <summary>The write key each verified joiner was admitted through, checked again in Allows.</summary>
        public Dictionary<UserId, PublicKey?> Proven { get; } = new();
        /// <summary>
        /// Two is the default for a 1:1 call. Room calls set this to options.MaxParticipants.
        /// </summary>
        public int MaxParticipants { get; init; } = 2;
    }

    /// <summary>The first eight hex digits of a call's id, for logs.</summary>
    private static string Short(byte[] sessionId) => Convert.ToHexStringLower(sessionId)[..8];

    /// <summary>Calls named by a hex id, so the same call made anywhere shows the same.</summary>
    private static string Name(byte[] sessionId) => Convert.ToHexStringLower(sessionId);

    /// <summary>
    /// Asks a node to host a call, or to sponsor one this node made, and waits a while
    /// for its answer.
    /// </summary>
    private Task<Agreed?> ProposeAsync(NodeId home, VoiceSession? own, UserId caller, UserId callee, CancellationToken cancellationToken)
    {
        // A random 8-byte correlation ties the reply to this proposal. Its hex form is the key in
        // _proposals.
        var correlation = RandomNumberGenerator.GetBytes(8);
        var key = Convert.ToHexString(correlation);
        // RunContinuationsAsynchronously: OnAgreed completes it from a connection's read
        // loop, which must not run the rest of the call set-up inline.
        var reply = new TaskCompletionSource<Agreed>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered under the peer it was asked, so whatever answers has to have been that node.
        _proposals[key] = (home, reply);
        return Relay();

        async Task<Agreed?> Relay()
        {
            try
            {
                var frame = new Frame(FrameType.CallPropose, 0, VoiceMessages.Encode(
                    new Propose(correlation, own, caller, callee, HostWanted: own is null)));
                // The asked node may not be connected yet, so connect to it first.
                if (!peers.TrySend(home, frame)
                    && (!await connector.EnsureConnectedAsync(home, cancellationToken).ConfigureAwait(false)
                        || !peers.TrySend(home, frame)))
                {
                    return null;
                }
                var asked = home.Key.Fingerprint();
                LogProposed(asked, own is null);
                // WaitAsync throws TimeoutException after five seconds, which is turned into null
                // below. Cancellation from the budget propagates to StartAsync.
                return await reply.Task.WaitAsync(ProposalTimeout, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                return null;
            }
            finally
            {
                // The entry is always removed, so a late reply finds nobody waiting and is
                // ignored.
                _proposals.TryRemove(key, out _);
            }
        }
    }

    private VoiceSession NewSession(DateTimeOffset now)
        => VoiceSession.Create(VoiceSessionKind.DirectCall, node.Identity.Key, now, node.Record.Endpoints);

    /// <summary>What a caller is told when no more calls can be hosted here.</summary>
    private string FullProblem => host.Unavailable ? "Calls are unavailable on this node right now." : "This node is hosting as many calls as it can right now.";

    /// <summary>What a caller is told while calls are turned off.</summary>
    private const string OffProblem = "Calls are turned off on this node.";

    /// <summary>Counts as full once the engine is unavailable.</summary>
    private int Hosted => host.Unavailable ? int.MaxValue : _sessions.Values.Count(e => e.HostedHere);
    private int MaxSponsored => options.MaxSessions * 4;

    private Entry? Add(VoiceSession session, UserId caller, UserId callee, bool hostedHere, IReadOnlyList<NodeId> sponsors, NodeId? proposer = null)
    {
        var entry = new Entry(session, caller, callee, hostedHere, sponsors, created: time.GetTimestamp())
        {
            Proposer = proposer
        };
        if (!_sessions.TryAdd(entry.Name, entry))
        {
            return null;
        }
        var call = Short(session.Id);
        LogStarted(call, hostedHere);
        return entry;
    }

    /// <summary>
    /// Forgets the oldest of this caller's unanswered calls to make room for a new one.
    /// </summary>
    private void MakeRoomFor(UserId caller)
    {
        var open = _sessions
            .Where(s => s.Value.Caller == caller && !s.Value.Answered)
            .OrderBy(s => s.Value.Created)
            .ToList();
        // With a limit of two, a caller's third unanswered call pushes out the oldest one.
        if (open.Count >= MaxUnansweredPerCaller)
        {
            // Only one session is removed per call, which keeps a caller's unanswered sessions
            // from growing.
            _sessions.Remove(open[0].Key);
        }
    }

    private VoiceTicket Issue(Entry entry, UserId user, PublicKey device, DateTimeOffset now)
    {
        entry.TicketIssued = true;
        return VoiceTicket.Create(entry.Session.Id, user, device, node.Identity.Key, now);
    }

    private void Prune()
    {
        var now = time.GetTimestamp();
        // The loop works over a copy because it removes entries as it goes. Announce may also run
        // here, while the gate is held.
        foreach (var (name, entry) in _sessions.ToArray())
        {
            // A session hosted here lives while the engine still has it; a sponsored one
            // is kept on a fixed leash.
            var age = time.GetElapsedTime(entry.Created, now);
            // A session hosted here expires once it has gone unanswered past two minutes, or once
            // it was answered, is past two minutes and the engine no longer has it. A sponsored
            // session gets eight hours once a ticket was signed for it and two minutes otherwise.
            var expired = entry.HostedHere
                ? !entry.Answered && age > UnansweredLifetime
                    || (entry.Answered && age > UnansweredLifetime && !host.HasCall(name))
                : age > (entry.TicketIssued ? SponsorLifetime : UnansweredLifetime);
            if (!expired)
            {
                continue;
            }
            _sessions.Remove(name);
            // A room's call hosted here is announced as ended to the room's other hosts.
            if (entry.HostedHere && entry.Room is { } expiredRoom)
            {
                Announce(FrameType.VoiceRelease, expiredRoom, VoiceMessages.Encode(new Release(expiredRoom, entry.Channel, entry.Session.Id)));
            }
            var call = Short(entry.Session.Id);
            LogEnded(call);
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Call {Call} started (hosted here: {HostedHere})")]
    private partial void LogStarted(string call, bool hostedHere);

    [LoggerMessage(Level = LogLevel.Information, Message = "Call proposed to node {Node} (asking it to host: {HostWanted})")]
    private partial void LogProposed(string node, bool hostWanted);

    [LoggerMessage(Level = LogLevel.Information, Message = "Call {Call}: device {Device} joined the forwarding server")]
    private partial void LogJoined(string call, PublicKey device);

    [LoggerMessage(Level = LogLevel.Information, Message = "Couldn't tell node {Node} about a voice channel's call (not connected)")]
    private partial void LogClaimUnsent(string node);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Call {Call} forgotten")]
    private partial void LogEnded(string call);
}
