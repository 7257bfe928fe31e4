/*
 * Applies accepted room events to the in-memory room state and answers who may view, connect or
 * speak in a channel. Apply wraps ApplyCore: before the mutation it records which users could view
 * which channels and whether the author and target were members; afterwards it updates membership
 * periods, per-channel view-loss lamports and the private-invite boundary. KeyBoundary combines
 * those lamports with the last removal into one value per channel. AllowsUserPermissions and
 * AllowsUpsert judge override and role events against the actor's rank and held permissions.
 * Accept, NoteApplied and NoteMembership keep the accepted-event set, snapshot log and bounded
 * membership periods that IsAccepted, LastSnapshot and WasMember read.
 */
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.NodeApps;
using Jaw.Core.Objects;
using Jaw.Core.Worktrees;

namespace Jaw.Core.Rooms;

/// <summary>
/// The public funnel for a room's event stream: it accepts exactly
/// what is sound and records exactly what happened. No peer can make
/// a room behave inconsistently, because every mutation happens here
/// and every checkable invariant is checked here.
/// </summary>
public sealed partial class RoomState
{
    /// <summary>Whether the author may set this per-user permission override.</summary>
    private bool AllowsUserPermissions(RoomEvent e)
    {
        UserId actor = e.Author, subject = e.Target;
        // The subject must be another current member whom the actor outranks; a null target, a
        // self-target or a non-member is refused.
        if (subject is null || subject == actor || !_members.ContainsKey(subject) ||
            !Outranks(actor, subject))
        {
            return false;
        }

        // An empty channel string means the room-wide slot, which needs ManageRoles; a named
        // channel needs the right to manage that channel's permissions instead.
        bool slot = e.Channel == ""
            ? Has(actor, RoomPermissions.ManageRoles)
            : ManagesChannelPermissions(actor, e.Channel);
        // Allow and deny must not share a bit: Allow 0b0101 with Deny 0b0100 overlaps on 0b0100
        // and is refused.
        if (!slot || (e.Allow & e.Deny) != 0)
        {
            return false;
        }

        // The actor's own permissions are read in the same scope, room-wide when the channel is
        // empty.
        var held = PermissionsOf(actor,
            e.Channel == "" ? null : e.Channel);
        // The actor may only grant bits it holds itself, while denied bits are not limited this
        // way: held 0b0011 and Allow 0b0110 leave 0b0100, so the event fails.
        return (e.Allow & ~held) == 0;
    }

    // A format-1 everyone definition is read with the own-message and
    // view permissions added.
    private static RoomRoleDefinition DefinitionOf(RoomEvent e)
    {
        var definition = e.RoleDefinition;
        if (definition is not null && definition.Id == "everyone" &&
            e.RoleFormat == 1)
        {
            return definition with
            {
                Permissions = definition.Permissions
                    | RoomPermissions.EditOwnMessages
                    | RoomPermissions.DeleteOwnMessages
                    | RoomPermissions.ViewChannel,
            };
        }

        // Other definitions, including everyone definitions of any other format, pass through
        // unchanged; a null definition comes back as null, which AllowsUpsert rejects through its
        // IsValid pattern.
        return e.RoleDefinition!;
    }

    private bool AllowsUpsert(RoomEvent e)
    {
        UserId actor = e.Author;
        // The check runs on the definition after DefinitionOf's widening, so the bits added for
        // format 1 must also pass the permission test below.
        if (!Has(actor, RoomPermissions.ManageRoles) || DefinitionOf(e) is not { IsValid: true } definition)
        {
            return false;
        }

        // Any role except everyone must sit strictly below the actor's ceiling, both where it is
        // now and where it is moved to: with ceiling 5, position 4 passes and 5 fails.
        int ceiling = RoleCeiling(actor);
        var existing = _roles.GetValueOrDefault(definition.Id);
        if (definition.Id != "everyone")
        {
            if (definition.Position >= ceiling || (existing is not null && existing.Position >= ceiling))
            {
                return false;
            }

            if (existing is null && _roles.Count > MaxPinsPerChannel)
            {
                // A cap on definitions beyond the required everyone definition.
                return false;
            }
        }

        // Only bits newly added over the existing role (or over None for a new role) must be held
        // by the actor. For example, existing 0b0011, new 0b0111 and actor holding 0b0001 leave
        // the added bit 0b0100 unheld, so the upsert is refused.
        return ((definition.Permissions & ~(existing?.Permissions ?? RoomPermissions.None)) &
            ~PermissionsOf(actor)) == 0;
    }

