namespace Jaw.Core.Objects;

// Distinguishes ordinary sealed items from encrypted state items,
// their deletion-timed and signed timed variants, and headers.
public enum SealedItemType : uint
{
    /// <summary>
    /// Values start at 1; 0 is no type.
    /// </summary>
    Encrypted = 1,
    KeyRequest = 2,
    EncryptedState = 3,
    TimedEncrypted = 4,
    TimedEncryptedState = 5,
    SignedTimedEncrypted = 6,
    SignedTimedEncryptedState = 7,
    Header = 8
}
