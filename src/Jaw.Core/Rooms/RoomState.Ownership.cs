using System;
using System.Collections.Generic;
using System.Linq;
using Jaw.Core.Encoding;
using Jaw.Core.Identity;
using Jaw.Core.Links;
using Jaw.Core.Worktrees;

namespace Jaw.Core.Rooms;

/// <summary>
/// One room.
/// Events are verified as they are applied, and anything that is not permitted is ignored as a whole.
/// </summary>
public sealed partial class RoomState
{
    /// <summary>Is the event one this room lets through?</summary>
    private bool Allows(RoomEvent e)
    {
        // Direct and personal rooms have their own rules, and none of the shared-room checks below
        // apply to them.
        if (Kind == RoomKind.Direct)
        {
            return AllowsDirect(e);
        }
        if (Kind == RoomKind.Personal)
        {
            return AllowsPersonal(e);
        }
        var author = e.Author;
        // Membership is looked up once and reused by the cases that only need the author to be in
        // the room.
        var member = _members.ContainsKey(author);
        return e.Kind switch
        {
            RoomEventKind.SealedCopies => false,
            RoomEventKind.Delivery => member,
            RoomEventKind.Message => _channels.Any(c => c.Id == e.Channel)
                && e.Text.Length > 0
                && Has(author, RoomPermissions.SendMessages | RoomPermissions.ViewChannel, e.Channel),
            RoomEventKind.Relay => _channels.Any(c => c.Id == e.Channel)
                && Has(author, RoomPermissions.SendMessages | RoomPermissions.ViewChannel, e.Channel),
            RoomEventKind.Join => !member && !_banned.Contains(author)
                && (Visibility == RoomVisibility.Public || _invited.Contains(author)),
            RoomEventKind.Invite => Has(author, RoomPermissions.Invite)
                && e.Target is { } target && !_members.ContainsKey(target) && !_banned.Contains(target),
            RoomEventKind.InviteKey => Has(author, RoomPermissions.Invite)
                && e.Target is { } target && !_members.ContainsKey(target) && !_banned.Contains(target)
                && (_keyMembers.ContainsKey(target) || _keyMembers.Count < MaxKeyMembers),
            // A reaction or a note goes on a message its author can read and write in.
            RoomEventKind.Reaction or RoomEventKind.Annotation => member
                && Message(e.TargetEvent) is { } reacted
                && Has(author, RoomPermissions.SendMessages | RoomPermissions.ViewChannel, reacted.Channel),
            // Asking to come in is for someone outside, and not barred.
            RoomEventKind.EntryRequest => !member && !_banned.Contains(author),
            // Letting a bot in is role management: the approval names the bot.
            RoomEventKind.BotApproved => member && Has(author, RoomPermissions.ManageRoles) && e.Target is not null,
            RoomEventKind.Edit => member
                && Message(e.TargetEvent) is { } edited && edited.Author == author && e.Text.Length > 0
                && edited.Event.Kind is RoomEventKind.Message or RoomEventKind.ComponentMessage or RoomEventKind.FileMessage
                && Has(author, RoomPermissions.EditOwnMessages | RoomPermissions.ViewChannel, edited.Channel),
            RoomEventKind.LinkPreview => member
                && Message(e.TargetEvent) is { } previewed && previewed.Author == author
                && previewed.Event.Kind is RoomEventKind.Message or RoomEventKind.ComponentMessage or RoomEventKind.FileMessage
                && LinkPreview.AllAppearIn(e.Links, previewed.Text)
                && Has(author, RoomPermissions.SendMessages | RoomPermissions.ViewChannel, previewed.Channel),
            RoomEventKind.Command => _channels.Any(c => c.Id == e.Channel)
                && Has(author, RoomPermissions.SendMessages | RoomPermissions.ViewChannel, e.Channel)
                && e.Target is { } target && target != author && _members.ContainsKey(target),
            RoomEventKind.FileMessage => _channels.Any(c => c.Id == e.Channel)
                && e.Files.Count > 0
                && Has(author, RoomPermissions.SendMessages | RoomPermissions.ViewChannel, e.Channel),
            RoomEventKind.ComponentMessage => _channels.Any(c => c.Id == e.Channel)
                && (e.Text.Length > 0 || e.Components.Count > 0)
                && Has(author, RoomPermissions.SendMessages | RoomPermissions.ViewChannel, e.Channel),
            RoomEventKind.Interaction => member
                && InteractionTarget(e) is { } interaction
                && Has(author, RoomPermissions.ViewChannel, interaction.Item1.Channel),
            RoomEventKind.Delete => member
                && Message(e.TargetEvent) is { } deleted
                && (deleted.Author == author
                    ? Has(author, RoomPermissions.DeleteOwnMessages | RoomPermissions.ViewChannel, deleted.Channel)
                    : Has(author, RoomPermissions.ManageMessages | RoomPermissions.ViewChannel, deleted.Channel)
                        && Outranks(author, deleted.Author)),
            RoomEventKind.Ban => Has(author, RoomPermissions.Ban)
                && e.Target is { } target && target != author && !_banned.Contains(target)
                && Outranks(author, target),
            RoomEventKind.Unban => Has(author, RoomPermissions.Ban)
                && e.Target is { } target && _banned.Contains(target),
            RoomEventKind.Leave => member,
            RoomEventKind.Kick => Has(author, RoomPermissions.Kick)
                && e.Target is { } target
                && (_invited.Contains(target) || _members.ContainsKey(target) && Outranks(author, target)),
            RoomEventKind.AssignRoles => AllowsAssign(e),
            RoomEventKind.UpsertRole => AllowsUpsert(e),
            RoomEventKind.DeleteRole => Has(author, RoomPermissions.ManageRoles)
                && e.RoleId != "everyone"
                && _roles.TryGetValue(e.RoleId, out var role) && role.Position < RoleCeiling(author),
            RoomEventKind.SetChannelPermissions => ManagesChannelPermissions(author, e.Channel)
                && _roles.TryGetValue(e.RoleId, out var role)
                && (role.Id == "everyone" || role.Position < RoleCeiling(author))
                && (e.Allow & e.Deny) == 0
                && (e.Allow & ~PermissionsOf(author, e.Channel)) == 0,
            RoomEventKind.SetUserPermissions => AllowsUserPermissions(e),
            RoomEventKind.Ownership => AllowsOwnership(e),
            RoomEventKind.Update => Has(author, RoomPermissions.ManageRoom),
            RoomEventKind.SetPicture => Has(author, RoomPermissions.ManageRoom),
            RoomEventKind.PinMessage => AllowsPin(e),
            RoomEventKind.ControlKey => Has(author, RoomPermissions.Kick)
                && e.Target is { } target && _members.ContainsKey(target) && Has(target, RoomPermissions.Kick)
                && (target == author || Outranks(author, target))
                && (_controlKeys.ContainsKey(target) || _controlKeys.Keys.Count(u => Has(u, RoomPermissions.Kick)) < MaxControlKeys),
            RoomEventKind.CreateChannel => MayCreateChannel(e),
            RoomEventKind.AddChannel => e.ChannelKind is ChannelKind.Voice or ChannelKind.Worktree && MayCreateChannel(e)
                || e.ChannelKind == ChannelKind.App && MayCreateChannel(e) && Has(author, RoomPermissions.ManageApps),
            RoomEventKind.WorktreeChange => MayChangeWorktree(author, e.Channel, e.Change),
            RoomEventKind.TextEdit or RoomEventKind.TextSplit => MayEditText(author, e.Channel, e.FileItem, e.TargetEvent),
            RoomEventKind.WorktreeSnapshot => AllowsWorktreeSnapshot(e),
            RoomEventKind.SnapshotCheck => AllowsSnapshotCheck(e),
            RoomEventKind.VersionLabel => _worktrees.GetValueOrDefault(e.Channel) is { } tree
                && CanView(author, e.Channel)
                && tree.AcceptsLabel(e.FileItem,
                    Has(author, RoomPermissions.EditFiles, e.Channel), Has(author, RoomPermissions.ManageFiles, e.Channel)),
            RoomEventKind.UpdateChannel => _channels.Any(c => c.Id == e.Channel)
                && e.Name.Length > 0
                && Has(author, RoomPermissions.ManageChannel, e.Channel),
            RoomEventKind.DeleteChannel => Kind == RoomKind.MultiChannel
                && Has(author, RoomPermissions.ManageChannels)
                && e.Channel != "main"
                && _channels.Any(c => c.Id == e.Channel),
            _ => false,
        };
    }