    private void Apply(RoomEvent e)
    {
        // Both snapshots are taken before ApplyCore, because afterwards a removed member or a lost
        // view can no longer be seen.
        var viewersBefore = ViewersBefore(e);
        // Author and target, with nulls dropped and duplicates merged, each paired with whether
        // they were a member before the event.
        var consideredMembers = (new[] { e.Author, e.Target }).OfType<UserId>()
            .Distinct()
            .Select(u => (u, was: _members.ContainsKey(u)))
            .ToList();
        ApplyCore(e);

        foreach (var (user, was) in consideredMembers)
        {
            NoteMembership(user, was, e.Lamport);
        }

        // A pair that could view before and cannot now marks a view loss; each channel keeps the
        // highest lamport of such a loss.
        foreach (var (user, channel) in viewersBefore)
        {
            if (!CanView(user, channel))
            {
                _viewLoss[channel] = Math.Max(_viewLoss.GetValueOrDefault(channel), e.Lamport);
            }
        }

        // An invitation to a private room starts a new key boundary.
        if (e.Kind is RoomEventKind.Invite or RoomEventKind.InviteKey && Visibility == RoomVisibility.Private)
        {
            // Visibility is read after ApplyCore, so it is the room's visibility as it stands once
            // this event has applied.
            LastPrivateInviteLamport = e.Lamport;
        }
    }

    /// <summary>
    /// Every (user, channel) view that this event may take away, taken
    /// before the event applies.
    /// </summary>
    private List<(UserId user, string channel)> ViewersBefore(RoomEvent e)
    {
        IEnumerable<UserId> holders;
        // Only users this kind of event can strip of a view are gathered: the leaver, the target,
        // or every holder of the affected role; any other kind yields an empty list.
        switch (e.Kind)
        {
            case RoomEventKind.Leave:
                holders = new[] { e.Author };
                break;
            case RoomEventKind.Kick:
            case RoomEventKind.Ban:
            case RoomEventKind.AssignRoles:
            case RoomEventKind.SetUserPermissions:
                holders = new[] { e.Target! };
                break;
            case RoomEventKind.DeleteRole:
            case RoomEventKind.SetChannelPermissions:
                holders = HoldersOf(e.RoleId);
                break;
            case RoomEventKind.UpsertRole:
                holders = HoldersOf(e.RoleDefinition!.Id);
                break;
            default:
                holders = Array.Empty<UserId>();
                break;
        }
        // A channel-scoped override can only change views in its own channel; every other kind may
        // affect all channels.
        IEnumerable<RoomChannel> affected = e.Kind switch
        {
            RoomEventKind.SetChannelPermissions => _channels.Where(c => c.Id == e.Channel),
            RoomEventKind.SetUserPermissions when e.Channel != "" =>
                _channels.Where(c => c.Id == e.Channel),
            _ => _channels
        };
        // Each (user, channel) pair is kept only if the user can view that channel now, before the
        // event applies.
        return holders.ToList().SelectMany(u => affected, (u, c) => (u, c))
            .Where(a => CanView(a.u, a.c.Id)).Select(a => (a.u, a.c.Id)).ToList();
    }

    /// <summary>
    /// Set by Apply to the lamport of the latest invitation made while the room is private.
    /// </summary>
    public ulong LastPrivateInviteLamport { get; private set; }

    /// <summary>The latest point at which the channel lost a viewer, the room lost a member, or a private invitation was made.</summary>
    public ulong KeyBoundary(string channel) => Math.Max(Math.Max(_viewLoss.GetValueOrDefault(channel), LastRemovalLamport), LastPrivateInviteLamport);

