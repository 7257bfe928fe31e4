using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Core;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Profiles;
using static Jaw.Core.Protocol.ClientMessages;
using static Jaw.Core.Protocol.ProfileMessages;
using Jaw.Core.Records;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Messaging;

/// <summary>
/// Names and avatars of the people this device has talked to — their signed profiles. One lookup
/// per device per node covers everyone we know at once, found on their home nodes or the node
/// someone published to.
/// </summary>
public sealed class ProfileService : IDisposable
{
    /// <summary>
    /// How long a profile is trusted before it's asked for again. Profiles are small and there are
    /// many of them; a people list that re-checks every visit would be pure waste.
    /// </summary>
    public static readonly TimeSpan ProfileTtl = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The cap applies to each cache on its own: users, nodes, presence and watches.
    /// </summary>
    public const int MaxCached = 5000;
    private static readonly TimeSpan RetryPicture = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Prefix for the local store key, followed by the account id.
    /// </summary>
    private const string ChoicePurpose = "presence:";

    /// <summary>Pictures kept at once. Unlike names these are real bytes; the count is what bounds it.</summary>
    public const int MaxPictures = 400;

    /// <summary>
    /// How often presence is refreshed for everyone still being watched.
    /// </summary>
    public static readonly TimeSpan PresencePoll = TimeSpan.FromMinutes(1);

    /// <summary>
    /// How long since <see cref="Presence"/> was last asked about a person before they stop being
    /// polled. The UI asks only about people it has on screen, so this is what turns "everyone this
    /// device has ever met" into "everyone visible".
    /// </summary>
    public static readonly TimeSpan Interest = TimeSpan.FromMinutes(2);

    private readonly NodeConnection _connection;
    private readonly IdentityService _identity;
    private readonly ILocalStore? _store;
    private readonly TimeProvider _time;
    private readonly ITimer _poll;

    private readonly Lock _lock = new();
    private readonly Dictionary<UserId, (UserProfile? Profile, DateTimeOffset AsOf)> _users = [];
    private readonly Dictionary<NodeId, (NodeProfile? Profile, DateTimeOffset AsOf)> _nodes = [];
    private readonly HashSet<UserId> _wantUsers = [];      // somebody asked for these
    private readonly HashSet<NodeId> _wantNodes = [];

    // Pictures, by name. A picture is an image rather than a record: it travels in a frame and is
    // kept here as a data URL, or as a blank when the fetch failed.
    private readonly Dictionary<string, (string? Url, DateTimeOffset At)> _pictures = [];
    private readonly HashSet<string> _fetchingPictures = [];

    // Presence, and who's been watching it. Watching is what turns a flood into a list: the UI
    // asks only about people it has on screen, and a name stops being watched two minutes after
    // the page moves on.
    private readonly Dictionary<UserId, (Availability State, DateTimeOffset At)> _presence = [];
    private readonly Dictionary<UserId, DateTimeOffset> _interest = [];
    private readonly HashSet<UserId> _wantPresence = [];

    private bool _flushing;
    private ConnectionState _lastState;
    private UserId? _for;

    public ProfileService(NodeConnection connection, IdentityService identity, ILocalStore? store,
        TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        _connection = connection;
        _identity = identity;
        _store = store;
        _time = time ?? TimeProvider.System;

        _connection.PresencePushed += OnPresencePushed;
        _connection.Changed += OnConnectionChanged;
        // The first poll fires one PresencePoll after construction, not at once. The returned task
        // is discarded, so a poll's failure goes unobserved.
        _poll = _time.CreateTimer(_ => _ = PollPresenceAsync(), null, PresencePoll, PresencePoll);
    }

    public event Action? Changed;

    /// <summary>
    /// What this person set their presence to — kept on this device for their account, and
    /// announced to the home node again whenever a connection is made.
    /// </summary>
    public PresenceChoice MyChoice { get; private set; }

    /// <summary>
    /// May this device edit its profile? Yes once it's unlocked.
    /// </summary>
    public bool CanEditProfile => _identity.Device is not null;

    /// <summary>
    /// Whether the home node honours profiles at all. Callers should gate on this and say so
    /// instead. <see cref="CanEditProfile"/> answers a different question and says nothing about
    /// the node.
    /// </summary>
    public bool Available => _connection.Supports("profiles");

