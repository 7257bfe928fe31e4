using Jaw.Core.Crypto;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Jaw.Core.Voice;

/// <summary>
/// SFrame (RFC 9605) over the voice bearer, cipher suite AES_128_GCM_SHA256_128.
/// The message rides bare like any other room payload; the SFU never holds
/// key material.
///
/// The nonce is formed from the salt xored with the counter and is not
/// transmitted. The header that does travel is variable-length and keeps
/// KID and CTR minimal.
/// </summary>
public static class SFrame
{
    public const ushort CipherSuite = 0x0004;
    public const int KeyLength = 16;       // 128-bit key
    public const int NonceLength = 12;     // GCM's natural nonce width
    public const int TagLength = 16;
    public const int MaxHeaderLength = 17; // 1 config + 8 + 8
    public const int BaseKeyLength = 32;   // HKDF-SHA256

    /// <summary>A fresh 256-bit base key.</summary>
    public static byte[] NewBaseKey() => RandomNumberGenerator.GetBytes(BaseKeyLength);

    /// <summary>
    /// Derives the per-KID key and salt from a base key and KID: key via
    /// HKDF-Expand with label "SFrame 1.0 Secret key ", salt with
    /// "SFrame 1.0 Secret salt ", both after an extract with a zero salt.
    /// </summary>
    public static (byte[] Key, byte[] Salt) DeriveKeyAndSalt(ulong kid, ReadOnlySpan<byte> baseKey)
    {
        var prk = Extract(baseKey);
        try
        {
            return (Expand(prk, Label("SFrame 1.0 Secret key ", kid), KeyLength),
                    Expand(prk, Label("SFrame 1.0 Secret salt ", kid), NonceLength));
        }
        finally
        {
            // The pseudorandom key is zeroed even if expansion throws.
            CryptographicOperations.ZeroMemory(prk);
        }
    }

    /// <summary>
    /// Config byte: top-bit KID-long flag, KID (or KID length−1) in bits 4-6,
    /// bit 3 CTR-long flag, CTR (or CTR length−1) in bits 0-2. Lengths are minimal.
    /// </summary>
    public static byte[] EncodeHeader(ulong kid, ulong ctr)
    {
        var kidBytes = Minimal(kid);
        var ctrBytes = Minimal(ctr);
        // A value below 8 fits in the config byte and adds no bytes. Example: kid 5 with ctr 300
        // (0x012C) gives config 0x59 and a 3-byte header.
        var header = new byte[1 + (kid < 8 ? 0 : kidBytes.Length) + (ctr < 8 ? 0 : ctrBytes.Length)];
        var config = 0;
        var at = 1;
        if (kid < 8)
        {
            config |= (int)kid << 4;
        }
        else
        {
            // A long KID stores its byte count minus one, so 1 to 8 bytes fit in three bits.
            config |= 0x80 | ((kidBytes.Length - 1) << 4);
            kidBytes.CopyTo(header, at);
            at += kidBytes.Length;
        }

        if (ctr < 8)
        {
            config |= (int)ctr;
        }
        else
        {
            config |= 0x08 | (ctrBytes.Length - 1);
            ctrBytes.CopyTo(header, at);
        }

        header[0] = (byte)config;
        return header;
    }

    /// <summary>
    /// Parses a header off the front. False if the data is empty or the
    /// fields run past what was supplied.
    /// </summary>
    public static bool TryDecodeHeader(ReadOnlySpan<byte> data, out ulong kid, out ulong ctr, out int headerLength)
    {
        kid = ctr = 0;
        headerLength = 0;
        if (data.Length == 0)
        {
            return false;
        }

        var config = data[0];
        var kidLong = (config & 0x80) != 0;
        // The length field holds length−1, so a long field is 1 to 8 bytes. The whole header is at
        // most 17 bytes.
        var kidLength = kidLong ? ((config >> 4) & 0x07) + 1 : 0;
        var ctrLong = (config & 0x08) != 0;
        var ctrLength = ctrLong ? (config & 0x07) + 1 : 0;
        headerLength = 1 + kidLength + ctrLength;
        if (data.Length < headerLength)
        {
            return false;
        }

        // At most 8 bytes are read, so the value always fits a ulong.
        kid = kidLong ? ReadBigEndian(data.Slice(1, kidLength)) : (ulong)((config >> 4) & 0x07);
        // When the KID is long, the counter bytes follow the KID bytes.
        ctr = ctrLong ? ReadBigEndian(data.Slice(1 + kidLength, ctrLength)) : (ulong)(config & 0x07);
        return true;
    }

