namespace Jaw.Core.Rooms;

// What a room key delivery carries: key material only, or key
// material together with the room's state bundle.
public enum DeliveryKind : uint
{
    /// <summary>
    /// Values start at 1, so 0 is no delivery kind.
    /// </summary>
    KeyGrant = 1,
    StateBundle = 2
}