    /// <summary>
    /// Their profile if it's cached, nothing otherwise — and either way it asks for it, so the next
    /// time someone looks ("Loading…") the answer is there rather than missing. The profile a
    /// roster shows follows the account around rather than the display name frozen when someone
    /// once sent a message: a new name appears without anyone having to send one.
    /// </summary>
    public UserProfile? Get(UserId user)
    {
        ArgumentNullException.ThrowIfNull(user);
        lock (_lock)
        {
            var have = _users.TryGetValue(user, out var cached);
            // A visible list re-reads every second; without this, every expiry would ask the node
            // again — the list then spends all its time refetching data that hasn't changed.
            if (!have || _time.GetUtcNow() - cached.AsOf > ProfileTtl) _wantUsers.Add(user);
            // Scheduled even when nothing new is wanted. ScheduleFlush returns at once if every
            // want set is empty.
            ScheduleFlush();
            return have ? cached.Profile : null;
        }
    }

    /// <summary>Their published name, or <paramref name="fallback"/> until it's known.</summary>
    public string NameOf(UserId user, string fallback)
        => Get(user)?.DisplayName is { Length: > 0 } name ? name : fallback;

    /// <summary>
    /// Their avatar as an image the browser can show (data URL bytes), or null if they haven't
    /// set one or it hasn't arrived yet — which is when callers show initials instead. Safe to
    /// call from a component's render: calling it asks, and a fetched picture changes
    /// <see cref="Changed"/> when it lands (the same way a name arriving does), so the component
    /// re-renders and finds it here. Asking repeatedly costs nothing before then.
    /// </summary>
    public string? PictureUrl(UserId user)
    {
        var record = Get(user)?.Picture;
        // Only users with a picture reference reach the picture cache. No profile, or no picture,
        // answers null without a fetch.
        return record is null ? null : PictureUrl(record, user.Key, ownerIsNode: false);
    }

    /// <summary>
    /// What's known about a <b>node</b> — its name and avatar — or null until it's been asked
    /// about. Safe to call from a component's render, the way <see cref="Get"/> is: asking
    /// schedules the lookup, and asking again shows the answer.
    /// </summary>
    public NodeProfile? Node(NodeId node)
    {
        ArgumentNullException.ThrowIfNull(node);
        lock (_lock)
        {
            var have = _nodes.TryGetValue(node, out var cached);
            if (!have || _time.GetUtcNow() - cached.AsOf > ProfileTtl) _wantNodes.Add(node);
            ScheduleFlush();
            return have ? cached.Profile : null;
        }
    }

    /// <summary>A node's picture as a data URL, or null until it's loaded — asking loads it, the
    /// way <see cref="PictureUrl(UserId)"/> does for a person.</summary>
    public string? NodePictureUrl(NodeId node)
    {
        var record = Node(node)?.Picture;
        return record is null ? null : PictureUrl(record, node.Key, ownerIsNode: true);
    }

    /// <summary>
    /// What their status message says right now — empty when they haven't set one or it's past the
    /// time they said it was good for (<see cref="UserProfile.StatusAt"/>). Safe to bind a label to:
    /// nothing shown until it's known.
    /// </summary>
    public string StatusOf(UserId user) => Get(user)?.StatusAt(_time.GetUtcNow()) ?? "";

    /// <summary>Whether they're away right now, as far as is known (<see cref="Presence"/>).</summary>
    public bool IsAway(UserId user) => Presence(user) == Availability.Away;

    /// <summary>A listing's picture the same way — the image belongs to whoever published it.</summary>
    public string? ListingPictureUrl(RoomListing? listing)
    {
        var record = listing?.Picture;
        // record is non-null only when listing is, so the null-forgiving operator holds here.
        return record is null ? null : PictureUrl(record, listing!.PublishedBy.Key, ownerIsNode: false);
    }

    /// <summary>
    /// What they're available for <b>right now</b>, or null until it's known. Asking makes them
    /// watched, and the watched are polled, so "Loading…" resolves the way a name or a picture
    /// does. This device's own answer comes straight from <see cref="MyChoice"/>.
    /// </summary>
    public Availability? Presence(UserId user)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (user == _identity.UserId)
            return _connection.State == ConnectionState.Registered ? Effective(MyChoice) : Availability.Offline;

        var now = _time.GetUtcNow();
        using var guard = _lock.EnterScope();
        // Only a first watch queues a fetch. Later asks just renew the timestamp, and the poll
        // keeps the state fresh from then on.
        var isNew = !_interest.ContainsKey(user);

