using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;

namespace Jaw.Core.Messaging;

/// <summary>
/// What relays hold: a message sealed to a device, readable only by that device's key
/// (design.md §6.4).
/// </summary>
public static class MailboxEnvelope
{
    /// <summary>
    /// Bound into the seal so ciphertext made for this purpose does not open under another info
    /// string.
    /// </summary>
    public const string Info = "jaw/mailbox/v1";

    /// <summary>
    /// Bounds the work spent opening a sealed envelope.
    /// </summary>
    public const int MaxEnvelopeLength = 64 * 1024;

    public static byte[] Seal(DirectMessage message, DeviceCertificate recipientDevice)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(recipientDevice);
        // Passing the recipient device key as associated data binds the envelope to that device;
        // opening with another device's key fails.
        return SealedBox.Seal(
            recipientDevice.EncryptionKey, message.Encode(), Info, recipientDevice.DeviceKey.Bytes);
    }

    /// <summary>
    /// Open with one of our own device keys; true only for an intact sealed message with a
    /// valid device signature. An envelope sealed to another device fails to open.
    /// </summary>
    public static bool TryOpen(
        EncryptionKeyPair ownEncryption, PublicKey ownDeviceKey,
        ReadOnlySpan<byte> envelope, out DirectMessage? message)
    {
        ArgumentNullException.ThrowIfNull(ownEncryption);
        ArgumentNullException.ThrowIfNull(ownDeviceKey);
        message = null;
        // Oversized input is rejected before any decryption work is done.
        if (envelope.Length > MaxEnvelopeLength
            || !SealedBox.TryOpen(
                ownEncryption, envelope, Info, ownDeviceKey.Bytes, out var cleartext))
            return false;

        try
        {
            var decoded = DirectMessage.Decode(cleartext);
            // Decryption only shows the envelope was sealed to us; the sender's signature must
            // still verify before the message is returned.
            if (!decoded.VerifySignature()) return false;
            message = decoded;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