    public bool CanView(UserId user, string channel)
    {
        // A channel missing from the channel list, such as a deleted one, is not viewable whatever
        // the permissions say.
        if (_channels.All(c => c.Id != channel))
        {
            return false;
        }

        return Has(user, RoomPermissions.ViewChannel, channel);
    }

    /// <summary>Whether a channel carries voice and may be joined on one.</summary>
    public bool IsVoice(string channel) =>
        _channels.Any(c => c.Id == channel && c.Kind == ChannelKind.Voice);

    /// <summary>
    /// Connecting needs a voice channel, view access and Connect in that channel; MaySpeak adds
    /// Speak on top, so anyone who may speak may also connect.
    /// </summary>
    public bool MayConnect(UserId user, string channel) =>
        IsVoice(channel) && CanView(user, channel) && Has(user, RoomPermissions.Connect, channel);

    public bool MaySpeak(UserId user, string channel) =>
        MayConnect(user, channel) && Has(user, RoomPermissions.Speak, channel);

    /// <summary>The users who may view a channel — its transport audience.</summary>
    public IEnumerable<UserId> Viewers(string channel) =>
        _members.Keys.Where(u => CanView(u, channel));

    private void ApplyCore(RoomEvent e)
    {
        // The targeted message, member, channel or worktree must already exist, because the
        // dictionary indexers and FindIndex below are used without a lookup check.
        switch (e.Kind)
        {
            case RoomEventKind.Setting:
            {
                // Settings are last-writer-wins by name: the newer event has the later SentAt,
                // with ties broken by the hex form of the event id; an event that does not order
                // after the stored one is ignored.
                if (_settings.TryGetValue(e.Name, out var prior) &&
                    (e.SentAt, Convert.ToHexString(e.Id))
                        .CompareTo((prior.SentAt, Convert.ToHexString(prior.Id))) <= 0)
                {
                    return;
                }

                _settings[e.Name] = e;
                return;
            }
            case RoomEventKind.Message:
            case RoomEventKind.Command:
            case RoomEventKind.ComponentMessage:
            case RoomEventKind.FileMessage:
            // An approval is kept with the room's messages, where who let which bot in is read.
            case RoomEventKind.BotApproved:
                // The index keeps the message's list position, so Edit, LinkPreview and Delete can
                // replace that entry in place.
                _messageIndex[Convert.ToHexString(e.Id)] = _messages.Count;
                _messages.Add(new RoomMessage(e, e.Text, false, false));
                return;
            case RoomEventKind.Interaction:
            {
                // InteractionTarget must return a value here, because .Value on a null result
                // throws.
                var (target, component) = InteractionTarget(e).Value;
                _interactions.Add(new RoomInteraction(e, target.Event, component, e.Text));
                return;
            }
            case RoomEventKind.Edit:
            {
                int index = _messageIndex[Convert.ToHexString(e.TargetEvent)];
                _messages[index] = _messages[index] with { Text = e.Text, Edited = true };
                return;
            }
            case RoomEventKind.LinkPreview:
            {
                int index = _messageIndex[Convert.ToHexString(e.TargetEvent)];
                _messages[index] = _messages[index] with { Links = e.Links };
                return;
            }
            case RoomEventKind.Delete:
            {
                int index = _messageIndex[Convert.ToHexString(e.TargetEvent)];
                _messages[index] = _messages[index] with { Deleted = true };
                return;
            }
            case RoomEventKind.Ban:
                // A ban also cancels a pending invitation; the removal boundary moves only if the
                // target was actually a member.
                _banned.Add(e.Target!);
                _invited.Remove(e.Target!);
                if (_members.Remove(e.Target!))
                {
                    Removed(e, new[] { e.Target! });
                    LastRemovalLamport = e.Lamport;
                }
                return;
            case RoomEventKind.Unban:
                _banned.Remove(e.Target!);
                return;
            case RoomEventKind.Join:
                // An invited joiner counts as a member from the invitation's lamport, anyone else
                // from the join's own lamport; NoteMembership opens the period from this value.
                _since[e.Author] = _invited.Remove(e.Author) && _invitedAt.TryGetValue(e.Author, out var invitedAt)
                    ? invitedAt
                    : e.Lamport;
                // Joining or rejoining always starts with no roles.
                _members[e.Author] = NoRoles;
                return;
            case RoomEventKind.Invite:
                // In a direct room the first invite target becomes the partner, and later invites
                // leave it unchanged.
                if (Kind == RoomKind.Direct && DirectPartner is null)
                {
                    DirectPartner = e.Target;
                }
                _invited.Add(e.Target!);
                _invitedAt[e.Target!] = e.Lamport;
                return;
            case RoomEventKind.InviteKey:
                _invited.Add(e.Target!);
                _invitedAt[e.Target!] = e.Lamport;
                // Besides the invitation, the invitee's member key and name are stored under the
                // invitee.
                _keyMembers[e.Target!] = new KeyMember(e.MemberKey, e.Name);
                return;
            case RoomEventKind.Leave:
                _members.Remove(e.Author);
                Removed(e, new[] { e.Author });
                // Leave moves the removal boundary unconditionally, unlike Ban.
                LastRemovalLamport = e.Lamport;
                return;
            case RoomEventKind.Kick:
                if (_members.Remove(e.Target!))
                {
                    Removed(e, new[] { e.Target! });
                }
                _invited.Remove(e.Target!);
                // Kick moves the removal boundary even when the target was only invited and not a
                // member.
                LastRemovalLamport = e.Lamport;
                return;
            case RoomEventKind.AssignRoles:
            {
                var before = _members[e.Target!];
                var roles = e.Roles.ToHashSet(StringComparer.Ordinal);
                // Removed is reported only when some role is dropped: {a,b} to {a,c} drops b and
                // counts, while {a} to {a,b} does not.
                if (!before.IsSubsetOf(roles))
                {
                    Removed(e, new[] { e.Target! });
                }
                _members[e.Target!] = roles;
                return;
            }
            case RoomEventKind.UpsertRole:
            {
                var definition = DefinitionOf(e);
                // Holders count as losing something when the role loses a permission bit or moves
                // to a lower position.
                if (_roles.TryGetValue(definition.Id, out var existing) &&
                    ((existing.Permissions & ~definition.Permissions) != 0 || definition.Position < existing.Position))
                {
                    Removed(e, HoldersOf(definition.Id));
                }
                _roles[definition.Id] = definition;
                return;
            }
            case RoomEventKind.DeleteRole:
                // Holders are gathered before the role goes; then the id is stripped from every
                // member's role set and all channel overrides for it are dropped.
                Removed(e, HoldersOf(e.RoleId));
                _roles.Remove(e.RoleId);
                foreach (var (user, held) in _members.Where(m => m.Value.Contains(e.RoleId)).ToList())
                {
                    _members[user] = held.Where(id => id != e.RoleId).ToHashSet(StringComparer.Ordinal);
                }
                foreach (var key in _overrides.Keys.Where(k => k.Item2 == e.RoleId).ToList())
                {
                    _overrides.Remove(key);
                }
                return;
            case RoomEventKind.SetChannelPermissions:
            {
                var (allowed, denied) = OverrideFor(e.Channel, e.RoleId);
                // A narrowing is an allowed bit withdrawn or a new denied bit added: old (allow
                // 0b11, deny 0) to (allow 0b01, deny 0b100) narrows both ways.
                if ((allowed & ~e.Allow) != 0 || (e.Deny & ~denied) != 0)
                {
                    Removed(e, HoldersOf(e.RoleId));
                }
                // An all-zero override means the same as none, so the entry is dropped rather than
                // stored.
                if (e.Allow == 0 && e.Deny == 0)
                {
                    _overrides.Remove((e.Channel, e.RoleId));
                    return;
                }
                _overrides[(e.Channel, e.RoleId)] = (e.Allow, e.Deny);
                return;
            }
            case RoomEventKind.Update:
                Name = e.Name;
                Topic = e.Topic;
                Description = e.Description;
                Tags = e.Tags;
                return;
            case RoomEventKind.SetPicture:
                Picture = e.Picture;
                return;
            case RoomEventKind.PinMessage:
            {
                if (!_pins.TryGetValue(e.Channel, out var pins))
                {
                    _pins[e.Channel] = pins = new();
                }
                // Any earlier pin of the same message is removed first, so pinning again moves it
                // to the end with the new author and lamport.
                pins.RemoveAll(p => p.Message.AsSpan().SequenceEqual(e.TargetEvent));
                if (e.Pinned)
                {
                    pins.Add(new RoomPin(e.TargetEvent, e.Author, e.Lamport));
                    return;
                }
                // A channel's pin list is dropped once empty, so only channels with pins keep an
                // entry.
                if (pins.Count == 0)
                {
                    _pins.Remove(e.Channel);
                }
                return;
            }
            case RoomEventKind.ControlKey:
                // When a user without a control key gets one, every other holder lacking Kick
                // loses theirs; replacing an existing holder's key leaves the rest alone.
                if (!_controlKeys.ContainsKey(e.Target!))
                {
                    foreach (var holder in _controlKeys.Keys.Where(u => !Has(u, RoomPermissions.Kick)).ToList())
                    {
                        _controlKeys.Remove(holder);
                    }
                }
                _controlKeys[e.Target!] = e.ControlKey;
                return;
            case RoomEventKind.CreateChannel:
                // CreateChannel always makes a text channel in room session mode and needs no
                // worktree sync, unlike AddChannel.
                _channels.Add(new RoomChannel(e.Channel, e.Name, "", ChannelKind.Text, null, SessionMode.Room));
                return;
            case RoomEventKind.AddChannel:
                _channels.Add(new RoomChannel(e.Channel, e.Name, "", e.ChannelKind, e.AppKey, e.AppMode));
                SyncWorktrees();
                return;
            case RoomEventKind.WorktreeChange:
                _worktrees[e.Channel].Apply(e.Change, e.Author, e.SentAt, e.Id);
                return;
            case RoomEventKind.TextEdit:
            case RoomEventKind.TextSplit:
                _worktrees[e.Channel].ApplyTextEdit(e);
                return;
            case RoomEventKind.VersionLabel:
                _worktrees[e.Channel].ApplyLabel(e);
                return;
            case RoomEventKind.WorktreeSnapshot:
            case RoomEventKind.SnapshotCheck:
                NoteSnapshotEvent(e);
                return;
            case RoomEventKind.SetUserPermissions:
            {
                // Keyed by channel and target user, with an empty channel as the room-wide slot;
                // the narrowing rule matches role overrides but reports only the target.
                var key = (e.Channel, e.Target!);
                var (allowed, denied) = _userOverrides.GetValueOrDefault(key);
                if ((allowed & ~e.Allow) != 0 || (e.Deny & ~denied) != 0)
                {
                    Removed(e, new[] { e.Target! });
                }
                if (e.Allow == 0 && e.Deny == 0)
                {
                    _userOverrides.Remove(key);
                    return;
                }
                _userOverrides[key] = (e.Allow, e.Deny);
                return;
            }
            case RoomEventKind.Ownership:
            {
                var record = OwnershipOf(e);
                _ownershipRecords.Add(record);
                ApplyOwnership(e, record);
                return;
            }
            case RoomEventKind.UpdateChannel:
            {
                int index = _channels.FindIndex(c => c.Id == e.Channel);
                _channels[index] = _channels[index] with { Name = e.Name, Topic = e.Topic };
                return;
            }
            case RoomEventKind.DeleteChannel:
                // Deleting a channel also records its id, drops its pins and worktree, and clears
                // both role and user overrides keyed to it.
                _channels.RemoveAll(c => c.Id == e.Channel);
                _deletedChannels.Add(e.Channel);
                _pins.Remove(e.Channel);
                SyncWorktrees();
                foreach (var key in _overrides.Keys.Where(k => k.Item1 == e.Channel).ToList())
                {
                    _overrides.Remove(key);
                }
                foreach (var key in _userOverrides.Keys.Where(k => k.Item1 == e.Channel).ToList())
                {
                    _userOverrides.Remove(key);
                }
                return;
            default:
                return;
        }
    }

