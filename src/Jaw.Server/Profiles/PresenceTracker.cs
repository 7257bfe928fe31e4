using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Server.Clients;
using static Jaw.Core.Protocol.ProfileMessages;

namespace Jaw.Server.Profiles;

/// <summary>
/// Who is around, as this node knows it. An account at home here is online while one of its sessions is open, shown as
/// its own choice (busy, away, or offline when invisible), and its last seen is when it was last around and visible.
/// Another node's account is what its home node last reported, believed for <see cref="ProfileOptions.PresenceTtl"/>.
/// A session that asked about people is pushed their changes for <see cref="ProfileOptions.PresenceInterest"/>.
/// </summary>
public sealed class PresenceTracker
{
    private readonly ProfileOptions _options;
    private readonly HomeUsers _homeUsers;
    private readonly TimeProvider _time;
    private readonly Lock _lock = new();
    private readonly HashSet<ClientSession> _sessions = [];
    private readonly Dictionary<UserId, PresenceChoice> _choices = [];
    private readonly Dictionary<UserId, long> _lastSeen = [];
    private readonly Dictionary<UserId, (Availability State, DateTimeOffset At)> _reported = [];
    private readonly Dictionary<UserId, (long At, DateTimeOffset Heard)> _reportedSeen = [];
    private readonly Dictionary<ClientSession, Dictionary<UserId, DateTimeOffset>> _watches = [];

    public PresenceTracker(ProfileOptions options, HomeUsers homeUsers, TimeProvider time)
    {
        _options = options;
        _homeUsers = homeUsers;
        _time = time;
    }

    /// <summary>A home account's presence moved, or a report about another node's account did.</summary>
    public event Action<UserId, Availability>? Changed;

    /// <summary>A node answered a presence query.</summary>
    public event Action<NodeId>? Answered;

    /// <summary>Counts a session in until it closes; its account (once it has one) is online meanwhile.</summary>
    public void Attach(ClientSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        lock (_lock) _sessions.Add(session);
        session.Closing.Register(() => Detach(session));
    }

    /// <summary>A home account's own choice, announced by one of its devices.</summary>
    public void Set(UserId user, PresenceChoice choice)
    {
        ArgumentNullException.ThrowIfNull(user);
        Availability before, after;
        lock (_lock)
        {
            before = HomeLocked(user);
            if (before != Availability.Offline)
                _lastSeen[user] = NowMs();
            _choices[user] = choice;
            after = HomeLocked(user);
        }
        if (before != after)
            Notify(user, after);
    }

    /// <summary>What is known of someone right now: authoritative for a home account, a fresh report for another;
    /// null when nothing fresh is known.</summary>
    public Availability? Of(UserId user)
    {
        ArgumentNullException.ThrowIfNull(user);
        lock (_lock)
        {
            if (_homeUsers.Contains(user))
                return HomeLocked(user);
            return _reported.TryGetValue(user, out var heard) && IsFresh(heard.At) ? heard.State : null;
        }
    }

    /// <summary>When someone was last seen (unix ms): now while a home account is around and visible.</summary>
    public long? LastSeenOf(UserId user)
    {
        ArgumentNullException.ThrowIfNull(user);
        lock (_lock)
        {
            if (_homeUsers.Contains(user))
                return HomeLocked(user) != Availability.Offline ? NowMs() : _lastSeen.TryGetValue(user, out var at) ? at : null;
            return _reportedSeen.TryGetValue(user, out var seen) && IsFresh(seen.Heard) ? seen.At : null;
        }
    }

    /// <summary>Whether another node's account has a report fresh enough not to ask again.</summary>
    public bool IsKnown(UserId user)
    {
        lock (_lock) return _reported.TryGetValue(user, out var heard) && IsFresh(heard.At);
    }