    /// <summary>
    /// Encrypts one frame. The metadata given to Decrypt must be the
    /// same bytes; it is caller-chosen and rides the caller's framing.
    /// </summary>
    public static byte[] Encrypt(
        ReadOnlySpan<byte> key,
        ReadOnlySpan<byte> salt,
        ulong kid,
        ulong ctr,
        ReadOnlySpan<byte> metadata,
        ReadOnlySpan<byte> plaintext)
    {
        var header = EncodeHeader(kid, ctr);
        // The AAD is the encoded header followed by the metadata. Changing either byte sequence
        // between Encrypt and Decrypt fails the tag.
        var aad = new byte[header.Length + metadata.Length];
        header.CopyTo(aad, 0);
        metadata.CopyTo(aad.AsSpan(header.Length));

        // GcmBlockCipher over BouncyCastle's AES engine.
        var gcm = new GcmBlockCipher(AesUtilities.CreateEngine());
        // The tag size is given in bits; 128 bits matches TagLength.
        gcm.Init(true, new AeadParameters(new KeyParameter(key.ToArray()), 128, Nonce(salt, ctr), aad));

        // GetOutputSize includes the 16-byte tag, so the output is header + plaintext + 16 bytes.
        var output = new byte[header.Length + gcm.GetOutputSize(plaintext.Length)];
        header.CopyTo(output, 0);
        var written = gcm.ProcessBytes(plaintext.ToArray(), 0, plaintext.Length, output, header.Length);
        gcm.DoFinal(output, header.Length + written);
        return output;
    }

    /// <summary>
    /// Decrypts one frame: null when no key is known for its KID, and null
    /// on a bad tag. <paramref name="keyFor"/> supplies the derived key and
    /// salt for a KID.
    /// </summary>
    public static byte[]? Decrypt(
        Func<ulong, (byte[] Key, byte[] Salt)?> keyFor,
        ReadOnlySpan<byte> metadata,
        ReadOnlySpan<byte> ciphertext,
        out ulong kid,
        out ulong ctr)
    {
        ArgumentNullException.ThrowIfNull(keyFor);
        // A frame must hold at least the header plus the 16-byte tag. Anything shorter is rejected
        // before any key lookup.
        if (!TryDecodeHeader(ciphertext, out kid, out ctr, out var headerLength) ||
            ciphertext.Length < headerLength + TagLength)
        {
            return null;
        }

        var material = keyFor(kid);
        if (material is null)
        {
            return null;
        }

        var aad = new byte[headerLength + metadata.Length];
        ciphertext.Slice(0, headerLength).CopyTo(aad);
        metadata.CopyTo(aad.AsSpan(headerLength));

        var gcm = new GcmBlockCipher(AesUtilities.CreateEngine());
        gcm.Init(false, new AeadParameters(
            new KeyParameter(material.Value.Key), 128, Nonce(material.Value.Salt, ctr), aad));
        // The body still carries the trailing tag, which DoFinal verifies. No plaintext is
        // returned unless verification succeeds.
        var body = ciphertext.Slice(headerLength).ToArray();
        var output = new byte[gcm.GetOutputSize(body.Length)];
        try
        {
            var written = gcm.ProcessBytes(body, 0, body.Length, output, 0);
            gcm.DoFinal(output, written);
            return output;
        }
        catch (InvalidCipherTextException)
        {
            // Wrong key and tampering are indistinguishable, and need not be.
            return null;
        }
    }

