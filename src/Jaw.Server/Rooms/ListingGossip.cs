using Jaw.Core.Crypto;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Core.Rooms;
using Jaw.Server.Peers;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Rooms;

/// <summary>
/// Public rooms' signed listings, spread so any node can answer a room search. Filed under the room's id, which is as
/// long as a key, so a summary names each listing by its room id's bytes.
/// </summary>
public sealed class ListingGossip : RecordGossip<SealedObjectId, RoomListing>
{
    /// <summary>How long a listing is kept and passed on after it was issued; an owner's client republishes it each
    /// time it follows the room and whenever the room changes.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(30);

    /// <summary>
    /// Caps each records frame at 128 listings.
    /// </summary>
    public const int MaxPerFrame = 128;

    public ListingGossip(RecordDirectory<SealedObjectId, RoomListing> directory, ILogger<ListingGossip> logger)
        : base(directory, logger)
    {
    }

    protected override FrameType SummaryFrame => FrameType.RoomListingSummary;
    protected override FrameType RecordsFrame => FrameType.RoomListings;
    protected override int MaxRecordsPerFrame => MaxPerFrame;
    protected override PublicKey KeyOf(SealedObjectId id) => new(id.Bytes);
    protected override SealedObjectId IdOf(PublicKey key) => new(key.Bytes);
    protected override byte[] Encode(RoomListing record) => record.Encode();
    protected override RoomListing Decode(ReadOnlyMemory<byte> data) => RoomListing.Decode(data);
}
