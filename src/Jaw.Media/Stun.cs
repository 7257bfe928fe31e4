/*
 * Encodes and decodes STUN Binding messages for ICE connectivity checks. Parse walks a received
 * packet's attributes and returns a StunMessage that records where MESSAGE-INTEGRITY starts.
 * VerifyIntegrity then recomputes the HMAC over that same packet with the caller's key, so both
 * calls must be given the same bytes. Outgoing requests and responses go through Build, which
 * fills a Writer and then appends MESSAGE-INTEGRITY and FINGERPRINT in that order. Before each of
 * those two, it patches the header length so each check covers the right bytes. Crc32 supplies the
 * checksum for FINGERPRINT.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace Jaw.Media;

// Parsed attributes.
internal sealed record StunMessage(
    ushort Type,
    byte[] TransactionId,
    string? Username,
    bool UseCandidate,
    IPEndPoint? XorMappedAddress,
    int IntegrityOffset,
    bool FingerprintValid);

internal static class Stun
{
    /// <summary>
    /// Written at bytes 4-7 of every built header and required there by IsStun; its top 16 bits
    /// also mask the XOR-MAPPED-ADDRESS port.
    /// </summary>
    public const uint MagicCookie = 0x2112A442;
    public const ushort BindingRequest = 0x0001;
    public const ushort BindingSuccess = 0x0101;
    public const int HeaderLength = 20;

    private const ushort AttrUsername = 0x0006;
    private const ushort AttrMessageIntegrity = 0x0008;
    private const ushort AttrXorMappedAddress = 0x0020;
    private const ushort AttrPriority = 0x0024;
    private const ushort AttrUseCandidate = 0x0025;
    private const ushort AttrIceControlling = 0x802A;
    private const ushort AttrSoftware = 0x8022;
    private const ushort AttrFingerprint = 0x8028;
    // CRC32 "STUN" XOR (RFC 5389 §15.5)
    private const uint FingerprintXor = 0x5354554E;
    /// <summary>
    /// Size of an HMAC-SHA1 output; Parse rejects a MESSAGE-INTEGRITY attribute of any other
    /// length.
    /// </summary>
    private const int IntegrityLength = 20;
    /// <summary>
    /// Parse ignores longer USERNAME values, and Writer.Attribute refuses any value above this
    /// size, whatever the attribute type.
    /// </summary>
    private const int MaxUsernameBytes = 513; // RFC 8489 §14.3

    /// <summary>
    /// A first byte below 0x04 means the top six bits of the type are zero, so 0x01 passes and 0x40
    /// fails; only the header is checked here, not the body length.
    /// </summary>
    public static bool IsStun(ReadOnlySpan<byte> packet) =>
        packet.Length >= HeaderLength && packet[0] < 0x04 &&
        BinaryPrimitives.ReadUInt32BigEndian(packet[4..]) == MagicCookie;

    // Rejects truncation, the two leading zero bits, length overrun, and
    // non-padded attribute lengths. Unknown attributes are skipped.
    public static StunMessage? Parse(ReadOnlySpan<byte> packet)
    {
        if (!IsStun(packet) || (packet[0] & 0xC0) != 0)
            return null;
        var bodyLength = BinaryPrimitives.ReadUInt16BigEndian(packet[2..]);
        // The declared body length must be a multiple of 4 and equal exactly the bytes after the
        // header, so a 48-byte body passes only in a 68-byte packet.
        if (bodyLength % 4 != 0 || HeaderLength + bodyLength != packet.Length)
            return null;

        var type = BinaryPrimitives.ReadUInt16BigEndian(packet);
        var transactionId = packet.Slice(8, 12).ToArray();
        string? username = null;
        IPEndPoint? xorMapped = null;
        var useCandidate = false;
        // Stays -1 when no MESSAGE-INTEGRITY is seen, which makes VerifyIntegrity return false.
        var integrityOffset = -1;
        var fingerprintValid = false;

        var offset = HeaderLength;
        while (offset < packet.Length)
        {
            if (offset + 4 > packet.Length)
                return null;
            var attribute = BinaryPrimitives.ReadUInt16BigEndian(packet[offset..]);
            var length = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]);
            var value = offset + 4;
            // Only the unpadded value is checked, but because both the offset and the packet
            // length are multiples of 4, the padded end then fits as well.
            if (value + length > packet.Length)
                return null;
            var valueSpan = packet.Slice(value, length);

            if (attribute == AttrFingerprint)
            {
                // MUST be last (RFC 5389 §15.5)
                if (length != 4 || value + 4 != packet.Length)
                    return null;
                // The CRC covers everything before the FINGERPRINT attribute, including a header
                // whose length already counts it; a mismatch yields FingerprintValid false rather
                // than null.
                fingerprintValid = BinaryPrimitives.ReadUInt32BigEndian(valueSpan)
                                   == Fingerprint(packet[..offset]);
                break;
            }

            // After MESSAGE-INTEGRITY only FINGERPRINT may follow
            if (integrityOffset >= 0)
            {
                // Attributes after MESSAGE-INTEGRITY are stepped over unread, so a second USERNAME
                // or integrity attribute there cannot change the parsed values.
                offset = value + Pad4(length);
                continue;
            }

            switch (attribute)
            {
                case AttrUsername:
                    // An oversized USERNAME is ignored rather than rejected, leaving any earlier
                    // value; a later valid USERNAME replaces an earlier one.
                    if (length <= MaxUsernameBytes)
                        username = Encoding.UTF8.GetString(valueSpan);
                    break;
                case AttrUseCandidate:
                    useCandidate = true;
                    break;
                case AttrMessageIntegrity:
                    if (length != IntegrityLength)
                        return null;
                    // Stores where the attribute starts, which is where the bytes covered by the
                    // HMAC end; the 20-byte MAC begins 4 bytes later.
                    integrityOffset = offset;
                    break;
                case AttrXorMappedAddress:
                    // A malformed address yields null here and overwrites any earlier
                    // XOR-MAPPED-ADDRESS value.
                    xorMapped = ReadXorAddress(valueSpan, transactionId);
                    break;
            }
            // For example, a 9-byte USERNAME at offset 20 has its value at 24 and moves the offset
            // to 24 + 12 = 36.
            offset = value + Pad4(length);
        }

        return new StunMessage(type, transactionId, username, useCandidate, xorMapped,
            integrityOffset, fingerprintValid);
    }

    // HMAC-SHA1 over the message up to the integrity attribute with the length
    // field rewritten to cover it, constant-time compared (RFC 5389 §15.4).
    public static bool VerifyIntegrity(ReadOnlySpan<byte> packet, StunMessage message,
        ReadOnlySpan<byte> key)
    {
        if (message.IntegrityOffset < 0)
            return false;
        // Relies on Parse having checked this packet, which guarantees that the 20 MAC bytes after
        // IntegrityOffset lie inside it.
        var expected = Integrity(packet[..message.IntegrityOffset], key);
        var actual = packet.Slice(message.IntegrityOffset + 4, IntegrityLength);
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    public static byte[] BindingResponse(ReadOnlySpan<byte> transactionId,
        IPEndPoint mapped, ReadOnlySpan<byte> key)
    {
        // A span cannot be captured by the lambda, so the id is copied to an array first.
        var id = transactionId.ToArray();
        return Build(BindingSuccess, id, key, w => w.XorAddress(mapped, id));
    }

    // role = controlling; username = "<remote ufrag>:<local ufrag>"
    public static byte[] BindingRequestMessage(ReadOnlySpan<byte> transactionId,
        string username, ReadOnlySpan<byte> key, bool useCandidate,
        uint priority, ulong tieBreaker) =>
        Build(BindingRequest, transactionId, key, w =>
        {
            // Attributes are written as USERNAME, PRIORITY, ICE-CONTROLLING, then the optional
            // USE-CANDIDATE, and Build appends integrity and fingerprint after them.
            w.Attribute(AttrUsername, Encoding.UTF8.GetBytes(username));
            var priorityBytes = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(priorityBytes, priority);
            w.Attribute(AttrPriority, priorityBytes);
            var tieBreakerBytes = new byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(tieBreakerBytes, tieBreaker);
            w.Attribute(AttrIceControlling, tieBreakerBytes);
            // USE-CANDIDATE carries no value, so it takes only its 4-byte attribute header.
            if (useCandidate)
                w.Attribute(AttrUseCandidate, ReadOnlySpan<byte>.Empty);
        });

    private static byte[] Build(ushort type, ReadOnlySpan<byte> transactionId,
        ReadOnlySpan<byte> key, Action<Writer> body)
    {
        // Checked before writing because Header copies the id into the fixed 12-byte slot after
        // the cookie.
        if (transactionId.Length != 12)
            throw new ArgumentException("STUN transaction ids are 12 bytes.", nameof(transactionId));
        var writer = new Writer();
        writer.Header(type, transactionId);
        body(writer);

        // Integrity covers up to but excluding itself, with length as if it
        // were present.
        writer.SetLength(writer.Length - HeaderLength + 4 + IntegrityLength);
        writer.Attribute(AttrMessageIntegrity, Integrity(writer.Bytes, key));
        // Worked example: a 9-byte USERNAME leaves Length at 36, so the header says 40 for the
        // HMAC; after the 24-byte integrity attribute Length is 60, and the header becomes 48 to
        // count the 8-byte FINGERPRINT that follows.
        writer.SetLength(writer.Length - HeaderLength + 8);
        var fingerprint = new byte[4];
        // The CRC is taken over the header with its final length plus all attributes through
        // MESSAGE-INTEGRITY, which is the same range Parse checks.
        BinaryPrimitives.WriteUInt32BigEndian(fingerprint, Fingerprint(writer.Bytes));
        writer.Attribute(AttrFingerprint, fingerprint);
        return writer.Bytes.ToArray();
    }

    private static byte[] Integrity(ReadOnlySpan<byte> before, ReadOnlySpan<byte> key)
    {
        // Works on a copy, so the caller's packet is left unchanged even though its length field
        // may also count FINGERPRINT; the copy's length is forced to end just after the integrity
        // attribute.
        var buffer = before.ToArray();
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(2),
            (ushort)(buffer.Length - HeaderLength + 4 + IntegrityLength));
        // HMAC with SHA-1 from BouncyCastle produces a 20-byte MAC, matching IntegrityLength.
        var hmac = new HMac(new Sha1Digest());
        hmac.Init(new KeyParameter(key.ToArray()));
        hmac.BlockUpdate(buffer, 0, buffer.Length);
        var mac = new byte[hmac.GetMacSize()];
        hmac.DoFinal(mac, 0);
        return mac;
    }

    private static uint Fingerprint(ReadOnlySpan<byte> before) =>
        Crc32.Compute(before) ^ FingerprintXor;

    private static IPEndPoint? ReadXorAddress(ReadOnlySpan<byte> value, byte[] transactionId)
    {
        // At least the reserved byte, family, port and 4 address bytes are needed; the exact
        // length is checked per family below.
        if (value.Length < 8)
            return null;
        var port = (ushort)(BinaryPrimitives.ReadUInt16BigEndian(value[2..]) ^ (MagicCookie >> 16));
        // The mask is the cookie followed by the transaction id; IPv4 uses only its first 4 bytes,
        // which are the cookie, and IPv6 uses all 16.
        Span<byte> mask = stackalloc byte[16];
        BinaryPrimitives.WriteUInt32BigEndian(mask, MagicCookie);
        transactionId.CopyTo(mask[4..]);
        // Byte 0 is reserved and ignored and byte 1 is the family; any other family, or a length
        // that does not match the family, gives null.
        switch (value[1])
        {
            case 0x01 when value.Length == 8:
                var v4 = new byte[4];
                for (var i = 0; i < 4; i++)
                    v4[i] = (byte)(value[4 + i] ^ mask[i]);
                return new IPEndPoint(new IPAddress(v4), port);
            case 0x02 when value.Length == 20:
                var v6 = new byte[16];
                for (var i = 0; i < 16; i++)
                    v6[i] = (byte)(value[4 + i] ^ mask[i]);
                return new IPEndPoint(new IPAddress(v6), port);
            default:
                return null;
        }
    }

    /// <summary>
    /// Rounds up to a multiple of 4, so 0 stays 0, 5 becomes 8 and 8 stays 8.
    /// </summary>
    private static int Pad4(int n) => (n + 3) & ~3;

    /// <summary>
    /// Builds one message in a fixed 1024-byte buffer; Bytes is a live view of that buffer, so
    /// Build copies it with ToArray only at the end.
    /// </summary>
    private sealed class Writer
    {
        private readonly byte[] _buffer = new byte[1024];

        public int Length { get; private set; }

        public ReadOnlySpan<byte> Bytes => _buffer.AsSpan(0, Length);

        public void Header(ushort type, ReadOnlySpan<byte> transactionId)
        {
            var span = _buffer.AsSpan(0, HeaderLength);
            BinaryPrimitives.WriteUInt16BigEndian(span, type);
            BinaryPrimitives.WriteUInt32BigEndian(span[4..], MagicCookie);
            transactionId.CopyTo(span[8..]);
            Length = HeaderLength;
        }

        /// <summary>
        /// Overwrites only the header's 16-bit length field and leaves Length unchanged.
        /// </summary>
        public void SetLength(int length) =>
            BinaryPrimitives.WriteUInt16BigEndian(_buffer.AsSpan(2), (ushort)length);

        public void Attribute(ushort type, ReadOnlySpan<byte> value)
        {
            // Every attribute value is capped at MaxUsernameBytes and must fit, padded, in the
            // rest of the buffer; otherwise ArgumentException is thrown.
            if (value.Length > MaxUsernameBytes || Length + 4 + Pad4(value.Length) > _buffer.Length)
                throw new ArgumentException("STUN attribute too long.", nameof(value));
            BinaryPrimitives.WriteUInt16BigEndian(_buffer.AsSpan(Length), type);
            BinaryPrimitives.WriteUInt16BigEndian(_buffer.AsSpan(Length + 2), (ushort)value.Length);
            value.CopyTo(_buffer.AsSpan(Length + 4));
            _buffer.AsSpan(Length + 4 + value.Length, Pad4(value.Length) - value.Length).Clear();
            Length += 4 + Pad4(value.Length);
        }

        public void XorAddress(IPEndPoint endpoint, byte[] transactionId)
        {
            // An IPv4-mapped IPv6 address is written as plain IPv4, giving family 0x01 and an
            // 8-byte value.
            var address = endpoint.Address.IsIPv4MappedToIPv6
                ? endpoint.Address.MapToIPv4()
                : endpoint.Address;
            var bytes = address.GetAddressBytes();
            Span<byte> mask = stackalloc byte[16];
            BinaryPrimitives.WriteUInt32BigEndian(mask, MagicCookie);
            transactionId.CopyTo(mask[4..]);
            var value = new byte[4 + bytes.Length];
            // Byte 0 stays zero as the reserved byte; IPv4 addresses get family 0x01 and all
            // others 0x02.
            value[1] = address.AddressFamily == AddressFamily.InterNetwork ? (byte)0x01 : (byte)0x02;
            BinaryPrimitives.WriteUInt16BigEndian(value.AsSpan(2),
                (ushort)(endpoint.Port ^ (MagicCookie >> 16)));
            for (var i = 0; i < bytes.Length; i++)
                value[4 + i] = (byte)(bytes[i] ^ mask[i]);
            Attribute(AttrXorMappedAddress, value);
        }
    }
}

/// <summary>
/// Table-driven CRC-32 that processes each byte least significant bit first, starting from all ones
/// and inverting the final value.
/// </summary>
internal static class Crc32
{
    /// <summary>
    /// Built once when the class is first used; each entry is the result of eight shift steps
    /// applied to one byte value.
    /// </summary>
    private static readonly uint[] Table = BuildTable();

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var c = i;
            for (var k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            table[i] = c;
        }
        return table;
    }
}