    /// <summary>Keeps exactly one worktree per worktree channel.</summary>
    private void SyncWorktrees()
    {
        // Worktrees whose id is no longer a worktree channel are dropped; TryAdd then gives each
        // worktree channel lacking one a fresh Worktree and leaves existing ones as they are.
        foreach (var stale in _worktrees.Keys
            .Where(id => _channels.All(c => c.Id != id || c.Kind != ChannelKind.Worktree)).ToList())
        {
            _worktrees.Remove(stale);
        }

        foreach (var channel in _channels.Where(c => c.Kind == ChannelKind.Worktree))
        {
            _worktrees.TryAdd(channel.Id, new Worktree());
        }
    }

    /// <summary>
    /// Ids are compared by their hex string, the same key Accept stores.
    /// </summary>
    public bool IsAccepted(byte[] eventId) => _acceptedIds.Contains(Convert.ToHexString(eventId));

    private void Accept(Node n)
    {
        _accepted.Add(n);
        _acceptedIds.Add(n.Hex);
        // The room's Lamport only grows, becoming the highest lamport among accepted events.
        Lamport = Math.Max(Lamport, n.Event.Lamport);
    }

    /// <summary>The snapshots this room has applied, in order.</summary>
    public IReadOnlyList<AppliedSnapshot> AppliedSnapshots => _applied;

