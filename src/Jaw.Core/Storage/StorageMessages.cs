using System;
using System.Collections;
using System.Collections.Generic;
using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Records;

namespace Jaw.Core.Storage;

/// <summary>
/// Payload codecs for the storage-demand blocks of spec/DATA.md §2. Every
/// message leads with the storage id (Ed25519 <c>I</c> public key of the storage root, so the
/// key size is the library's <see cref="PublicKey"/>); the body follows as CBOR arrays like
/// the data messages.
/// </summary>
public static class StorageMessages
{
    /// <summary>
    /// Bound on manifest length read from a <see cref="Have"/>; well above any realistic
    /// 256 KiB..4 GiB chunking of this library's size.
    /// </summary>
    public const int MaxManifestLength = 100_000;

    /// <summary>Bound on manifest entries per <c>0x3a ManifestEntries</c> frame.</summary>
    public const int MaxEntriesPerFrame = 256;

    /// <summary>Bound on a <c>0x39 ChunkData</c> payload (chunkSize <= 2^18).</summary>
    public const int MaxChunkSize = 262_144;

    /// <summary>Bound on audit-path length (>= ceil(log2(2^20))).</summary>
    public const int MaxProofLength = 64;

    /// <summary>0x32 Have: root -> candidate, the advertised chunk set as a bitset.</summary>
    public static byte[] Encode(Have m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // One bit per chunk, rounded up to whole bytes, least significant bit first; for 10 chunks
        // that is 2 bytes, and chunk 9 sets bit 1 (0x02) of byte 1.
        var bits = new byte[(m.Chunks.Length + 7) / 8];
        for (var i = 0; i < m.Chunks.Length; i++)
        {
            if (m.Chunks[i])
                bits[i / 8] |= (byte)(1 << (i % 8));
        }

        return Write(w =>
        {
            // Field order is the wire format and must match DecodeHave: id, manifest length,
            // bitset.
            w.WriteStartArray(3);
            w.WriteByteString(m.StorageId.Bytes);
            // ManifestLength is written apart from Chunks, yet DecodeHave requires the bitset to
            // hold exactly (ManifestLength + 7) / 8 bytes, so a Have whose Chunks length disagrees
            // in byte count is rejected on decode.
            w.WriteUInt32(m.ManifestLength);
            w.WriteByteString(bits);
            w.WriteEndArray();
        });
    }

    public static Have DecodeHave(byte[] body) => Read(body, r =>
    {
        // ReadEndArray fails if more items follow, so a frame with extra fields is rejected, not
        // silently truncated.
        r.ReadStartArray();
        var id = new PublicKey(r.ReadByteString());
        var length = r.ReadUInt32();
        var bits = r.ReadByteString();
        r.ReadEndArray();
        // The length bound is tested first, so the cast to int below cannot overflow and the byte
        // count is checked against a sane value; length 10 needs exactly 2 bytes, 1 or 3 fail.
        if (length > MaxManifestLength || bits.Length != (length + 7) / 8)
            throw new FormatException("Bad have-set size.");
        var chunks = new BitArray((int)length);
        // Bits beyond length in the last byte are ignored.
        for (var i = 0; i < (int)length; i++)
            chunks[i] = (bits[i / 8] & (1 << (i % 8))) != 0;
        return new Have(id, length, chunks);
    });

    /// <summary>0x3a ManifestEntries: owner -> root, a contiguous window of manifest entries.</summary>
    public static byte[] Encode(ManifestEntries m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // The sender-side bound matches the decoder's, so a frame this writes is never rejected
        // for its entry count.
        if (m.Entries.Count > MaxEntriesPerFrame)
            throw new InvalidOperationException($"At most {MaxEntriesPerFrame} entries per frame.");
        return Write(w =>
        {
            w.WriteStartArray(2);
            w.WriteByteString(m.StorageId.Bytes);
            w.WriteStartArray(m.Entries.Count);
            foreach (var e in m.Entries) w.WriteByteString(e.Encode());
            w.WriteEndArray();
            w.WriteEndArray();
        });
    }

