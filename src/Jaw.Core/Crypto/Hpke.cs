/*
 * Turns a KEM shared secret into HPKE base-mode key material and uses it with ChaCha20-Poly1305.
 * KeySchedule hashes an empty PSK id and the caller's info with LabeledExtract, then extracts a
 * secret from the shared secret. From that secret it expands the key, base nonce and exporter
 * secret into a Context, which Seal and Open both take. Every labelled input starts with "HPKE-v1"
 * and a 10-byte suite id naming the KEM, HKDF-SHA256 and ChaCha20-Poly1305. The same KEM id,
 * shared secret and info therefore always give the same Context.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using ChaCha20Poly1305 = Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305;

namespace Jaw.Core.Crypto;

internal static class Hpke
{
    public const ushort KdfHkdfSha256 = 0x0001;
    public const ushort AeadChaCha20Poly1305 = 0x0003;
    public const int KeyLength = 32;
    public const int NonceLength = 12;
    public const int HashLength = 32;
    public const int TagLength = 16;

    private const byte ModeBase = 0x00;

    public static Context KeySchedule(ushort kemId, ReadOnlySpan<byte> sharedSecret, ReadOnlySpan<byte> info)
    {
        var suite = SuiteId(kemId);
        var pskIdHash = LabeledExtract(suite, [], "psk_id_hash", []);
        var infoHash = LabeledExtract(suite, [], "info_hash", info);
        // This buffer is 65 bytes: the mode byte followed by the two 32-byte hashes. It serves as
        // the info for every expansion below.
        Span<byte> keySchedule = stackalloc byte[1 + pskIdHash.Length + infoHash.Length];
        keySchedule[0] = ModeBase;
        pskIdHash.CopyTo(keySchedule.Slice(1, pskIdHash.Length));
        infoHash.CopyTo(keySchedule.Slice(1 + pskIdHash.Length, infoHash.Length));
        var secret = LabeledExtract(suite, sharedSecret, "secret", []);

        try
        {
            return new Context(
                LabeledExpand(suite, secret, "key", keySchedule, KeyLength),
                LabeledExpand(suite, secret, "base_nonce", keySchedule, NonceLength),
                LabeledExpand(suite, secret, "exp", keySchedule, KeyLength));
        }
        finally
        {
            // The extracted secret is needed only for the three expansions, so it is wiped once
            // they have run, even if one of them throws.
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    public static byte[] Seal(Context context, ReadOnlySpan<byte> aad, ReadOnlySpan<byte> plaintext)
    {
        var cipher = new ChaCha20Poly1305();
        cipher.Init(true, new AeadParameters(new KeyParameter(context.Key), TagLength * 8, context.BaseNonce, aad.ToArray()));

        // When encrypting, the output size is the plaintext length plus the 16-byte tag.
        var ciphertext = new byte[cipher.GetOutputSize(plaintext.Length)];
        var written = cipher.ProcessBytes(plaintext, ciphertext);
        cipher.DoFinal(ciphertext.AsSpan(written));
        return ciphertext;
    }

    /// <summary>
    /// A failed tag check, including one caused by a wrong aad or Context, comes out as an
    /// exception from DoFinal rather than as a return value.
    /// </summary>
    public static byte[] Open(Context context, ReadOnlySpan<byte> aad, ReadOnlySpan<byte> ciphertext)
    {
        var cipher = new ChaCha20Poly1305();
        cipher.Init(false, new AeadParameters(new KeyParameter(context.Key), TagLength * 8, context.BaseNonce, aad.ToArray()));

        var plaintext = new byte[cipher.GetOutputSize(ciphertext.Length)];
        var written = cipher.ProcessBytes(ciphertext, plaintext);
        cipher.DoFinal(plaintext.AsSpan(written));
        return plaintext;
    }

    private static byte[] SuiteId(ushort kemId)
    {
        // Layout: the ASCII bytes HPKE, then the KEM id, KDF id 0x0001 and AEAD id 0x0003, each
        // written as a big-endian two-byte value.
        var suite = new byte[10];
        "HPKE"u8.CopyTo(suite);
        BinaryPrimitives.WriteUInt16BigEndian(suite.AsSpan(4), kemId);
        BinaryPrimitives.WriteUInt16BigEndian(suite.AsSpan(6), KdfHkdfSha256);
        BinaryPrimitives.WriteUInt16BigEndian(suite.AsSpan(8), AeadChaCha20Poly1305);
        return suite;
    }

    private static byte[] LabeledExtract(byte[] suiteId, ReadOnlySpan<byte> salt, string label, ReadOnlySpan<byte> ikm)
    {
        var labelled = new List<byte>();
        foreach (var value in "HPKE-v1"u8)
        {
            labelled.Add(value);
        }

        labelled.AddRange(suiteId);
        labelled.AddRange(System.Text.Encoding.ASCII.GetBytes(label));
        foreach (var value in ikm)
        {
            labelled.Add(value);
        }

        var input = labelled.ToArray();
        var mac = new Org.BouncyCastle.Crypto.Macs.HMac(new Sha256Digest());
        // An empty salt becomes 32 zero bytes, the hash length, used as the HMAC key.
        mac.Init(new KeyParameter(salt.Length == 0 ? new byte[HashLength] : salt.ToArray()));
        mac.BlockUpdate(input);
        var output = new byte[mac.GetMacSize()];
        mac.DoFinal(output);
        return output;
    }

    private static byte[] LabeledExpand(byte[] suiteId, byte[] prk, string label, ReadOnlySpan<byte> info, int length)
    {
        var encodedLength = new byte[2];
        // The length is written big-endian in two bytes, so 32 becomes 0x00 0x20 and 12 becomes
        // 0x00 0x0C. The checked cast makes a length above 65535 throw instead of wrapping.
        BinaryPrimitives.WriteUInt16BigEndian(encodedLength, checked((ushort)length));
        var labelled = new List<byte>();
        labelled.AddRange(encodedLength);
        foreach (var value in "HPKE-v1"u8)
        {
            labelled.Add(value);
        }

        labelled.AddRange(suiteId);
        labelled.AddRange(System.Text.Encoding.ASCII.GetBytes(label));
        foreach (var value in info)
        {
            labelled.Add(value);
        }

        var input = labelled.ToArray();
        var expander = new HkdfBytesGenerator(new Sha256Digest());
        // The prk is already an extract output, so HKDF runs only its expand step.
        expander.Init(HkdfParameters.SkipExtractParameters(prk, input));
        var output = new byte[length];
        expander.GenerateBytes(output);
        return output;
    }

    internal sealed record Context(byte[] Key, byte[] BaseNonce, byte[] ExporterSecret);
}