    /// <summary>Pushes the session these people's changes for the interest window.</summary>
    public void Watch(ClientSession session, IEnumerable<UserId> users)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(users);
        var until = _time.GetUtcNow() + _options.PresenceInterest;
        lock (_lock)
        {
            if (!_sessions.Contains(session))
                return;
            if (!_watches.TryGetValue(session, out var watched))
                _watches[session] = watched = [];
            foreach (var user in users)
                watched[user] = until;
        }
    }

    /// <summary>A node's report about accounts it is home to (the caller checked that it is).</summary>
    public void Report(NodeId from, IReadOnlyList<KeyValuePair<UserId, Availability>> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var now = _time.GetUtcNow();
        var moved = new List<KeyValuePair<UserId, Availability>>();
        lock (_lock)
        {
            foreach (var (user, state) in entries)
            {
                if (!_reported.TryGetValue(user, out var heard) || !IsFresh(heard.At) || heard.State != state)
                    moved.Add(new(user, state));
                _reported[user] = (state, now);
            }
        }
        foreach (var (user, state) in moved)
            Notify(user, state);
        Answered?.Invoke(from);
    }

    /// <summary>A node's last-seen times for accounts it is home to.</summary>
    public void ReportLastSeen(IReadOnlyList<KeyValuePair<UserId, long>> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var now = _time.GetUtcNow();
        lock (_lock)
        {
            foreach (var (user, at) in entries)
                _reportedSeen[user] = (at, now);
        }
    }

    /// <summary>Forgets reports past belief and watches past interest.</summary>
    public void Expire()
    {
        var now = _time.GetUtcNow();
        lock (_lock)
        {
            foreach (var user in _reported.Where(r => !IsFresh(r.Value.At)).Select(r => r.Key).ToList())
                _reported.Remove(user);
            foreach (var user in _reportedSeen.Where(r => !IsFresh(r.Value.Heard)).Select(r => r.Key).ToList())
                _reportedSeen.Remove(user);
            foreach (var (session, watched) in _watches.ToList())
            {
                foreach (var user in watched.Where(w => w.Value <= now).Select(w => w.Key).ToList())
                    watched.Remove(user);
                if (watched.Count == 0)
                    _watches.Remove(session);
            }
        }
    }

    private void Detach(ClientSession session)
    {
        var user = session.User;
        Availability before = Availability.Offline, after = Availability.Offline;
        lock (_lock)
        {
            if (user is not null)
                before = HomeLocked(user);
            _sessions.Remove(session);
            _watches.Remove(session);
            if (user is not null)
                after = HomeLocked(user);
            if (before != after)
                _lastSeen[user!] = NowMs();
        }
        if (before != after)
            Notify(user!, after);
    }

    /// <summary>Pushes a change to the sessions watching the account, then tells whoever listens.</summary>
    private void Notify(UserId user, Availability state)
    {
        var now = _time.GetUtcNow();
        List<ClientSession> watching;
        lock (_lock)
            watching = [.. _watches.Where(w => w.Value.TryGetValue(user, out var until) && until > now).Select(w => w.Key)];
        if (watching.Count > 0)
        {
            var push = new Frame(FrameType.PresencePush, body: EncodePresence([new(user, state)]));
            foreach (var session in watching)
                session.Send(push);
        }
        Changed?.Invoke(user, state);
    }

    /// <summary>A home account: its choice while a session of its is open, offline otherwise.</summary>
    private Availability HomeLocked(UserId user)
    {
        if (!_sessions.Any(s => s.User == user))
            return Availability.Offline;
        return _choices.GetValueOrDefault(user) switch
        {
            PresenceChoice.Busy => Availability.Busy,
            PresenceChoice.Away => Availability.Away,
            PresenceChoice.Invisible => Availability.Offline,
            _ => Availability.Online,
        };
    }

    private bool IsFresh(DateTimeOffset heard) => _time.GetUtcNow() - heard < _options.PresenceTtl;

    private long NowMs() => _time.GetUtcNow().ToUnixTimeMilliseconds();
}
