/*
 * Encrypts and decrypts local data with a key derived from a device seed and a purpose string. The
 * constructor runs HKDF-SHA256 over the seed with no salt, using a fixed prefix plus the UTF-8
 * purpose as info, so each purpose gets its own key. Protect and TryUnprotect use
 * ChaCha20-Poly1305 with that key and pass the purpose bytes as associated data. The output wraps
 * a fresh random nonce and the ciphertext in a canonical CBOR array behind a domain string.
 */
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using ChaCha20Poly1305 = Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305;

namespace Jaw.Core.Crypto;

public sealed class LocalDataProtector : IDisposable
{
    private const string Domain = "jaw/local-data/v1";
    private const int NonceLength = 12;
    private readonly byte[] _key;
    private readonly byte[] _purpose;

    public LocalDataProtector(ReadOnlySpan<byte> deviceSeed, string purpose)
    {
        ArgumentException.ThrowIfNullOrEmpty(purpose);
        // Seeds shorter than 32 bytes are refused; longer ones are accepted and passed whole to
        // HKDF.
        if (deviceSeed.Length < 32)
        {
            throw new ArgumentException("The seed must be at least 32 bytes.", nameof(deviceSeed));
        }

        _purpose = System.Text.Encoding.UTF8.GetBytes(purpose);
        var generator = new HkdfBytesGenerator(new Org.BouncyCastle.Crypto.Digests.Sha256Digest());
        var info = "jaw/local-data-key/v1:"u8.ToArray().Concat(_purpose).ToArray();
        generator.Init(new HkdfParameters(deviceSeed.ToArray(), null, info));
        _key = new byte[32];
        generator.GenerateBytes(_key);
    }

    public byte[] Protect(ReadOnlySpan<byte> plaintext)
    {
        // Each call draws a new random 12-byte nonce, which lets one key protect many values. The
        // nonce travels in the envelope beside the ciphertext.
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var cipher = new ChaCha20Poly1305();
        cipher.Init(true, new AeadParameters(new KeyParameter(_key), 128, nonce, _purpose));

        var ciphertext = new byte[cipher.GetOutputSize(plaintext.Length)];
        var written = cipher.ProcessBytes(plaintext, ciphertext);
        cipher.DoFinal(ciphertext.AsSpan(written));

        var writer = new CborWriter(CborConformanceMode.Canonical);
        writer.WriteStartArray(3);
        writer.WriteTextString(Domain);
        writer.WriteByteString(nonce);
        writer.WriteByteString(ciphertext);
        writer.WriteEndArray();
        return writer.Encode();
    }

    public bool TryUnprotect(ReadOnlySpan<byte> protectedData, out byte[] plaintext)
    {
        // Every false return leaves plaintext as an empty array.
        plaintext = [];
        byte[] nonce;
        byte[] ciphertext;
        try
        {
            var reader = new CborReader(protectedData.ToArray(), CborConformanceMode.Canonical);
            reader.ReadStartArray();
            if (reader.ReadTextString() != Domain)
            {
                return false;
            }

            nonce = reader.ReadByteString();
            ciphertext = reader.ReadByteString();
            reader.ReadEndArray();
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException)
        {
            return false;
        }

        if (nonce.Length != NonceLength)
        {
            return false;
        }

        var cipher = new ChaCha20Poly1305();
        cipher.Init(false, new AeadParameters(new KeyParameter(_key), 128, nonce, _purpose));
        try
        {
            var output = new byte[cipher.GetOutputSize(ciphertext.Length)];
            var written = cipher.ProcessBytes(ciphertext, output);
            cipher.DoFinal(output.AsSpan(written));
            plaintext = output;
            return true;
        }
        catch (InvalidCipherTextException)
        {
            // Reached when the tag does not verify, for example for data protected under another
            // purpose or another device seed.
            return false;
        }
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(_key);
}
