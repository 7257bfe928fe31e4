namespace Jaw.Core.Rooms;

// What a batch of sealed copies is for, because the same multi-sealed-copies construct is used for
// two unrelated batches.
public enum SealedCopiesPurpose : uint
{
    // Copies for the members of a direct conversation.
    DirectMessage = 1,

    // Copies for the members of a room, one key per recipient.
    RoomDelivery = 2,
}