    /// <summary>The salt xored with the counter, right-aligned big-endian.</summary>
    private static byte[] Nonce(ReadOnlySpan<byte> salt, ulong ctr)
    {
        // Nonce formation relies on a 12-byte salt. Any other length throws rather than producing
        // a short nonce.
        if (salt.Length != NonceLength)
        {
            throw new ArgumentException("SFrame salts are 12 bytes.", nameof(salt));
        }

        var nonce = salt.ToArray();
        for (var i = 0; i < 8; i++)
        {
            // Only the low 8 bytes of the salt take the counter, least significant byte last.
            // Example: ctr 1 flips the low bit of nonce[11], and ctr 256 flips the low bit of
            // nonce[10].
            nonce[NonceLength - 1 - i] ^= (byte)(ctr >> (8 * i));
        }

        return nonce;
    }

    /// <summary>The label text || KID as eight bytes BE || the cipher suite as two bytes BE.</summary>
    private static byte[] Label(string text, ulong kid)
    {
        // Byte count equals char count only because the label text is ASCII.
        var label = new byte[text.Length + 8 + 2];
        System.Text.Encoding.ASCII.GetBytes(text.AsSpan(), label);
        // The KID is always written as a full 8 bytes here, unlike the minimal header encoding.
        BinaryPrimitives.WriteUInt64BigEndian(label.AsSpan(text.Length), kid);
        BinaryPrimitives.WriteUInt16BigEndian(label.AsSpan(text.Length + 8), CipherSuite);
        return label;
    }

    /// <summary>
    /// HKDF-Extract with a salt of 32 zero bytes, RFC 5869's default for
    /// an empty salt.
    /// </summary>
    private static byte[] Extract(ReadOnlySpan<byte> ikm)
    {
        var hmac = new HMac(new Sha256Digest());
        // The HMAC key is 32 zero bytes, the SHA-256 output length. This is how RFC 5869 treats an
        // absent salt.
        hmac.Init(new KeyParameter(new byte[BaseKeyLength]));
        hmac.BlockUpdate(ikm);
        var prk = new byte[hmac.GetMacSize()];
        hmac.DoFinal(prk, 0);
        return prk;
    }

    private static byte[] Expand(byte[] prk, byte[] info, int length)
    {
        var hkdf = new HkdfBytesGenerator(new Sha256Digest());
        hkdf.Init(HkdfParameters.SkipExtractParameters(prk, info));
        var okm = new byte[length];
        hkdf.GenerateBytes(okm, 0, length);
        return okm;
    }

    private static byte[] Minimal(ulong value)
    {
        Span<byte> all = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(all, value);
        var start = 0;
        // Stopping at index 7 keeps at least one byte, so a value of zero still encodes as one
        // byte.
        while (start < 7 && all[start] == 0)
        {
            start++;
        }

        return all.Slice(start).ToArray();
    }

    private static ulong ReadBigEndian(ReadOnlySpan<byte> bytes)
    {
        ulong value = 0;
        foreach (var b in bytes)
        {
            value = (value << 8) | b;
        }

        return value;
    }
}

/// <summary>
/// Sends one track's SFrames under one KID, counter ascending. A new key
/// is a new sender with a new KID.
/// </summary>
public sealed class SFrameSender : IDisposable
{
    private readonly byte[] _key;
    private readonly byte[] _salt;
    private ulong _next;

    public SFrameSender(ulong kid, ReadOnlySpan<byte> baseKey)
    {
        Kid = kid;
        (_key, _salt) = SFrame.DeriveKeyAndSalt(kid, baseKey);
    }

    public ulong Kid { get; }

    public byte[] Encrypt(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> metadata = default)
    {
        // Post-increment makes counters start at 0 and never repeat under this key. Each (key,
        // counter) pair must be unique, because the nonce is derived from the counter alone.
        var ctr = _next++;
        return SFrame.Encrypt(_key, _salt, Kid, ctr, metadata, plaintext);
    }

    public void Dispose()
    {
        // The key and salt arrays are zeroed, so this sender cannot be used after Dispose.
        CryptographicOperations.ZeroMemory(_key);
        CryptographicOperations.ZeroMemory(_salt);
    }
}