    private bool AllowsPin(RoomEvent e)
    {
        // Only text channels take pins. Asking for the pin state the message already has is
        // refused, so pinning twice or unpinning an unpinned message does nothing.
        if (Channel(e.Channel) is not { Kind: ChannelKind.Text } c
            || !Has(e.Author, RoomPermissions.ManageMessages | RoomPermissions.ViewChannel, e.Channel)
            || IsPinned(e.Channel, e.TargetEvent) == e.Pinned)
        {
            return false;
        }
        // Unpinning needs no room. Pinning needs the channel under its cap, and a channel with no
        // pin list yet counts as empty.
        return !e.Pinned || _pins.GetValueOrDefault(e.Channel) is not { Count: >= MaxPinsPerChannel };
    }

    /// <summary>
    /// Channels are made by those who manage them, in multi-channel rooms only.
    /// The id is how everyone reaches it, so it cannot be taken twice, nor reused once deleted.
    /// </summary>
    private bool MayCreateChannel(RoomEvent e) =>
        Has(e.Author, RoomPermissions.ManageChannels)
            && Kind == RoomKind.MultiChannel
            && e.Channel.Length > 0
            && _channels.Count < RoomEvent.MaxChannels
            && _channels.All(c => c.Id != e.Channel)
            && !_deletedChannels.Contains(e.Channel);

