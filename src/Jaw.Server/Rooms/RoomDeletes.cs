using Jaw.Server.Objects;
using Jaw.Core.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;
using Jaw.Core.Protocol;
using Jaw.Server.Peers;

namespace Jaw.Server.Rooms;

/// <summary>
/// The transport for deleting a room. The object store means taking the room back
/// from the network entirely (so its removal spreads, by the same forwarding a
/// write uses); this carries that decision the rest of the way, out to whoever holds
/// a copy.
/// </summary>
public sealed partial class RoomDeletes
{
    /// <summary>
    /// How far ahead of this node's clock a delete's <see cref="RoomDelete.IssuedAt"/> may lie.
    /// An older delete is still taken: a removed room's hosts remind peers of the removal with the
    /// original signed delete for as long as they keep its tombstone.
    /// </summary>
    public static readonly TimeSpan MaxSkew = TimeSpan.FromMinutes(10);

    private readonly ObjectStore store;
    private readonly RoomOwnerships ownerships;
    private readonly IServiceProvider services;
    private readonly TimeProvider time;
    private readonly ILogger<RoomDeletes> log;

    /// <summary>The sender, taken at call time rather than held: see <see cref="RoomWrites"/> for why.</summary>
    private RoomForwarder Forwarder => services.GetRequiredService<RoomForwarder>();

    public RoomDeletes(ObjectStore store, RoomOwnerships ownerships, IServiceProvider services, TimeProvider time, ILogger<RoomDeletes> logger)
    {
        this.store = store;
        this.ownerships = ownerships;
        this.services = services;
        this.time = time;
        log = logger;
    }

    /// <summary>
    /// Applies a delete that arrived over the network and passes it on to the peers that
    /// held the room: without that, a room would survive on everything the original
    /// deletion never reached. The refusal check is the store's, which is what stops a
    /// peer being able to take objects out of storage over the wire.
    /// </summary>
    public (DeleteOutcome Outcome, string Reason) Apply(RoomDelete delete, NodeId? from = null)
    {
        ArgumentNullException.ThrowIfNull(delete);

        // A delete is refused when dated more than MaxSkew ahead of this node's clock, compared in
        // Unix seconds: at a clock of 1,000,000 the latest accepted IssuedAt is 1,000,600.
        if (delete.IssuedAt > (time.GetUtcNow() + MaxSkew).ToUnixTimeSeconds())
        {
            return (DeleteOutcome.Refused, "The request is dated in the future.");
        }

        // The store alone decides whether the signer may delete, and returns the peers that held
        // the room so the delete can follow them.
        var (outcome, holders) = store.Delete(delete);

        switch (outcome)
        {
            case DeleteOutcome.Deleted:
                // Ownership is forgotten only on a real deletion, so a refused or misrouted delete
                // leaves the room's owners as they were.
                ownerships.Forget(delete.Room);
                // The sending peer is passed along with the holders; it is null when the delete
                // did not arrive from a peer.
                Forwarder.ForwardDelete(delete, holders, from);
                return (outcome, "");
            case DeleteOutcome.Refused:
                // Worth knowing about: either someone signed a delete with a key that isn't
                // the room's, which is the common case, or the genuine owner raced an
                // admission and ended up beneath one. Both show up here.
                LogRefused(delete.Room);
                return (outcome, "Only the room's most senior owner can delete it.");
            case DeleteOutcome.NotHere:
                return (outcome, "This node doesn't host the room.");
            default:
                // Any other outcome goes back without a reason.
                return (outcome, "");
        }
    }

    /// <summary>
    /// Offers a peer's resynchronisation what this node holds of a room it has removed -
    /// nothing, when it holds nothing. The same leg an admission uses: a room a peer took
    /// offline while its removal went round is, on reconnecting, still standing with them,
    /// and this is how what they were missing reaches them.
    /// </summary>
    /// <returns>False when there was no removal to remind of.</returns>
    public bool Remind(SealedObjectId room, PeerSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // A null here means this node holds no removal of the room, so nothing is sent.
        var delete = store.Remind(room);
        if (delete is null)
        {
            return false;
        }

        session.Send(new Frame(FrameType.RoomDeleteForward, 0, delete.Encode()));
        return true;
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Refused a delete for room {Room}: not signed by its most senior owner")]
    private partial void LogRefused(SealedObjectId room);
}
