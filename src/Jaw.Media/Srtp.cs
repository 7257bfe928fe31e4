using System.Buffers.Binary;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;

namespace Jaw.Media;

// One direction of RFC 3711. Opus over RTP is the only media this binary ever carries, and a
// call has exactly one source per side, so the profile is SRTP_AES128_CM_HMAC_SHA1_80: the
// cipher is counter mode, the tag is HMAC-SHA1 cut to 10 octets, and there is no header
// encryption.
internal sealed class SrtpContext
{
    public const int MasterKeyLength = 16;
    public const int MasterSaltLength = 14;
    public const int TagLength = 10;
    private const int MaxStreams = 4;
    private const int ReplayWindow = 64;

    private readonly AesCounter _cipher;
    private readonly byte[] _salt;
    private readonly HMac _hmac;
    private readonly Dictionary<uint, StreamState> _streams = new();

    public SrtpContext(ReadOnlySpan<byte> masterKey, ReadOnlySpan<byte> masterSalt)
    {
        var derived = SrtpKeys.Derive(masterKey, masterSalt);
        _cipher = new AesCounter(derived.CipherKey);
        _salt = derived.CipherSalt;
        _hmac = new HMac(new Sha1Digest());
        _hmac.Init(new KeyParameter(derived.AuthKey));
    }

    // Rewrites the RTP packet occupying buffer[0..length) as SRTP and returns its new length.
    public int Protect(byte[] buffer, int length, ulong index)
    {
        var header = Rtp.HeaderLength(buffer.AsSpan(0, length));
        // The index's low 16 bits must equal the sequence number in the header; the high bits
        // become the rollover counter in the tag.
        if (header < 0 || length + TagLength > buffer.Length ||
            (ushort)index != BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(2)))
        {
            return -1;
        }
        var ssrc = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(8));
        _cipher.Apply(Iv(ssrc, index), buffer.AsSpan(header, length - header));
        Tag(buffer.AsSpan(0, length), (uint)(index >> 16), buffer.AsSpan(length, TagLength));
        return length + TagLength;
    }

    // Rewrites the SRTP packet occupying buffer[0..length) as RTP in place and returns the new
    // length, or -1 if it cannot be authenticated. No specialised decoding: every input is a
    // random UDP datagram until the tag verifies.
    public int Unprotect(byte[] buffer, int length, out ulong index)
    {
        index = 0;
        var span = buffer.AsSpan(0, length);
        var header = Rtp.HeaderLength(span);
        if (header < 0 || length < header + TagLength)
        {
            return -1;
        }
        var ssrc = BinaryPrimitives.ReadUInt32BigEndian(span[8..]);
        var wire = BinaryPrimitives.ReadUInt16BigEndian(span[2..]);
        // An unknown SSRC gets a fresh state only once its tag verifies; at most four streams are
        // tracked, and later ones are rejected.
        if (!_streams.TryGetValue(ssrc, out var state))
        {
            if (_streams.Count >= MaxStreams)
            {
                return -1;
            }
            state = default;
        }
        // The estimated rollover goes into the tag, so a wrong guess fails authentication rather
        // than decrypting with the wrong index.
        var estimate = state.Estimate(wire);
        var payload = length - TagLength;
        Span<byte> written = stackalloc byte[TagLength];
        Tag(span[..payload], (uint)(estimate >> 16), written);
        // The tag is verified before the replay check and before any state changes, so forged
        // packets cannot move the window.
        if (!CryptographicOperations.FixedTimeEquals(written, span.Slice(payload, TagLength)) ||
            state.IsReplay(estimate))
        {
            return -1;
        }
        // A copied struct; the state takes effect only when written back to the dictionary on the
        // next line.
        state.Accept(estimate);
        _streams[ssrc] = state;
        // The payload is decrypted only after it authenticates, in place, leaving the tag bytes
        // past the returned length.
        _cipher.Apply(Iv(ssrc, estimate), span.Slice(header, payload - header));
        index = estimate;
        return payload;
    }

    private byte[] Iv(uint ssrc, ulong index)
    {
        var iv = new byte[16]; // master salt, +SSRC, +packet index [RFC 3711 ss4.1.1 and ss4.2]
        _salt.CopyTo(iv, 0);
        Span<byte> high = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(high, ssrc);
        for (var i = 0; i < 4; i++)
        {
            iv[4 + i] ^= high[i];
        }
        for (var i = 0; i < 6; i++)
        {
            // A 48-bit index fills bytes 8 to 13; bytes 14 and 15 stay zero for AesCounter's block
            // count.
            iv[8 + i] ^= (byte)(index >> (8 * (5 - i)));
        }
        return iv;
    }

    // RFC 3711 ss4.2 over the whole packet as sent: header, encrypted payload,
    // and ROC as a 32-bit word in network order.
    private void Tag(ReadOnlySpan<byte> authenticated, uint rollover, Span<byte> tag)
    {
        // The HMac is reused; DoFinal resets it, so each tag starts clean.
        _hmac.BlockUpdate(authenticated);
        Span<byte> high = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(high, rollover);
        _hmac.BlockUpdate(high);
        Span<byte> buffer = stackalloc byte[20];
        _hmac.DoFinal(buffer);
        buffer[..TagLength].CopyTo(tag);
    }

    // Per-SSRC extended highest sequence number and replay window, RFC 3711 ss3.3.1.
    private struct StreamState
    {
        private bool _started;
        private ulong _highest;
        private ulong _window; // bit n set means highest - n has been accepted

        // RFC 3711 ss3.3.1 step 1: the index closest to the highest already seen.
        public readonly ulong Estimate(ushort sequence)
        {
            if (!_started)
            {
                return sequence;
            }
            var roc = _highest >> 16;
            var highSequence = (ushort)_highest;
            ulong guessedRoc;
            if (highSequence < 0x8000)
            {
                // A sequence far above a low highest is a late packet from before the wrap, so it
                // belongs to the previous ROC. With highest 0x0005 and sequence 0xFFF0, roc is
                // reduced by one.
                guessedRoc = sequence - highSequence > 0x8000 && roc > 0 ? roc - 1 : roc;
            }
            else
            {
                // A sequence far below a high highest has wrapped. With highest 0xFFF0 and
                // sequence 0x0003, roc is raised by one.
                guessedRoc = highSequence - 0x8000 > sequence ? roc + 1 : roc;
            }
            return (guessedRoc << 16) | sequence;
        }

        public readonly bool IsReplay(ulong index)
        {
            if (!_started || index > _highest)
            {
                return false;
            }
            var age = _highest - index;
            // Anything older than 64 indices is refused outright, even if never seen.
            return age >= ReplayWindow || (_window & (1UL << (int)age)) != 0;
        }

        public void Accept(ulong index)
        {
            if (!_started)
            {
                _started = true;
                _highest = index;
                _window = 1;
                return;
            }
            if (index > _highest)
            {
                var advance = index - _highest;
                // A jump of 64 or more drops the whole window, keeping only the new highest.
                _window = advance >= ReplayWindow ? 1 : (_window << (int)advance) | 1;
                _highest = index;
                return;
            }
            _window |= 1UL << (int)(_highest - index);
        }
    }
}