    /// <summary>
    /// Would <paramref name="user"/>'s text edit of <paramref name="item"/> be applied?
    /// The same test <see cref="Allows"/> applies, lifted so a person can ask before sending.
    /// </summary>
    public bool MayEditText(UserId user, string channel, byte[] item, byte[] generation)
    {
        // A null user or change throws rather than returning false.
        ArgumentNullException.ThrowIfNull(user);
        if (_worktrees.GetValueOrDefault(channel) is not { } tree)
        {
            return false;
        }
        // Permissions are taken for this channel, so channel overrides decide what the worktree
        // accepts.
        var perms = PermissionsOf(user, channel);
        return perms.HasFlag(RoomPermissions.ViewChannel)
            && tree.AcceptsTextEdit(item, generation,
                perms.HasFlag(RoomPermissions.EditFiles), perms.HasFlag(RoomPermissions.ManageFiles));
    }

    /// <summary>
    /// Would <paramref name="user"/>'s change be applied? The same test <see cref="Allows"/> applies,
    /// lifted so a person can ask before sending — and against the same state it is judged in.
    /// </summary>
    public bool MayChangeWorktree(UserId user, string channel, WorktreeChange change)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(change);
        if (_worktrees.GetValueOrDefault(channel) is not { } tree)
        {
            return false;
        }
        var perms = PermissionsOf(user, channel);
        return perms.HasFlag(RoomPermissions.ViewChannel)
            && tree.Accepts(change,
                perms.HasFlag(RoomPermissions.EditFiles), perms.HasFlag(RoomPermissions.DeleteFiles),
                perms.HasFlag(RoomPermissions.ManageFiles));
    }

    private bool AllowsAssign(RoomEvent e)
    {
        var author = e.Author;
        // An author may change their own roles without outranking anyone. Anyone else's roles need
        // strict outranking.
        if (!Has(author, RoomPermissions.ManageRoles)
            || e.Target is not { } target
            || !_members.TryGetValue(target, out var current)
            || target != author
                && !Outranks(author, target))
        {
            return false;
        }
        // Role ids compare by ordinal. A duplicate shrinks the set below the list's count, which
        // is how repeats are caught.
        var wanted = e.Roles.ToHashSet(StringComparer.Ordinal);
        // Unknown roles and repeats are refused all together rather than applying some.
        if (wanted.Count != e.Roles.Count || wanted.Any(id => id == "everyone" || !_roles.ContainsKey(id)))
        {
            return false;
        }
        // What the author may do, and the ceiling below which every role that changes must sit.
        var mine = PermissionsOf(author);
        var rank = RoleCeiling(author);
        // This is the symmetric difference between the current and wanted roles. With current {a,
        // b} and wanted {b, c}, it gives [c, a].
        var changed = wanted.Except(current).Concat(current.Except(wanted)).ToList();
        // An empty difference is a no-op and is refused. A role no longer defined passes the rank
        // test, so it can still be dropped.
        return changed.Count > 0
            && changed.All(id => !_roles.TryGetValue(id, out var role) || role.Position < rank)
            // Only when something new is being given — removing one never hands over anything.
            && wanted.Except(current).All(id => (_roles[id].Permissions & ~mine) == 0);
    }

    /// <summary>An administrator is someone holding the administrator permission who is not an owner.</summary>
    public bool IsAdmin(UserId user) => !IsOwner(user) && Has(user, RoomPermissions.Administrator);

    /// <summary>Does <paramref name="a"/> rank strictly above <paramref name="t"/>? Two different administrators each outrank the other.</summary>
    public bool Outranks(UserId a, UserId t) => Rank(a) > Rank(t) || (a != t && IsAdmin(a) && IsAdmin(t));

    /// <summary>The position below which <paramref name="a"/> may manage roles: owners have no ceiling, administrators reach their own rank.</summary>
    public int RoleCeiling(UserId a) => IsOwner(a) ? int.MaxValue
        : IsAdmin(a) ? Rank(a) + 1
        : Rank(a);

    private bool AllowsOwnership(RoomEvent e)
    {
        // The record must be signed by the event's author; what it does is judged apart (AllowsRecord).
        if (OwnershipOf(e) is not { } record || record.Author != e.Author)
        {
            return false;
        }
        return AllowsRecord(record, e.SentAt);
    }

    /// <summary>
    /// Would this record be applied? Whether its author is an owner is judged from the owners replayed so far
    /// when replaying, else from the room as it is; then whatever the record says in relation to what is already there.
    /// </summary>
    private bool AllowsRecord(RoomOwnershipRecord record, long sentAt, bool replay = false)
    {
        var author = record.Author;
        // While replaying, owners are judged from the set the earlier records built, not from the
        // room as it is now. Otherwise a record could be allowed because of something that
        // happened after it.
        var owner = replay ? _ownerSet.Contains(author) : IsOwner(author);
        // The removal an Enact or a Cancel refers to.
        var removal = record.Ref.Length > 0
            ? _ownerRemovals.GetValueOrDefault(Convert.ToHexString(record.Ref))
            : null;
        // Each change is judged only against state already applied. So the order of records
        // decides the outcome: a Remove must come before the Enact or Cancel that refers to it.
        return record.Change switch
        {
            OwnershipChange.Grant => owner && (replay || _members.ContainsKey(record.Target))
                && !_ownerSet.Contains(record.Target) && _ownerSet.Count < MaxControlKeys
                // A removed owner comes back only by a return that refers to their removal.
                && (RoomOwnershipLog.IsReturn(record) ? MayBringBack(author, record.Target, record.Ref)
                    : !_removedOwners.ContainsKey(record.Target)),
            // One pending removal per author and target.
            OwnershipChange.Remove => owner && _ownerSet.Contains(record.Target)
                && !_ownerRemovals.Values.Any(r => r is { Enacted: false, Cancelled: false }  && r.Record.Author == author
                    && r.Record.Target == record.Target),
            // A removal takes effect once the wait since it was sent has passed, while its author and target are still owners,
            // and only if the target has not come back since it was made.
            OwnershipChange.Enact => owner && removal is { Enacted: false, Cancelled: false }  && removal is var r
                && _ownerSet.Contains(r.Record.Author) && _ownerSet.Contains(r.Record.Target)
                && (!_returned.TryGetValue(r.Record.Target, out var back) || r.Record.At >= back.Since)
                && sentAt - r.SentAt >= (long)RoomOwnershipLog.RemovalWait.TotalMilliseconds,
            // Cancelled by someone senior to the removal's author who is an owner or is the one it names.
            OwnershipChange.Cancel => removal is { Cancelled: false } && removal is var x
                && Senior(author, x.Record.Author) && (owner || author == x.Record.Target),
            // The last owner never steps down: a shared room always has an owner.
            OwnershipChange.StepDown => owner && _ownerSet.Count > 1,
            _ => false,
        };
    }

    /// <summary>
    /// The record that removed a user is kept after a cancel, but it is reported only while they
    /// still count as removed. An owner restored by a cancel therefore cannot also be brought back
    /// by a return.
    /// </summary>
    public RoomOwnershipRecord? RemovedBy(UserId user) => _removedOwners.ContainsKey(user)
        ? _removedBy.GetValueOrDefault(user)
        : null;

    /// <summary>
    /// Is <paramref name="author"/> allowed to bring <paramref name="user"/> back by <paramref name="reference"/>?
    /// The reference must be the record that removed them; after a step-down anyone may, otherwise only
    /// that record's author or someone senior to them.
    /// </summary>
    public bool MayBringBack(UserId author, UserId user, byte[] reference)
    {
        // Ids are compared by byte contents. A reference of a different length never matches.
        return RemovedBy(user) is { } r && r.Id.AsSpan().SequenceEqual(reference)
                && (r.Change == OwnershipChange.StepDown || author == r.Author || Senior(author, r.Author));
    }

    /// <summary>
    /// The grants by <paramref name="author"/> that still count.
    /// </summary>
    public IReadOnlyList<RoomOwnershipRecord> GrantsThatCount(UserId author) =>
        [.. _grants.Where(g => g.Author == author && RoomOwnershipLog.Counts(g, _removedOwners, _returned))];

    public bool Senior(UserId a, UserId b)
    {
        // Seniority is read once, because the property may rebuild its cached list.
        var rank = Seniority;
        var (ia, ib) = (rank.IndexOf(a), rank.IndexOf(b));
        // The author must be in the seniority list. A ranked author is senior to anyone unranked,
        // and among ranked users the earlier index wins. With seniority [creator, x],
        // Senior(creator, x) and Senior(x, y) are true for an unranked y, and Senior(y, x) is
        // false.
        return ia >= 0 && (ib < 0 || ia < ib);
    }

    /// <summary>
    /// The owners in order of seniority, from the creator on, as the grants give it;
    /// kept until the grants change.
    /// </summary>
    public List<UserId> Seniority => _seniority ??= [.. RoomOwnershipLog.Seniority(Creator, _grants)];

    /// <summary>What the room is about to do, and when it does it — counted from the author saying so, not from when anyone happens to hear.</summary>
    public IReadOnlyList<(RoomOwnershipRecord Record, DateTimeOffset Applies)> PendingRemovals =>
        [.. _ownerRemovals.Values.Where(r => !r.Enacted && !r.Cancelled)
            .Select(r => (r.Record, DateTimeOffset.FromUnixTimeMilliseconds(r.SentAt) + RoomOwnershipLog.RemovalWait))];

    /// <summary>
    /// The hex key matches how removals are stored, so any byte array with the same contents finds
    /// the entry.
    /// </summary>
    public RemovalEntry? Removal(byte[] id) => _ownerRemovals.GetValueOrDefault(Convert.ToHexString(id));

    private void ApplyOwnership(RoomEvent e, RoomOwnershipRecord record)
    {
        // The owners must be copied before applying, because ApplyRecord rebuilds _ownerSet in
        // place. Comparing afterwards also catches owners who lose their place only because the
        // removed owner's grants stop counting.
        HashSet<UserId> before = [.. _ownerSet];
        ApplyRecord(record, e.SentAt);
        // Whoever was an owner before and is not now has been removed.
        if (before.Except(_ownerSet).ToList() is [_, ..] gone)
        {
            // Everyone who lost ownership through this one record is passed on together.
            Removed(e, gone);
        }
    }

    /// <summary>
    /// Rebuilds ownership from the published records, applying each only if it would have been allowed
    /// against what the records before it decided.
    /// </summary>
    private void ReplayOwnership(IEnumerable<RoomOwnershipRecord> records)
    {
        // Replay starts from empty state, so records already applied earlier cannot count twice or
        // make later records look allowed.
        _ownershipRecords.Clear();
        _grants.Clear(); _ownerRemovals.Clear(); _removedOwners.Clear(); _removedBy.Clear(); _returned.Clear();
        _seniority = null;
        // The owners are recomputed with no grants, so the first record is judged against what the
        // creator alone reaches.
        RecomputeOwners();
        // Snapshot records are skipped and never judged or applied.
        foreach (var record in records.Where(r => r.Change != OwnershipChange.Snapshot))
        {
            // A record's own timestamp stands in for the time it was sent. The removal wait is
            // then measured the same way on every replay.
            if (AllowsRecord(record, record.At, replay: true))
            {
                _ownershipRecords.Add(record);
                // Only accepted records are kept, so _ownershipRecords is always a sequence that
                // replays to the same owners.
                ApplyRecord(record, record.At);
            }
        }
    }

    /// <summary>
    /// Applies a record that has been allowed, then works out the owners again.
    /// </summary>
    private void ApplyRecord(RoomOwnershipRecord record, long sentAt)
    {
        switch (record.Change)
        {
            case OwnershipChange.Grant:
                // A return only moves someone who is still counted as removed. The comeback keeps
                // what was taken and when they came back. An Enact of a removal made before that
                // point is then refused.
                if (RoomOwnershipLog.IsReturn(record) && _removedOwners.Remove(record.Target, out var taken))
                {
                    _returned[record.Target] = new RoomOwnershipLog.Comeback(taken, record.At);
                }
                _grants.Add(record);
                // The seniority cache is cleared whenever grants change; it is rebuilt on the next
                // read.
                _seniority = null;
                break;
            case OwnershipChange.Remove:
                // Entries are keyed by the hex of the id, so lookups compare byte contents rather
                // than array references.
                _ownerRemovals[Convert.ToHexString(record.Id)] = new RemovalEntry(record, sentAt);
                break;
            case OwnershipChange.Enact:
                {
                    // The indexer throws if the key is absent. It is reached only after
                    // AllowsRecord found this entry through the same hex key.
                    var entry = _ownerRemovals[Convert.ToHexString(record.Ref)];
                    _ownerRemovals[Convert.ToHexString(record.Ref)] = entry with { Enacted = true };
                    _removedOwners[entry.Record.Target] = [.. entry.Record.Keep.Select(Convert.ToHexString)];
                    _removedBy[entry.Record.Target] = entry.Record;
                    break;
                }
            case OwnershipChange.Cancel:
                {
                    var entry = _ownerRemovals[Convert.ToHexString(record.Ref)];
                    _ownerRemovals[Convert.ToHexString(record.Ref)] = entry with { Cancelled = true };
                    // Cancelling an enacted removal brings the target back into the count. A
                    // cancel before enactment only stops the Enact, which then finds the entry
                    // cancelled.
                    if (entry.Enacted)
                    {
                        _removedOwners.Remove(entry.Record.Target); // no longer counted as removed.
                    }
                    break;
                }
            case OwnershipChange.StepDown:
                // Stepping down removes the author, keeping the grants the record names.
                _removedOwners[record.Author] = [.. record.Keep.Select(Convert.ToHexString)];
                // The record is kept so a later return can be checked against its id. Anyone may
                // bring back an owner who stepped down.
                _removedBy[record.Author] = record;
                break;
        }
        // Owners are recomputed after every change kind, because a single record can change who is
        // reachable through grants.
        RecomputeOwners();
    }

    /// <summary>Who counts as an owner now, from the grants as they stand.</summary>
    private void RecomputeOwners()
    {
        // Owners are those the creator reaches through grants, given who is removed and who has
        // come back.
        var reachable = RoomOwnershipLog.Reachable(Creator, _grants, _removedOwners, _returned);
        _ownerSet.Clear();
        _ownerSet.UnionWith(reachable);
    }

    private RoomOwnershipRecord? OwnershipOf(RoomEvent e)
    {
        try
        {
            // A record that cannot be decoded, or one that is for another room or fails its
            // signature check, yields null, and the whole event is then ignored.
            var r = RoomOwnershipRecord.Decode(e.OwnershipRecord);
            return r.Room == Id && r.Verify() ? r : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private bool ManagesChannelPermissions(UserId author, string channel) =>
        _channels.Any(c => c.Id == channel)
            && (Has(author, RoomPermissions.ManageRoles) || Has(author, RoomPermissions.ManageChannelPermissions, channel));
}
