/*
 * Converts between 16 to 32 bytes of entropy and BIP-39 English words. Encode treats the entropy
 * followed by the top checksum bits as one bit stream and cuts it into 11-bit word indices.
 * TryDecode reverses this and recomputes the checksum. Its binary search relies on the word list
 * being sorted in ordinal order.
 */
using System.Security.Cryptography;

namespace Jaw.Core.Identity;

/// <summary>
/// BIP-39 word encoding (CORE.md §2.2, §13.3): 16 to 32 bytes of entropy
/// as 12 to 24 words with an ENT/32-bit SHA-256 checksum, MSB first.
/// </summary>
public static class RecoveryPhrase
{
    /// <summary>The words for entropy, with checksum (CORE.md §13.3).</summary>
    public static IReadOnlyList<string> Encode(ReadOnlySpan<byte> entropy)
    {
        // Allowed lengths are 16, 20, 24, 28 and 32 bytes.
        if (entropy.Length is < 16 or > 32 || entropy.Length % 4 != 0)
            throw new ArgumentException(
                "Entropy must be 16-32 bytes, a multiple of 4.", nameof(entropy));
        // For example, 16 bytes give 128 + 4 = 132 bits, which is 12 words; 32 bytes give 256 + 8
        // = 264 bits, which is 24 words.
        var checksumBits = entropy.Length / 4; // ENT/32
        // At most 8 checksum bits are needed, so the first hash byte is enough.
        var checksum = SHA256.HashData(entropy)[0];
        var words = new string[(entropy.Length * 8 + checksumBits) / 11];
        for (var i = 0; i < words.Length; i++)
        {
            var index = 0;
            for (var bit = 0; bit < 11; bit++)
                index = (index << 1) | Bit(entropy, checksum, i * 11 + bit);
            words[i] = Bip39EnglishWords.Words[index];
        }
        return words;
    }

    /// <summary>
    /// Entropy from words, verifying the checksum. False on any failure;
    /// on success <paramref name="entropy"/> should be zeroed after use.
    /// </summary>
    public static bool TryDecode(string phrase, out byte[] entropy)
    {
        ArgumentNullException.ThrowIfNull(phrase);
        entropy = [];
        // Matching ignores case, and any run of whitespace separates words.
        var parts = phrase.ToLowerInvariant()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Only 12, 15, 18, 21 or 24 words pass.
        if (parts.Length is < 12 or > 24 || parts.Length % 3 != 0)
            return false;
        var bits = parts.Length * 11;
        // For example, 12 words give 132 bits: 4 are checksum and 128 are entropy, which is 16
        // bytes.
        var checksumBits = bits / 33; // ENT/32
        var bytes = new byte[(bits - checksumBits) / 8];
        var actual = 0;
        for (var i = 0; i < parts.Length; i++)
        {
            var index = Array.BinarySearch(Bip39EnglishWords.Words, parts[i],
                StringComparer.Ordinal);
            if (index < 0)
                return false;
            for (var bit = 0; bit < 11; bit++)
            {
                var position = i * 11 + bit;
                var value = (index >> (10 - bit)) & 1;
                // The leading bits fill the entropy bytes; the remaining bits build up the
                // checksum.
                if (position < bytes.Length * 8)
                    bytes[position / 8] |= (byte)(value << (7 - position % 8));
                else
                    actual = (actual << 1) | value;
            }
        }
        // The top checksumBits of the first hash byte; with 4 bits, the byte is shifted right by
        // 4.
        var expected = SHA256.HashData(bytes)[0] >> (8 - checksumBits);
        if (actual != expected)
        {
            CryptographicOperations.ZeroMemory(bytes);
            return false;
        }
        entropy = bytes;
        return true;
    }

    /// <summary>
    /// Positions past the entropy read the checksum byte, most significant bit first.
    /// </summary>
    private static int Bit(ReadOnlySpan<byte> entropy, byte checksum, int position)
    {
        if (position >= entropy.Length * 8)
            return (checksum >> (7 - (position - entropy.Length * 8))) & 1;
        return (entropy[position / 8] >> (7 - position % 8)) & 1;
    }
}
