using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Records;
using Jaw.Core.Rooms;
using Jaw.Server.Objects;
using Jaw.Server.Storage.History;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Rooms;

/// The delete-signature rule (A.15): one of a room's owners asks to delete items. Two things
/// must hold before a hosting node acts. The requester is, right now, one of the room's
/// owners — proven by
/// room chains they add, naming the owner set as it stood. And the request is signed
/// by a device the trust records say that owner vouches for — one they know. The owner may be
/// naming a different device as the one that mints the purge (its own, or an older one of
/// theirs they no longer use), so this asks the trust records — not the room's (possibly
/// lagging) device chain — which devices the owner manages now.
///
/// Then the hosting node deletes what it can. A request that can't be verified changes
/// nothing.
public sealed partial class RoomPurges
{
    /// How far into the future we'll take a request's claimed moment.
    public static readonly TimeSpan MaxSkew = TimeSpan.FromMinutes(10);

    private readonly ObjectStore objects;
    private readonly RecordDirectory<UserId, DeviceList> directory;
    private readonly RoomOwnerships ownerships;
    private readonly TimeProvider time;
    private readonly ILogger<RoomPurges> logger;

    public RoomPurges(ObjectStore rooms, RecordDirectory<UserId, DeviceList> devices,
        RoomOwnerships ownerships, TimeProvider time, ILogger<RoomPurges> logger) =>
        (this.objects, this.directory, this.ownerships, this.time, this.logger) =
            (rooms, devices, ownerships, time, logger);

    /// <summary>
    /// Refusals come back as a null result with a reason; a success carries an empty reason. Every
    /// check before the purge runs leaves stored items untouched.
    /// </summary>
    public (PurgeResult? Result, string Refused) Apply(RoomPurge purge)
    {
        ArgumentNullException.ThrowIfNull(purge);
        // The item hashes form the signed body: the signature vouches for exactly this list
        // (A.15.3) — no glob to recompute, so a copy can't ride someone else's request.
        if (!purge.Verify())
            return (null, "The request isn't signed correctly for this room.");
        // The signed moment may not lie further in the future than the tolerated skew.
        var issued = purge.IssuedAt;
        // IssuedAt is compared as Unix seconds; a request ten minutes ahead still passes, one a
        // second past that is refused. Old dates are not refused here.
        if (issued > time.GetUtcNow().Add(MaxSkew).ToUnixTimeSeconds())
            return (null, "The request is dated in the future.");
        if (!objects.IsHosted(purge.Room))
            return (null, "This node doesn't host the room.");

        // A room is a closed community: the proof rides with the request, and a proof one
        // already holds is no problem.
        foreach (var record in purge.Proof)
            ownerships.Add(record);
        // Must name the current set: the transitions must reach there.
        if (!ownerships.Owners(purge.Room, purge.Creator).Contains(purge.Requester))
            return (null, "They're no longer one of this room's owners.");
        // Signed by one of the device certificates the requester's trust records hold right
        // now — the same source the authority rule's manager check reads from.
        directory.TryGet(purge.Requester, out var list);
        // A requester with no trust record yields no devices, so the check below refuses rather
        // than throwing.
        var manager = list is null
            ? Enumerable.Empty<DeviceCertificate>()
            : EncryptionTargets.For(purge.Requester, list);
        // Devices are read from the trust records, not the room's device chain, so a device the
        // owner no longer uses but still lists can sign.
        if (!manager.Any(d => d.DeviceKey == purge.Device))
            return (null, "This node doesn't know that device as one of the room owner's.");

        // The composition rule (A.15.3): a history segment is no room state, so the
        // newest two kept snapshots and their run are never deleted; only the rest of the
        // request is carried out.
        var keep = purge;
        if (ownerships.StateKeptAfter(purge.Room) is { } keepAfter)
        {
            // Hex strings give the byte-array hashes value equality; arrays would compare by
            // reference and match nothing.
            var kept = objects.StateItemsAfter(purge.Room, purge.Items, keepAfter)
                .Select(Convert.ToHexString).ToHashSet();
            if (kept is { Count: > 0 })
            {
                // The signature was checked on the full list, so the trimmed copy is only used to
                // delete, never re-verified.
                keep = purge with { Items = [.. purge.Items
                    .Where(i => !kept.Contains(Convert.ToHexString(i)))] };
                // If every asked-for item is protected, nothing is deleted and the caller gets a
                // refusal instead of an empty result.
                if (keep.Items.Count is 0)
                    return (null, "The room's newest two snapshots and everything since the " +
                        "older one are kept.");
            }
        }

        var result = objects.Purge(keep);
        // Hosting is checked again here because the store can report the room as not hosted at
        // purge time.
        if (result is null)
            return (null, "This node doesn't host the room.");
        // The log reports the original asked count, so it can exceed Removed when snapshots were
        // kept.
        if (result.Removed > 0 || result.NewNotes > 0)
            LogPurged(purge.Room, result.Removed, purge.Items.Count);
        return (result, "");
    }

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Room {Room}: an owner had {Removed} item(s) deleted ({Asked} asked)")]
    private partial void LogPurged(SealedObjectId room, long removed, int asked);
}
