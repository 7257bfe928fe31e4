namespace Jaw.Core.Crypto;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// One-shot sealed messages: HPKE (RFC 9180) base mode from a fresh ephemeral
/// X-Wing encapsulation to a known recipient key.
/// </summary>
/// <remarks>
/// No handshake, no negotiation, no state to lose. Anyone holding the
/// recipient's public key can seal to it.
/// </remarks>
public static class SealedBox
{
    /// <summary>The HPKE KEM identifier this ciphersuite uses.</summary>
    public const ushort XWingKemId = 0x647A;

    /// <summary>
    /// Poly1305 and GCM tags are both 16 bytes; Overhead and the minimum box length depend on it.
    /// </summary>
    private const int AeadTagLength = 16;

    /// <summary>Bytes a sealed box adds on top of its own plaintext.</summary>
    public const int Overhead = XWing.CiphertextLength + AeadTagLength;

    /// <summary>
    /// Seals <paramref name="plaintext"/> to a recipient's X-Wing public key.
    /// </summary>
    /// <param name="recipientPublicKey">The recipient's X-Wing key, 1216 bytes.</param>
    /// <param name="plaintext">What to keep confidential.</param>
    /// <param name="info">
    /// Domain separation, mixed into the key schedule, so ciphertext sealed for
    /// one purpose cannot be opened as another.
    /// </param>
    /// <param name="aad">
    /// Extra bytes authenticated but not encrypted.
    /// </param>
    /// <returns>
    /// The ephemeral X-Wing ciphertext (1120 bytes) followed by the AEAD
    /// output (<paramref name="plaintext"/>.Length + 16 bytes).
    /// </returns>
    public static byte[] Seal(
        ReadOnlySpan<byte> recipientPublicKey,
        ReadOnlySpan<byte> plaintext,
        string info,
        ReadOnlySpan<byte> aad = default)
    {
        // Validated before encapsulating, so a null or empty info throws without spending
        // randomness.
        var infoBytes = InfoBytes(info);
        var (secret, kemCiphertext) = XWing.Encapsulate(recipientPublicKey);
        try
        {
            // The shared secret is the KEM output; info binds the derived key to this purpose, so
            // the same recipient key can serve several purposes.
            var context = Hpke.KeySchedule(XWingKemId, secret, infoBytes);
            var sealed_ = Hpke.Seal(context, aad, plaintext);
            // The derived key is wiped as soon as sealing is done; the secret is wiped in finally
            // even if KeySchedule or Seal throws.
            CryptographicOperations.ZeroMemory(context.Key);
            // Layout is fixed: 1120 bytes of KEM ciphertext, then AEAD output. A 10-byte plaintext
            // yields 1120 + 10 + 16 = 1146 bytes.
            return [.. kemCiphertext, .. sealed_];
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>
    /// Opens a sealed box with the recipient's X-Wing key pair.
    /// </summary>
    /// <remarks>
    /// Returns false rather than throwing when the box is too short or fails
    /// authentication, so a mangled message can be dropped without faulting.
    /// </remarks>
    public static bool TryOpen(
        EncryptionKeyPair recipient,
        ReadOnlySpan<byte> box,
        string info,
        ReadOnlySpan<byte> aad,
        out byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(recipient);
        var infoBytes = InfoBytes(info);

        // The out value is an empty array on every false return, never null.
        plaintext = [];
        // Anything shorter than Overhead cannot hold both the KEM ciphertext and a tag; an empty
        // plaintext gives exactly Overhead bytes, which is accepted.
        if (box.Length < Overhead)
        {
            return false;
        }

        // Only an authentication failure returns false; a malformed key or other exception from
        // here or the key schedule still propagates.
        var secret = XWing.Decapsulate(
            box[..XWing.CiphertextLength], recipient.PrivateKey);
        try
        {
            var context = Hpke.KeySchedule(XWingKemId, secret, infoBytes);
            try
            {
                plaintext = Hpke.Open(context, aad, box[XWing.CiphertextLength..]);
                return true;
            }
            catch (Org.BouncyCastle.Crypto.InvalidCipherTextException)
            {
                return false;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(context.Key);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>
    /// Null or empty info throws ArgumentException in both Seal and TryOpen.
    /// </summary>
    private static byte[] InfoBytes(string info)
    {
        ArgumentException.ThrowIfNullOrEmpty(info);
        return Encoding.UTF8.GetBytes(info);
    }
}
