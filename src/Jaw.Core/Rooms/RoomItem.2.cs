/*
 * Defines fixed numeric codes, stored as uint, for room-item kinds and epoch kinds.
 */
namespace Jaw.Core.Rooms;

/// <summary>Room-item types.</summary>
public enum RoomItemType : uint
{
    Encrypted = 1,
    KeyRequest = 2,
    EncryptedState = 3,
    TimedEncrypted = 4,
    TimedEncryptedState = 5
}

/// <summary>Epoch discriminator.</summary>
public enum EpochKind : uint
{
    /// <summary>
    /// Zero is the default value, so an unset EpochKind reads as Messages.
    /// </summary>
    Messages = 0,
    State = 1
}
