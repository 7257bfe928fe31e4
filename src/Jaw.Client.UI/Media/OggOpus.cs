namespace Jaw.Client.UI.Media;

public static partial class OggOpus
{
    // Whole-file caps for container detection. 16 MB is more audio than any
    // client records; the reader enforces the packet ceilings while copying.
    public const int MaxInputBytes = 16 * 1024 * 1024;
    public const int MaxPackets = 100_000;
    public const int MaxPacketBytes = 0xFE00;

    public const string MimeType = "audio/ogg";

    public static bool IsOggOpus(ReadOnlySpan<byte> data)
    {
        // An Ogg page header is 27 bytes plus one lacing byte per segment, and OpusHead is at
        // least 19 bytes, so 47 is the smallest possible first page; byte 26 holds the segment
        // count.
        if (data.Length < 47 || !data[..4].SequenceEqual("OggS"u8))
            return false;
        var segments = data[26];
        return data.Length >= 27 + segments && data[(27 + segments)..].StartsWith("OpusHead"u8);
    }

    public static byte[]? FromWebm(ReadOnlySpan<byte> webm, uint? serial = null)
    {
        // Oversized input is turned away before parsing, so the reader never walks more than
        // MaxInputBytes.
        if (webm.Length > MaxInputBytes || !WebmOpusReader.TryRead(webm, out var head, out var packets))
            return null;
        // The serial is drawn from 1 up to, but not including, 0xFFFFFFFF when the caller gives
        // none; passing one makes the output repeatable.
        return Write(head, packets, serial ?? (uint)Random.Shared.NextInt64(1, 0xFFFF_FFFF));
    }

    private const int PacketsPerPage = 50;

    // RFC 6716 table of TOC configurations, in 0.5 ms units, plus the frame
    // count carried by code 3. Sample rate is fixed at 48 kHz.
    public static int SamplesIn(ReadOnlySpan<byte> packet)
    {
        if (packet.IsEmpty) return 0;
        var toc = packet[0];
        var config = toc >> 3;
        // Frame duration is counted in 0.5 ms units. Configs 0-11 are SILK (10/20/40/60 ms), 12-15
        // hybrid (10/20 ms) and 16-31 CELT (2.5/5/10/20 ms).
        var size = config < 12 ? (config % 4) switch { 0 => 20, 1 => 40, 2 => 80, _ => 120 }
                 : config < 16 ? (config % 2 == 0 ? 20 : 40)
                 : (config % 4) switch { 0 => 5, 1 => 10, 2 => 20, _ => 40 };
        // Codes 1 and 2 carry two frames each. Code 3 keeps its frame count in the low six bits of
        // the second byte, and a code 3 packet that lacks that byte counts as zero frames.
        var count = (toc & 0b11) switch
        {
            0 => 1,
            1 or 2 => 2,
            _ when packet.Length >= 2 => packet[1] & 0b111111,
            _ => 0,
        };
        // Each 0.5 ms unit is 24 samples at 48 kHz, so a 20 ms frame (size 40) gives 960. The
        // result is capped at 5760 samples (120 ms), and anything outside 1..5760 comes back as 0.
        var samples = count * size * 24;
        return samples is > 0 and <= 5760 ? samples : 0;
    }

    // CRC-32 over a whole page, computed with a byte table generated once so
    // the per-page work is a flat lookup per byte.
    private static readonly uint[] CrcTable = BuildCrcTable();