    public static ManifestEntries DecodeManifestEntries(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var id = new PublicKey(r.ReadByteString());
        var count = RecordEncoding.ReadArrayLength(r);
        // Checked before the array is allocated, so a large declared count cannot force a large
        // allocation.
        if (count > MaxEntriesPerFrame)
            throw new FormatException("Too many manifest entries.");
        var list = new ChunkManifestEntry[count];
        for (var i = 0; i < count; i++)
            list[i] = ChunkManifestEntry.Decode(r.ReadByteString());
        r.ReadEndArray();
        r.ReadEndArray();
        return new ManifestEntries(id, list);
    });

    /// <summary>0x38 ChunkRequest: candidate -> owner.</summary>
    public static byte[] Encode(ChunkRequest m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            w.WriteStartArray(2);
            w.WriteByteString(m.StorageId.Bytes);
            w.WriteUInt32(m.Index);
            w.WriteEndArray();
        });
    }

    public static ChunkRequest DecodeChunkRequest(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var id = new PublicKey(r.ReadByteString());
        var index = r.ReadUInt32();
        r.ReadEndArray();
        return new ChunkRequest(id, index);
    });

    /// <summary>0x39 ChunkData: owner -> candidate, chunk bytes for one index.</summary>
    public static byte[] Encode(ChunkData m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            w.WriteStartArray(3);
            w.WriteByteString(m.StorageId.Bytes);
            w.WriteUInt32(m.Index);
            w.WriteByteString(m.Data);
            w.WriteEndArray();
        });
    }

    public static ChunkData DecodeChunkData(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var id = new PublicKey(r.ReadByteString());
        var index = r.ReadUInt32();
        var data = r.ReadByteString();
        r.ReadEndArray();
        // The byte string is already read when this runs; the bound limits what is passed on, not
        // what is buffered.
        if (data.Length > MaxChunkSize)
            throw new FormatException("Chunk too large.");
        return new ChunkData(id, index, data);
    });

    /// <summary>0x3b StorageChallenge: root (or owner) -> host.</summary>
    public static byte[] Encode(Challenge m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            w.WriteStartArray(4);
            w.WriteByteString(m.StorageId.Bytes);
            w.WriteUInt32(m.Index);
            w.WriteUInt32(m.LeafIndex);
            w.WriteUInt32(m.ChallengeId);
            w.WriteEndArray();
        });
    }

    public static Challenge DecodeChallenge(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var id = new PublicKey(r.ReadByteString());
        var index = r.ReadUInt32();
        var leafIndex = r.ReadUInt32();
        var challengeId = r.ReadUInt32();
        r.ReadEndArray();
        return new Challenge(id, index, leafIndex, challengeId);
    });

    /// <summary>0x56 StorageProof: host -> root (or invoker), the leaf and its audit path.</summary>
    public static byte[] Encode(Proof m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            // Same leading fields as a Challenge, so a proof can be matched to its challenge by
            // index, leaf index and challenge id.
            w.WriteStartArray(6);
            w.WriteByteString(m.StorageId.Bytes);
            w.WriteUInt32(m.Index);
            w.WriteUInt32(m.LeafIndex);
            w.WriteUInt32(m.ChallengeId);
            w.WriteByteString(m.Leaf);
            w.WriteStartArray(m.Path.Count);
            foreach (var path in m.Path) w.WriteByteString(path);
            w.WriteEndArray();
            w.WriteEndArray();
        });
    }

    public static Proof DecodeProof(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var id = new PublicKey(r.ReadByteString());
        var index = r.ReadUInt32();
        var leafIndex = r.ReadUInt32();
        var challengeId = r.ReadUInt32();
        var leaf = r.ReadByteString();
        var count = RecordEncoding.ReadArrayLength(r);
        // Both bounds are tested before the path array is allocated.
        if (count > MaxProofLength || leaf.Length > 1024)
            throw new FormatException("Proof too large.");
        var path = new byte[count][];
        for (var i = 0; i < count; i++) path[i] = r.ReadByteString();
        r.ReadEndArray();
        r.ReadEndArray();
        return new Proof(id, index, leafIndex, challengeId, leaf, path);
    });

    /// <summary>0x3c HostRequest: hoster -> root, "you may hand me the data".</summary>
    public static byte[] Encode(HostRequest m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            w.WriteStartArray(1);
            w.WriteByteString(m.StorageId.Bytes);
            w.WriteEndArray();
        });
    }

    public static HostRequest DecodeHostRequest(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var id = new PublicKey(r.ReadByteString());
        r.ReadEndArray();
        return new HostRequest(id);
    });

    private static byte[] Write(Action<CborWriter> write)
    {
        var w = RecordEncoding.NewWriter();
        write(w);
        return w.Encode();
    }

    private static T Read<T>(byte[] body, Func<CborReader, T> read)
    {
        try
        {
            // A FormatException thrown by a size check inside read is not in the filter below and
            // passes through unchanged.
            return read(RecordEncoding.NewReader(body));
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed storage message.", ex);
        }
    }

    /// <summary>0x32 Have payload: root -> candidate, the chunks root intends to store.</summary>
    public sealed record Have(PublicKey StorageId, uint ManifestLength, BitArray Chunks);

    /// <summary>0x3a ManifestEntries payload.</summary>
    public sealed record ManifestEntries(PublicKey StorageId, IReadOnlyList<ChunkManifestEntry> Entries);

    /// <summary>0x38 ChunkRequest payload.</summary>
    public sealed record ChunkRequest(PublicKey StorageId, uint Index);

    /// <summary>0x39 ChunkData payload.</summary>
    public sealed record ChunkData(PublicKey StorageId, uint Index, byte[] Data);

    /// <summary>0x3b StorageChallenge payload.</summary>
    public sealed record Challenge(PublicKey StorageId, uint Index, uint LeafIndex, uint ChallengeId);

    /// <summary>0x56 StorageProof payload.</summary>
    public sealed record Proof(PublicKey StorageId, uint Index, uint LeafIndex, uint ChallengeId, byte[] Leaf, IReadOnlyList<byte[]> Path);

    /// <summary>0x3c HostRequest payload.</summary>
    public sealed record HostRequest(PublicKey StorageId);
}