    /// <summary>The last snapshot event this room has applied, as
    /// (snapshot id, lamport, author, sent).</summary>
    public (byte[] Id, ulong Lamport, UserId Author, long SentAt)? LastSnapshot =>
        _applied.Count > 0 ? (_applied[^1].Id, _applied[^1].Lamport, _applied[^1].Author, _applied[^1].SentAt) : null;

    private void NoteApplied(RoomEvent first,
        Dictionary<PublicKey, ulong> coverage, IEnumerable<Node> parts)
    {
        // The snapshot is recorded under its first event's id, lamport, author and time, with the
        // coverage map and the hex ids of all its parts.
        _applied.Add(new AppliedSnapshot(first.SnapshotId, first.Lamport, first.Author, first.SentAt,
            coverage, parts.Select(p => p.Hex).ToHashSet(StringComparer.Ordinal)));
    }

    /// <summary>True when this member's history includes the event at
    /// this lamport.</summary>
    public bool WasMember(UserId user, ulong lamport) =>
        _periods.TryGetValue(user, out var periods) &&
        periods.Any(p => p.Item1 <= lamport && (p.Item2 == 0 || lamport <= p.Item2));

    /// <summary>True when this replica adopted a snapshot as its starting point — it carries no history behind that boundary.</summary>
    public bool StartedFromSnapshot { get; private set; }

