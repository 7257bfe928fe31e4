using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;

namespace Jaw.Core.Voice;

/// <summary>
/// Sealed transport for <see cref="CallSignal"/>s sent from one device directly to another: a signal for a specific
/// device rides a <see cref="SealedBox"/> addressed to that device's own encryption key, so nobody else can read it.
/// </summary>
/// <para>
/// The signal's own signature still authenticates the <i>sender</i>; it is checked only after a successful open.
/// </para>
public static class CallSignalEnvelope
{
    /// <summary>Domain separator for the sealed call-signal payload.</summary>
    public const string Info = "jaw/call-signal/v1";

    /// <summary>Rough sanity cap on the sealed bytes accepted by <see cref="TryOpen"/> (a signal is tiny); rejects a giant input before any parse work.</summary>
    public const int MaxEnvelopeLength = 8192;

    /// <summary>
    /// Seal takes both of the recipient's keys: it encrypts to the device's encryption key and
    /// binds the device's signing key as context, so the recipient must present the same device key
    /// when opening.
    /// </summary>
    public static byte[] Seal(CallSignal signal, DeviceCertificate recipientDevice)
    {
        ArgumentNullException.ThrowIfNull(signal);
        ArgumentNullException.ThrowIfNull(recipientDevice);
        // The recipient's device key bytes act as associated context; opening with a different
        // device key fails even with the matching encryption key.
        return SealedBox.Seal(recipientDevice.EncryptionKey, signal.Encode(), Info, recipientDevice.DeviceKey.Bytes);
    }

    /// <summary>
    /// Opens and verifies an envelope addressed to this device. False: wrong recipient / tampered bytes / malformed
    /// input / an internally invalid signal. The opened plaintext is zeroed once it has been parsed.
    /// </summary>
    public static bool TryOpen(EncryptionKeyPair ownEncryption, PublicKey ownDeviceKey, ReadOnlySpan<byte> envelope, out CallSignal? signal)
    {
        ArgumentNullException.ThrowIfNull(ownEncryption);
        ArgumentNullException.ThrowIfNull(ownDeviceKey);
        signal = null;
        // The length check runs first, so oversized input is rejected without any decryption work.
        if (envelope.Length > MaxEnvelopeLength || !SealedBox.TryOpen(ownEncryption, envelope, Info, ownDeviceKey.Bytes, out var plaintext))
        {
            return false;
        }

        // Decode may throw FormatException on malformed plaintext; that is mapped to false instead
        // of escaping.
        try
        {
            var candidate = CallSignal.Decode(plaintext);
            // A signal that decrypts but fails its own signature check is rejected, and the out
            // value stays null.
            if (!candidate.VerifySignature())
            {
                return false;
            }

            // The out value is set only after decoding and the signature check both succeed.
            signal = candidate;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }
}