    public static uint Crc(ReadOnlySpan<byte> data)
    {
        uint crc = 0;
        foreach (var b in data)
            crc = (crc << 8) ^ CrcTable[(byte)(crc >> 24) ^ b];
        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var crc = i << 24;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
            table[i] = crc;
        }
        return table;
    }

    private static byte[] Write(byte[] head, List<byte[]> packets, uint serial)
    {
        using var output = new MemoryStream();
        uint sequence = 0;
        // The header page gets flag 2 (beginning of stream) and the last page gets flag 4 (end of
        // stream). Both header pages carry granule 0, as the Ogg Opus mapping requires.
        WritePage(output, [head], 0, serial, sequence++, 2);
        WritePage(output, [Tags()], 0, serial, sequence++, 0);

        // Packets stay whole; a page closes when the next packet would overflow
        // 255 segments or the page is full, which also stops one page drifting
        // too far from the others for Safari to tolerate.
        long granule = 0;
        var page = new List<byte[]>(PacketsPerPage);
        var segments = 0;

        for (var i = 0; i < packets.Count; i++)
        {
            var packet = packets[i];
            // One extra segment is always counted, because lacing ends every packet with a byte
            // below 255, including a zero byte when the length is an exact multiple of 255.
            var size = packet.Length / 255 + 1;
            // The page.Count > 0 guard means a single packet is always placed, even on its own.
            // MaxPacketBytes (0xFE00 = 255*255 - 513) keeps any packet within 255 segments.
            if (page.Count > 0 && (segments + size > 255 || page.Count == PacketsPerPage))
            {
                WritePage(output, page, granule, serial, sequence++, 0);
                page.Clear();
                segments = 0;
            }
            page.Add(packet);
            segments += size;
            // The granule written with a page is the running sample total up to and including the
            // last packet on that page.
            granule += SamplesIn(packet);
        }
        // The last page is written even when it is empty.
        WritePage(output, page, granule, serial, sequence, 4);
        return output.ToArray();
    }

    private static void WritePage(MemoryStream output, List<byte[]> packets, long granule, uint serial, uint sequence, byte flags)
    {
        // Lacing: each packet becomes floor(n/255) full segments plus one
        // terminator, which also makes a packet that is a multiple of 255
        // bytes unambiguous as its own end.
        var lacing = new List<byte>();
        var body = 0;
        foreach (var packet in packets)
        {
            var remaining = packet.Length;
            while (remaining >= 255)
            {
                lacing.Add(255);
                remaining -= 255;
            }
            lacing.Add((byte)remaining);
            body += packet.Length;
        }

        var page = new byte[27 + lacing.Count + body];
        "OggS"u8.CopyTo(page);
        page[4] = 0; // stream structure version; always 0.
        page[5] = flags;
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(page.AsSpan(6), granule);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(14), serial);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(18), sequence);
        // No CRC yet - it covers the page as a whole, zeroed field included.
        page[26] = (byte)lacing.Count;
        lacing.CopyTo(page, 27);
        var offset = 27 + lacing.Count;
        foreach (var packet in packets)
        {
            packet.CopyTo(page, offset);
            offset += packet.Length;
        }
        // The checksum field is still zero from allocation while Crc runs over the page; writing
        // it afterwards gives the value the format expects.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(22), Crc(page));
        output.Write(page);
    }

    // Vendor string is "Jaw" and there are no user comments; RFC 7845 requires
    // the section even when empty.
    private static byte[] Tags()
    {
        ReadOnlySpan<byte> vendor = "Jaw"u8;
        var tags = new byte[12 + vendor.Length + 4];
        "OpusTags"u8.CopyTo(tags);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(tags.AsSpan(8), vendor.Length);
        vendor.CopyTo(tags.AsSpan(12));
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(tags.AsSpan(12 + vendor.Length), 0);
        return tags;
    }

    // Matroska CodecPrivate is the OpusHead packet verbatim (RFC 7845 §5.1),
    // so the Ogg stream starts from it when present; this builds one when not.
    internal static byte[] Head(int channels)
    {
        var head = new byte[19];
        "OpusHead"u8.CopyTo(head);
        head[8] = 1;                // version
        head[9] = (byte)channels;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(10), 0); // pre-skip
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(12), 48000); // Opus is always 48 kHz
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(head.AsSpan(16), 0); // output gain
        head[18] = 0;               // mapping family 0
        return head;
    }

    /// <summary>
    /// Reads just enough Matroska to pull the audio track's Opus packets out.
    /// Positions index the caller's span and are never negative: every read
    /// advances, and every size is checked against what is actually left, so a
    /// corrupt file parses as "not enough frames" rather than as an endless
    /// loop or an out-of-range slice.
    /// </summary>
    private ref partial struct WebmOpusReader
    {
        private const uint Ebml = 0x1A45DFA3;
        private const uint Segment = 0x18538067;
        private const uint Tracks = 0x1654AE6B;
        private const uint TrackEntry = 0xAE;
        private const uint TrackNumber = 0xD7;
        private const uint CodecId = 0x86;
        private const uint CodecPrivate = 0x63A2;
        private const uint Audio = 0xE1;
        private const uint Channels = 0x9F;
        private const uint Cluster = 0x1F43B675;
        private const uint BlockGroup = 0xA0;
        private const uint Block = 0xA1;
        private const uint SimpleBlock = 0xA3;
        private const ulong UnknownSize = ulong.MaxValue;

        private readonly ReadOnlySpan<byte> _data;
        private int _at;

        private ulong _opusTrack;
        private byte[]? _head;
        private int _channels;

        // The track currently being described; committed by EndEntry.
        private ulong _entryNumber;
        private string? _entryCodec;
        private byte[]? _entryPrivate;
        private int _entryChannels;

        private WebmOpusReader(ReadOnlySpan<byte> data)
        {
            _data = data;
            _channels = 1;
        }

        public static bool TryRead(ReadOnlySpan<byte> data, out byte[] head, out List<byte[]> packets)
        {
            var reader = new WebmOpusReader(data);
            packets = [];
            head = [];
            // A file counts as failed when it holds no Opus track or no packets, even if it parses
            // cleanly.
            if (!reader.Parse(packets) || reader._opusTrack == 0 || packets.Count == 0)
                return false;
            head = reader._head ?? Head(reader._channels);
            return true;
        }

        private bool Parse(List<byte[]> packets)
        {
            var sawEbml = false;
            // Master elements are not skipped by their size. Their children are read in place as
            // the next elements in the stream, and the Tracks, Cluster and Segment boundaries are
            // never enforced.
            while (_at < _data.Length)
            {
                if (!TryReadId(out var id) || !TryReadSize(out var size))
                    return sawEbml;
                // The first element has to be the EBML header, and any other start is rejected. A
                // truncated element after that ends the parse as a success.
                if (!sawEbml && id != Ebml)
                    return false;
                sawEbml = true;

                switch (id)
                {
                    case Tracks:
                    case Segment:
                    case Cluster:
                    case BlockGroup:
                    case Audio:
                        break; // children parsed in place
                    case TrackEntry:
                        // Opening a new TrackEntry commits the previous one before its fields are
                        // reset.
                        EndEntry();
                        _entryNumber = 0;
                        _entryCodec = null;
                        _entryPrivate = null;
                        _entryChannels = 0;
                        break;
                    default:
                        // Unknown sizes are unreachable for either audio element
                        // (browser recordings are fixed size); bail rather than
                        // resynchronise.
                        if (size == UnknownSize || size > (ulong)(_data.Length - _at))
                            return size != UnknownSize && packets.Count > 0;
                        var body = _data.Slice(_at, (int)size);
                        _at += (int)size;
                        switch (id)
                        {
                            case TrackNumber: _entryNumber = ReadUnsigned(body); break;
                            // EndEntry runs again after each field, so the track is committed as
                            // soon as its codec and number are known, whatever order its children
                            // come in.
                            case CodecId: _entryCodec = System.Text.Encoding.ASCII.GetString(body).TrimEnd('\0'); EndEntry(); break;
                            case CodecPrivate: _entryPrivate = body.ToArray(); EndEntry(); break;
                            case Channels: _entryChannels = (int)Math.Min(ReadUnsigned(body), 255); EndEntry(); break;
                            case Block:
                            case SimpleBlock:
                                if (!ReadBlock(body, packets))
                                    return false;
                                break;
                        }
                        break;
                }
            }
            EndEntry();
            return true;
        }

        private void EndEntry()
        {
            // Only the first Opus track number is kept. Later entries with other numbers are
            // ignored, while the same number can still update the head or the channel count.
            if (_entryCodec != "A_OPUS" || _entryNumber == 0 || (_opusTrack != 0 && _opusTrack != _entryNumber))
                return;
            _opusTrack = _entryNumber;
            if (_entryPrivate is { Length: >= 19 } priv && priv.AsSpan().StartsWith("OpusHead"u8))
                _head = priv;
            if (_entryChannels is 1 or 2)
                _channels = _entryChannels;
        }

        /// <summary>
        /// One (Simple)Block: track number, 16-bit timecode, flags, then one frame or a laced
        /// run of them (Xiph, fixed-size or EBML lacing). Blocks of other tracks are skipped;
        /// false only for framing that doesn't add up or a packet Add refuses.
        /// </summary>
        private bool ReadBlock(ReadOnlySpan<byte> block, List<byte[]> packets)
        {
            var at = 0;
            if (!TryReadVint(block, ref at, keepMarker: false, out var track) || at + 3 > block.Length)
                return false;
            if (track != _opusTrack)
                return true;
            var lacing = (block[at + 2] >> 1) & 3;
            at += 3;
            if (lacing == 0)
                return Add(block[at..], packets);
            if (at >= block.Length)
                return false;
            var count = block[at++] + 1;
            var sizes = new long[count];
            long known = 0;
            for (var i = 0; i < count - 1; i++)
            {
                switch (lacing)
                {
                    case 1: // Xiph: each size is a run of 255s ended by a smaller byte
                        byte b;
                        do
                        {
                            if (at >= block.Length) return false;
                            b = block[at++];
                            sizes[i] += b;
                        }
                        while (b == 255);
                        break;
                    case 3: // EBML: the first size, then signed differences from the one before
                        var start = at;
                        if (!TryReadVint(block, ref at, keepMarker: false, out var raw)) return false;
                        sizes[i] = i == 0 ? (long)raw : sizes[i - 1] + ((long)raw - ((1L << (7 * (at - start) - 1)) - 1));
                        break;
                    default: // fixed: every frame the same size
                        sizes[i] = (block.Length - at) / count;
                        break;
                }
                if (sizes[i] < 0) return false;
                known += sizes[i];
            }
            sizes[count - 1] = block.Length - at - known;
            if (sizes[count - 1] < 0 || (lacing == 2 && (block.Length - at) % count != 0))
                return false;
            foreach (var size in sizes)
            {
                if (!Add(block.Slice(at, (int)size), packets))
                    return false;
                at += (int)size;
            }
            return true;
        }

        private static bool Add(ReadOnlySpan<byte> packet, List<byte[]> packets)
        {
            if (packet.IsEmpty) return true; // reserved/invalid TOC config, not corrupt framing
            if (packet.Length > MaxPacketBytes || packets.Count >= MaxPackets || OggOpus.SamplesIn(packet) == 0)
                return false;
            packets.Add(packet.ToArray());
            return true;
        }

        private bool TryReadId(out uint id)
        {
            id = 0;
            if (!TryReadVint(_data, ref _at, keepMarker: true, out var raw) || raw > uint.MaxValue)
                return false;
            id = (uint)raw;
            return true;
        }

        private bool TryReadSize(out ulong size)
        {
            var start = _at;
            if (!TryReadVint(_data, ref _at, keepMarker: false, out size))
                return false;
            var length = _at - start;
            // All-ones data bits at any width mean "unknown size".
            if ((long)size == (1L << (7 * length)) - 1)
                size = UnknownSize;
            return true;
        }

        private static bool TryReadVint(ReadOnlySpan<byte> data, ref int at, bool keepMarker, out ulong value)
        {
            value = 0;
            if (at >= data.Length || data[at] == 0)
                return false;
            var first = data[at];
            // Leading zeros in the first byte set the width: 0x1A has three, giving four bytes. A
            // zero first byte would mean a width over eight and is refused.
            var length = System.Numerics.BitOperations.LeadingZeroCount((uint)first) - 24 + 1;
            if (at + length > data.Length)
                return false;
            value = keepMarker ? first : (uint)(first & (0xFF >> length));
            for (var i = 1; i < length; i++)
                value = (value << 8) | data[at + i];
            at += length;
            return true;
        }

        private static ulong ReadUnsigned(ReadOnlySpan<byte> body)
        {
            ulong value = 0;
            // Only the first eight bytes are read, so a longer field cannot overflow the value.
            foreach (var b in body[..Math.Min(body.Length, 8)])
                value = (value << 8) | b;
            return value;
        }
    }
}