    /// <summary>Record a member's presence for visibility purposes.
    /// Entry and rejoin open a period; any departure closes it at this
    /// event's lamport. Periods are bounded to MaxPeriods by fusing the
    /// oldest ones.</summary>
    private void NoteMembership(UserId user, bool wasMember, ulong lamport)
    {
        bool isMember = _members.ContainsKey(user);
        // Only changes are recorded; a member who stays, or an outsider who stays out, leaves the
        // periods untouched.
        if (wasMember == isMember)
        {
            return;
        }

        if (!_periods.TryGetValue(user, out var list))
        {
            _periods[user] = list = new();
        }

        if (isMember)
        {
            // The new period starts at _since (the invite lamport for invited joiners) or else at
            // this event's lamport, and stays open with end 0.
            list.Add((_since.GetValueOrDefault(user, lamport), 0UL));
            if (list.Count > MaxPeriods)
            {
                // Fuse the two oldest periods — the oldest to the second's
                // end — bounding state without forgetting any history.
                list[1] = (list[0].Item1, list[1].Item2);
                // If the limit were 2, periods (1,4),(6,9),(12,0) would become (1,9),(12,0).
                list.RemoveAt(0);
            }
            return;
        }

        // Only an open last period is closed; a departure with no open period changes nothing.
        if (list.Count > 0 && list[^1].Item2 == 0)
        {
            list[^1] = (list[^1].Item1, lamport);
        }
    }
}