// RFC 3711 ss4.3 with key derivation rate zero: every session key comes from the one master
// key by encrypting the master salt combined with a label, so the labels below are the whole of it.
internal sealed record SrtpKeys(byte[] CipherKey, byte[] CipherSalt, byte[] AuthKey)
{
    private const byte LabelCipher = 0x00;
    private const byte LabelAuth = 0x01;
    private const byte LabelSalt = 0x02;

    public static SrtpKeys Derive(ReadOnlySpan<byte> masterKey, ReadOnlySpan<byte> masterSalt)
    {
        if (masterKey.Length != SrtpContext.MasterKeyLength || masterSalt.Length != SrtpContext.MasterSaltLength)
        {
            throw new ArgumentException("SRTP_AES128_CM_HMAC_SHA1_80 needs a 16-byte master key and a 14-byte master salt.");
        }
        var prf = new AesCounter(masterKey.ToArray());
        return new SrtpKeys(
            Prf(prf, masterSalt, LabelCipher, 16),
            Prf(prf, masterSalt, LabelSalt, 14),
            Prf(prf, masterSalt, LabelAuth, 20));
    }

    private static byte[] Prf(AesCounter prf, ReadOnlySpan<byte> masterSalt, byte label, int length)
    {
        // The salt fills bytes 0 to 13; XOR at byte 7 puts the label where RFC 3711 puts it for a
        // derivation rate of zero.
        var block = new byte[16]; // 000 label byte 00, as RFC 3711 ss4.3.3 arranges the block
        masterSalt.CopyTo(block);
        block[7] ^= label;
        var output = new byte[length];
        // Key stream from a zero counter, so output longer than 16 bytes, as for the 20-byte auth
        // key, uses the next block.
        prf.Apply(block, output);
        return output;
    }
}

// Counter mode over the SRTP IV rules: the rightmost sixteen bits count 0, 1, 2, ..., like
// every other AES-CTR in RFC 3711 ss4.1.1.
internal sealed class AesCounter
{
    private readonly IBlockCipher _aes;

    public AesCounter(byte[] key)
    {
        _aes = AesUtilities.CreateEngine();
        _aes.Init(true, new KeyParameter(key));
    }

    public void Apply(byte[] iv, Span<byte> data)
    {
        Span<byte> counter = stackalloc byte[16];
        iv.CopyTo(counter);
        Span<byte> keystream = stackalloc byte[16];
        for (var offset = 0; offset < data.Length; offset += 16)
        {
            _aes.ProcessBlock(counter, keystream);
            var count = Math.Min(16, data.Length - offset);
            for (var i = 0; i < count; i++)
            {
                data[offset + i] ^= keystream[i];
            }
            // Carries through the whole 16-byte counter as a big-endian increment.
            for (var i = 15; i >= 0 && ++counter[i] == 0; i--)
            {
            }
        }
    }
}

// The fixed-header parser common to both directions plus the RFC 5761 classification needed
// before the peer choice exists, where a bundled RTCP datagram may be the first one seen.
internal static class Rtp
{
    public const int FixedHeaderLength = 12; // minimum RTP header

    public static int HeaderLength(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < FixedHeaderLength || packet[0] >> 6 != 2)
        {
            return -1;
        }
        // Adds four bytes for each CSRC, counted by the low nibble.
        var length = FixedHeaderLength + 4 * (packet[0] & 0x0F);
        if ((packet[0] & 0x10) != 0)
        {
            if (packet.Length < length + 4)
            {
                return -1;
            }
            // The extension length counts 32-bit words after its 4-byte header.
            length += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(packet[(length + 2)..]);
        }
        return length <= packet.Length ? length : -1;
    }

    // Packet types 192 through 223 carry the second octet's marker where RTP carries its
    // payload type; no assigned RTP payload type reaches that range.
    public static bool IsRtcp(ReadOnlySpan<byte> packet) =>
        packet.Length >= 2 && packet[1] is >= 192 and <= 223;
}