        // Capacity is enforced <b>here</b>, where people become watched: the oldest watch falls
        // off rather than every new watch being refused.
        if (isNew && _interest.Count >= MaxCached)
            _interest.Remove(_interest.MinBy(pair => pair.Value).Key);
        _interest[user] = now;
        if (isNew) { _wantPresence.Add(user); ScheduleFlush(); }

        // A presence counts as known for Interest plus PresencePoll, 2 + 1 = 3 minutes. That
        // leaves one poll's slack after the last time anyone asked. Older answers read as unknown
        // (null), not as a stale state.
        return _presence.TryGetValue(user, out var cached) && now - cached.At < Interest + PresencePoll
            ? cached.State : null;
    }

    /// <summary>
    /// Set presence. The choice is kept on this device for this account, and announced to the home
    /// node when connected.
    /// </summary>
    public async Task SetChoiceAsync(PresenceChoice choice)
    {
        // MyChoice and Changed come before any await, so the UI shows the new choice even if
        // saving or sending takes a while.
        MyChoice = choice;
        Changed?.Invoke();
        if (_identity.UserId is { } me && _store is not null)
            await _store.SaveAsync(ChoicePurpose + me, [(byte)choice]);
        if (_connection.State == ConnectionState.Registered)
            await _connection.SetPresenceAsync(choice);
    }

    /// <summary>
    /// Publish a new profile. Returns null when it was accepted, otherwise a message to say why not.
    /// <paramref name="picture"/> is a picture to store, <paramref name="removePicture"/> takes it
    /// away, and neither keeps the current <see cref="UserProfile.Picture"/>.
    /// <paramref name="details"/> is the optional half: the bio, links and promoted room
    /// (<see cref="ProfileDetails"/>); <c>null</c> keeps the current details, the same "carry
    /// over" rule a picture follows.
    /// </summary>
    public async Task<string?> SaveAsync(string displayName, string statusMessage, long statusUntil,
        byte[]? picture, bool removePicture, ProfileDetails? details = null)
    {
        ArgumentNullException.ThrowIfNull(displayName);
        ArgumentNullException.ThrowIfNull(statusMessage);
        if (_identity.Device is not { } local) return "Unlock this device first.";

        var me = local.UserId;
        var name = displayName.Trim();
        // The same rules the wire commits to — one plain line under a cap — so a string the form
        // accepted can't be turned away by the node.
        if (name.Length == 0 || !UserProfile.IsPlainLine(name, UserProfile.MaxDisplayNameLength))
            return "A display name is one line of 1 to 64 characters.";
        if (!UserProfile.IsPlainLine(statusMessage.Trim(), UserProfile.MaxStatusLength))
            return "A status message is one line of at most 128 characters.";

        if (picture is not null && !ProfilePicture.IsAcceptable(picture))
            return "That picture can't be used.";

        // Read back from the home node, so the new sequence follows the one already published.
        var current = (await _connection.GetProfilesAsync([me], [])).Users is [var found, ..] ? found : Cached(me);

        // Null details carry over the current bio, links and promoted room. With no current
        // profile at all, they start from ProfileDetails.None.
        details ??= current is not null ? new ProfileDetails(current.Bio, current.Links, current.PromotedRoom)
            : ProfileDetails.None;

        // The bio gets the same normalising the wire applies, so nothing passes here only to come
        // back from the node as unprintable.
        details = details with { Bio = UserProfile.NormalizeBio(details.Bio) };

        var v2 = _connection.Supports("profiles-v2");
        // A node without profiles-v2 can only hold a version-1 profile. Any v2-only field is
        // refused here rather than silently dropped.
        if (!v2 && (details.Bio.Length > 0 || details.Links.Count > 0 || details.PromotedRoom is not null))
            return "Your home node needs updating before it can keep a bio, links or a promoted room.";

        // The same check the signer is about to make, said plainly rather than as "signed nothing"
        // — which is what it costs to find out.
        if (v2 && new UserProfile
        {
            Id = me,
            Signer = me.Key,
            Version = 2,
            Bio = details.Bio,
            Links = details.Links,
            Sequence = 0,
            IssuedAt = 0,
        }.FieldProblem() is { } problem)
            return problem;

        // removePicture wins over a new picture. With neither, the current profile's picture
        // reference is kept, or none if there is no current profile.
        var item = removePicture ? null
            : picture is not null ? PictureRef.For(picture) : current?.Picture;

        // Stored first, so that the profile that names it never points at nothing.
        if (picture is not null)
        {
            var stored = await _connection.PutPictureAsync(picture);
            if (!stored.Ok) return stored.Message;
        }

        // A rename is carried into the signed account record too, when this device holds the
        // identity key. If that part fails, the profile isn't published and the caller is told why.
        if (local.IdentityKey is { } master && name != local.DisplayName)
        {
            var notRenamed = await RenameRecordAsync(master, me, name);
            if (notRenamed is not null) return notRenamed;
        }

        var now = _time.GetUtcNow();
        // The sequence must beat the one already published and also track the clock. With a held
        // sequence of 1,700,000,000,005 and a clock reading of 1,700,000,000,000 ms, the result is
        // 1,700,000,000,006. With a held sequence of 7, it is the clock reading instead. Either
        // way it only ever rises.
        var sequence = Math.Max((current?.Sequence ?? 0) + 1, (ulong)now.ToUnixTimeMilliseconds());

        UserProfile profile;
        try
        {
            // Signed with the identity key when this device has it, otherwise with the device key.
            profile = v2
                ? UserProfile.CreateV2(local.IdentityKey ?? local.DeviceKey, me, name, statusMessage, statusUntil, item, details, sequence: sequence, issuedAt: now)
                : UserProfile.Create(local.IdentityKey ?? local.DeviceKey, me, name, statusMessage, statusUntil, item,
                    sequence: sequence, issuedAt: now);
        }
        catch (ArgumentException ex) { return ex.Message; }

        var result = await _connection.PublishUserProfileAsync(profile);
        if (!result.Ok) return result.Message;

        lock (_lock)
        {
            // Cached at once with the new sequence. A later fetch returning the older profile
            // loses to it under Store's sequence rule.
            _users[me] = (profile, now);
            // The picture's bytes, now that what they're a picture of is on the node — so what this
            // device chose shows on its next visit instead of from the next fetch.
            if (picture is not null && item is not null)
                _pictures[item.Name] = (DataUrl(picture), now);
        }
        // Local display name follows the signed profile.
        _identity.Rename(name);
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// Stop promoting a room on this account's profile — but only if it's <b>that</b> room being
    /// promoted. Returns an error message when the node refuses, null otherwise.
    /// </summary>
    /// <param name="room">The promoted room, so a profile that's since moved to another one isn't
    /// cleared by mistake.</param>
    public async Task<string?> StopPromotingAsync(Core.Objects.SealedObjectId room)
    {
        ArgumentNullException.ThrowIfNull(room);
        var me = _identity.UserId;
        var current = me is null ? null : Get(me);
        // Returns null, not an error, when there's no account, no cached profile, or another room
        // is promoted. Nothing is published then.
        if (current is null || current.PromotedRoom != room) return null;

        // SaveAsync rejects an empty name, so an empty profile name falls back to the device's
        // display name.
        var name = current.DisplayName.Length > 0 ? current.DisplayName : _identity.Device?.DisplayName ?? "";
        return await SaveAsync(name, current.StatusMessage, current.StatusUntil, picture: null,
            removePicture: false, new ProfileDetails(current.Bio, current.Links, PromotedRoom: null));
    }

    /// <summary>
    /// Store a new display name in the signed account record, sequenced after the one the home node
    /// holds, and register it there with the account's current devices. Returns null on success or
    /// when nothing changed, otherwise a message for the user.
    /// </summary>
    private async Task<string?> RenameRecordAsync(SigningKeyPair master, UserId me, string name)
    {
        // Re-read rather than using a remembered copy: the record published has to carry exactly
        // the devices the node holds now.
        var current = await _connection.LookupAsync(me);
        // A lookup without the user or devices, or with stale devices, stops the rename.
        // Registering an outdated device list would replace what the node holds.
        if (current.Lookup is not { User: { } user, Devices: { } devices } || current.StaleDevices)
            return "Couldn't read your account from your home node. Try again in a moment.";

        // Nothing to say when the name is already what it's being changed to.
        if (user.DisplayName == name) return null;

        var now = _time.GetUtcNow();
        var record = UserRecord.Create(master, name, user.HomeNodes,
            sequence: Math.Max(user.Sequence + 1, (ulong)now.ToUnixTimeMilliseconds()), issuedAt: now);
        var reply = await _connection.RegisterAsync(record, devices);
        return reply.Ok ? null : reply.Message;
    }

    /// <summary>
    /// Publish a profile <b>for this node</b>: its name, description and picture. Returns null on
    /// success, otherwise a message for the user.
    /// </summary>
    public async Task<string?> SaveNodeAsync(string name, string description, byte[]? picture, bool removePicture)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(description);
        // A node profile can only be saved for the node this connection is on.
        if (_connection.Node?.Id is not { } node) return "Not connected to a node.";

        // Read back from the node, so a kept picture is the one it actually holds.
        var current = (await _connection.GetProfilesAsync([], [node])).Nodes is [var found, ..] ? found
            : null;

        var item = removePicture ? null : picture is not null ? PictureRef.For(picture) : current?.Picture;

        if (picture is not null)
        {
            var stored = await _connection.PutPictureAsync(picture);
            if (!stored.Ok) return stored.Message;
        }

        var result = await _connection.SetNodeProfileAsync(new NodeProfileDraft(name.Trim(), description.Trim(), item));
        if (!result.Ok) return result.Message;

        lock (_lock)
        {
            // The cached entry is dropped and re-asked, since the node builds the published
            // profile from the draft, and this device holds no copy of it.
            _nodes.Remove(node);        // re-ask rather than wait out the cache
            _wantNodes.Add(node);
            // Pictures just stored are shown from the local bytes instead of waiting for a fetch.
            if (picture is not null && item is not null) _pictures[item.Name] = (DataUrl(picture), _time.GetUtcNow());
            ScheduleFlush();
        }
        return null;
    }

    public void Dispose()
    {
        _connection.PresencePushed -= OnPresencePushed;
        _connection.Changed -= OnConnectionChanged;
        _poll.Dispose();
    }

    private UserProfile? Cached(UserId user)
    {
        lock (_lock)
            return _users.TryGetValue(user, out var cached) ? cached.Profile : null;
    }

    private string? PictureUrl(PictureRef picture, PublicKey owner, bool ownerIsNode)
    {
        var name = picture.Name;
        lock (_lock)
        {
            var now = _time.GetUtcNow();
            if (_pictures.TryGetValue(name, out var known))
            {
                // A failed fetch isn't remembered for long — the node it's from is often still starting.
                if (known.Url is not null || now - known.At < RetryPicture) return known.Url;
            }
            // Asking turns into one fetch at a time, the way names do.
            if (_connection.State != ConnectionState.Registered || !_fetchingPictures.Add(name)) return null;
        }
        _ = FetchPictureAsync(picture, owner, ownerIsNode);
        return null;
    }

    private async Task FetchPictureAsync(PictureRef picture, PublicKey owner, bool ownerIsNode)
    {
        byte[]? image = null;
        try { image = await _connection.GetPictureAsync(picture, owner, ownerIsNode); }
        finally
        {
            lock (_lock)
            {
                _fetchingPictures.Remove(picture.Name);
                // Evicts the oldest picture by fetch time, only when this name isn't already held,
                // so a re-fetch doesn't push out another.
                if (_pictures.Count >= MaxPictures && !_pictures.ContainsKey(picture.Name))
                    _pictures.Remove(_pictures.MinBy(p => p.Value.At).Key);
                // A failure is remembered too, as a blank rather than a miss: without it, a person
                // with an unsupported picture on their profile is asked about again on <b>every
                // render</b>.
                _pictures[picture.Name] = (image is null ? null : DataUrl(image), _time.GetUtcNow());
            }
        }
        // A blank never raises Changed. Callers kept showing initials, so nothing on screen
        // differs.
        if (image is not null) Changed?.Invoke();   // only then — a miss asking again changes nothing
    }

    private static string? DataUrl(byte[] image)
    {
        // Which kind it is decides the media type — a room's GIF announces itself as one.
        var format = ProfilePicture.Inspect(image) ?? RoomPicture.Inspect(image);
        // Bytes neither inspector recognises give null, which is stored and treated like a failed
        // fetch.
        return format is null ? null : "data:" + format.MediaType + ";base64," + Convert.ToBase64String(image);
    }

    private void ScheduleFlush()
    {
        // _flushing keeps at most one FlushAsync running. Callers must hold _lock, since the want
        // sets and the flag are read here.
        if (_flushing || (_wantUsers.Count == 0 && _wantNodes.Count == 0 && _wantPresence.Count == 0)
            || _connection.State != ConnectionState.Registered) return;
        // Set under the caller's lock, before the flush starts, so a second caller in the same
        // instant sees it and returns.
        _flushing = true;
        _ = FlushAsync();
    }

    private async Task FlushAsync()
    {
        try
        {
            // Coalesce barrage-time turnover into one fetch.
            await Task.Delay(30);
            // The loop drains the want sets in rounds of up to 200 until a round finds nothing.
            // Requests that arrive while one round is in flight join the next round.
            while (true)
            {
                List<UserId> presence;
                List<UserId> people;
                List<NodeId> nodes;
                lock (_lock)
                {
                    // 200 is the cap on profiles per request, users and nodes together, and on
                    // presence per request.
                    people = [.. _wantUsers.Take(200)];
                    // Users and nodes share one request of 200. With 150 users wanted, at most 50
                    // nodes go with them. Presence has its own 200.
                    nodes = [.. _wantNodes.Take(200 - people.Count)];
                    presence = [.. _wantPresence.Take(200)];
                    people.ForEach(user => _wantUsers.Remove(user));
                    nodes.ForEach(node => _wantNodes.Remove(node));
                    presence.ForEach(who => _wantPresence.Remove(who));
                    // Whatever was taken but can't be sent because the connection isn't registered
                    // goes back into the want sets. OnConnectionChanged schedules them again on
                    // arrival.
                    if (people.Count + nodes.Count + presence.Count == 0 || _connection.State != ConnectionState.Registered)
                    {
                        _wantUsers.UnionWith(people);       // nothing fetched — keep for later
                        _wantNodes.UnionWith(nodes);
                        _wantPresence.UnionWith(presence);
                        return;
                    }
                }

                var changed = false;
                if (people.Count + nodes.Count > 0)
                    changed |= Store(people, nodes, await _connection.GetProfilesAsync(people, nodes));
                if (presence.Count > 0)
                    changed |= StorePresence(await _connection.GetPresenceAsync(presence));
                if (changed) Changed?.Invoke();
                // Only what changed: re-rendering on every refresh would tick visible rosters
                // once a minute for no reason.
            }
        }
        finally { lock (_lock) { _flushing = false; ScheduleFlush(); } }
    }

    /// <summary>
    /// Returns whether any profile moved to a different sequence — rather than just when it was
    /// last asked about, which is all a refresh of something already held can move: re-rendering
    /// every visible roster on every one of them is how a quiet page ticks for no reason.
    /// </summary>
    private bool Store(List<UserId> users, List<NodeId> nodes, Found found)
    {
        var now = _time.GetUtcNow();
        var changed = false;

        lock (_lock)
        {
            // ToDictionary throws on a repeated key, so this relies on each id appearing at most
            // once in the reply.
            var foundUsers = found.Users.ToDictionary(p => p.Id);
            foreach (var user in users)
            {
                var profile = foundUsers.GetValueOrDefault(user);
                var held = _users.TryGetValue(user, out var cached) ? cached.Profile : null;

                // A newer answer never loses to an older one or to none — a node that's behind can
                // still be asked, and its answer mustn't overwrite one already in hand.
                if (held is not null && (profile is null || profile.Sequence < held.Sequence)) profile = held;
                if (_users.Count >= MaxCached && !_users.ContainsKey(user))
                    _users.Remove(_users.MinBy(u => u.Value.AsOf).Key);
                // A user the node didn't return is cached as null too. Until ProfileTtl passes,
                // Get answers null without asking again.
                _users[user] = (profile, now);
                // A different sequence is what counts as changed; the same one refreshed isn't.
                changed |= held?.Sequence != profile?.Sequence;
            }

            var foundNodes = found.Nodes.ToDictionary(p => p.Id);
            foreach (var node in nodes)
            {
                var profile = foundNodes.GetValueOrDefault(node);
                var held = _nodes.TryGetValue(node, out var cached) ? cached.Profile : null;
                if (_nodes.Count >= MaxCached && !_nodes.ContainsKey(node))
                    _nodes.Remove(_nodes.MinBy(n => n.Value.AsOf).Key);
                // Unlike users, a node's answer replaces what was held outright, even when the
                // answer is null or carries an older sequence.
                _nodes[node] = (profile, now);
                changed |= held?.Sequence != profile?.Sequence;
            }
        }
        return changed;
    }

    private bool StorePresence(IReadOnlyList<KeyValuePair<UserId, Availability>> entries)
    {
        var now = _time.GetUtcNow();
        var changed = false;
        lock (_lock)
        {
            foreach (var (user, state) in entries)
            {
                // Cast to nullable so a first answer counts as a change from unknown.
                var held = _presence.TryGetValue(user, out var cached) ? (Availability?)cached.State : null;
                if (_presence.Count >= MaxCached && !_presence.ContainsKey(user))
                    _presence.Remove(_presence.MinBy(p => p.Value.At).Key);
                _presence[user] = (state, now);
                // Only a different state raises Changed. The timestamp is refreshed either way.
                changed |= held != state;        // only when it shows — see Store above
            }
        }
        return changed;
    }

    /// <summary>
    /// Presence pushed by the home node; announced only when something shown changed.
    /// </summary>
    private void OnPresencePushed(IReadOnlyList<KeyValuePair<UserId, Availability>> entries)
    {
        if (StorePresence(entries)) Changed?.Invoke();
    }

    /// <summary>
    /// Renew presence for everyone still being watched — and forget about anyone who hasn't been
    /// asked about recently, so they don't go on being polled.
    /// </summary>
    private async Task PollPresenceAsync()
    {
        // Skipped entirely while not registered, including the interest cleanup, so watches don't
        // expire during an outage.
        if (_connection.State != ConnectionState.Registered) return;
        var now = _time.GetUtcNow();
        List<UserId> people;
        lock (_lock)
        {
            // Watches unasked for Interest, two minutes, are dropped here, so they stop being
            // polled. Their cached presence stays until evicted.
            var stale = _interest.Where(pair => now - pair.Value >= Interest).Select(pair => pair.Key);
            foreach (var user in stale.ToList()) _interest.Remove(user);
            people = [.. _interest.Keys];           // still wanted — renewal is their whole point
        }
        // Sent one request at a time, 200 people apiece, so the responses don't queue behind
        // each other.
        var changed = false;
        // Batches are awaited one after another. A single Changed is raised at the end, and only
        // if some state differed.
        foreach (var batch in people.Chunk(200))
            changed |= StorePresence(await _connection.GetPresenceAsync(batch));
        if (changed) Changed?.Invoke();
    }
    private void OnConnectionChanged()
    {
        var state = _connection.State;
        // Acts only on the edge into Registered. Repeated Changed events while already registered,
        // or any other transition, do nothing beyond recording the state.
        var arrived = state == ConnectionState.Registered && _lastState != ConnectionState.Registered;
        _lastState = state;
        if (!arrived) return;

        lock (_lock)
        {
            // A different account on this device starts from nothing: what was cached and chosen
            // belonged to the previous one.
            if (_identity.UserId != _for)
            {
                _for = _identity.UserId;
                _users.Clear(); _nodes.Clear(); _presence.Clear(); _interest.Clear();
                // A local choice is that account's only; it must not outlive the identity that
                // made it.
                MyChoice = PresenceChoice.Online;
            }
            // Everyone still watched is asked about again after a reconnect. Presence heard before
            // the drop may no longer hold.
            _wantPresence.UnionWith(_interest.Keys);
            ScheduleFlush();
        }
        // Runs outside the lock, because it awaits the store and the node.
        _ = AnnounceChoiceAsync();
    }

    /// <summary>
    /// Say this device's chosen presence to its home node once, so a reconnect keeps what it was
    /// rather than sending everyone back to <i>I'm available</i>.
    /// </summary>
    private async Task AnnounceChoiceAsync()
    {
        // The stored choice is one byte. Anything of another length, or above Invisible, is
        // ignored and the current MyChoice stands.
        if (_identity.UserId is { } me && _store is not null
            && await _store.LoadAsync(ChoicePurpose + me) is { Length: 1 } bytes
            && bytes[0] <= (byte)PresenceChoice.Invisible)
            MyChoice = (PresenceChoice)bytes[0];
        // Online is what the node assumes after a connect, so only a different choice needs
        // announcing.
        if (MyChoice != PresenceChoice.Online) await _connection.SetPresenceAsync(MyChoice);
        Changed?.Invoke();
    }

    /// <summary>What <see cref="MyChoice"/> shows as to others: busy, away, offline when invisible,
    /// and online for anything else.</summary>
    private static Availability Effective(PresenceChoice choice) => choice switch
    {
        PresenceChoice.Busy => Availability.Busy,
        PresenceChoice.Invisible => Availability.Offline,
        PresenceChoice.Away => Availability.Away,
        _ => Availability.Online,
    };

}