/// <summary>
/// Keeps per-KID keys and a replay window for each. The table is bounded:
/// new KIDs are refused once it is full.
/// </summary>
public sealed class SFrameReceiver : IDisposable
{
    /// <summary>
    /// Most KIDs held at once under one receiver.
    /// </summary>
    public const int MaxKeys = 64;

    /// <summary>
    /// Replay window per KID, one word of state: bit i is "i frames behind
    /// the highest seen". Frames deeper than this are refused outright.
    /// </summary>
    private const int Window = 64;

    private sealed class Entry
    {
        private bool _started;
        private ulong _highest;
        private ulong _window;

        public Entry(byte[] key, byte[] salt)
        {
            Key = key;
            Salt = salt;
        }

        public byte[] Key { get; }
        public byte[] Salt { get; }

        public bool Accept(ulong ctr)
        {
            // The first counter seen under a KID is accepted whatever its value, and it becomes
            // the base of the window.
            if (!_started)
            {
                _started = true;
                _highest = ctr;
                _window = 1;
                return true;
            }

            if (ctr > _highest)
            {
                var shift = ctr - _highest;
                // C# masks a ulong shift count to its low six bits, so a jump of 64 or more must
                // reset the window rather than shift. Otherwise a shift of 64 would shift by
                // nothing. Example: highest 10 with window 0b1, then ctr 12 gives window 0b101 and
                // highest 12.
                _window = shift >= Window ? 1 : (_window << (int)shift) | 1;
                _highest = ctr;
                return true;
            }

            var behind = _highest - ctr;
            // The behind >= Window test also keeps the shift below 64, which avoids the same
            // masking. A bit already set means this counter was seen, so the frame is a replay.
            if (behind >= Window || (_window & (1UL << (int)behind)) != 0)
            {
                return false;
            }

            _window |= 1UL << (int)behind;
            return true;
        }

        public void Clear()
        {
            CryptographicOperations.ZeroMemory(Key);
            CryptographicOperations.ZeroMemory(Salt);
        }
    }

    private readonly Dictionary<ulong, Entry> _keys = new();

    /// <summary>
    /// Registers or replaces the base key under a KID. Refuses only new
    /// KIDs once the table is full; a re-key of a held KID always succeeds.
    /// </summary>
    public bool AddKey(ulong kid, ReadOnlySpan<byte> baseKey)
    {
        // A held KID may be re-keyed even when the table is full. The new Entry also starts a
        // fresh replay window.
        if (!_keys.ContainsKey(kid) && _keys.Count >= MaxKeys)
        {
            return false;
        }

        var (key, salt) = SFrame.DeriveKeyAndSalt(kid, baseKey);
        _keys[kid] = new Entry(key, salt);
        return true;
    }

    /// <summary>Forgets a KID, zeroising its keys; late frames under it are refused.</summary>
    public void RemoveKey(ulong kid)
    {
        if (_keys.Remove(kid, out var entry))
        {
            // A frame arriving after removal finds no key and is returned as null.
            entry.Clear();
        }
    }

    /// <summary>True if this KID is known; lets callers report a precise refusal.</summary>
    public bool Knows(ulong kid) => _keys.ContainsKey(kid);

    /// <summary>
    /// Decrypts one frame and records its counter against the replay window. Null on an unknown KID,
    /// a refused counter, or a bad tag; the three deliberately do not
    /// say which (an unknown KID, a replayed counter, and a forged tag
    /// are all a datagram the next frame replaces).
    /// </summary>
    public byte[]? Decrypt(ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> metadata = default)
    {
        var plaintext = SFrame.Decrypt(
            kid => _keys.TryGetValue(kid, out var entry) ? (entry.Key, entry.Salt) : null,
            metadata,
            ciphertext,
            out var kid,
            out var ctr);
        // The counter is recorded only after the tag checks out, so a forged frame cannot advance
        // or fill the replay window. The lookup cannot miss here, since the key callback just
        // found this KID.
        return plaintext is not null && _keys[kid].Accept(ctr) ? plaintext : null;
    }

    public void Dispose()
    {
        foreach (var entry in _keys.Values)
        {
            entry.Clear();
        }

        // Entries are zeroed before the table is emptied, so no key material stays reachable.
        _keys.Clear();
    }
}
