using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.Records;
using Jaw.Core.Storage;

namespace Jaw.Core.Protocol;

/// <summary>
/// File piece bodies between a client and its node. A piece is one encrypted
/// <see cref="FileAttachment"/> piece, named by its SHA-256 hash.
///   Put:    [file size, piece]
///   Fetch:  [piece hash, [host keys]]
///   Limits: [largest file in bytes, 0 for no limit]
/// The piece a fetch answers is the bare piece bytes (a FilePiece frame).
/// </summary>
public static class FileMessages
{
    /// <summary>A piece is at most one plain piece plus its 16-byte tag.</summary>
    public const int MaxPieceBytes = FileAttachment.PieceSize + 16;

    public sealed record Put(long FileSize, byte[] Piece);

    public sealed record Fetch(byte[] Hash, IReadOnlyList<NodeId> Hosts);

    public sealed record Limits(long MaxFileBytes);

    public static byte[] Encode(Put m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w => { w.WriteStartArray(2); w.WriteInt64(m.FileSize); w.WriteByteString(m.Piece); w.WriteEndArray(); });
    }

    public static Put DecodePut(byte[] body) => Read(body, r =>
    {
        if (RecordEncoding.ReadArrayLength(r) != 2) throw new FormatException("Malformed piece.");
        var m = new Put(r.ReadInt64(), r.ReadByteString());
        r.ReadEndArray();
        // An empty piece, an oversized one or a size no file can have is refused.
        if (m.Piece.Length is 0 or > MaxPieceBytes || m.FileSize is < 0 or > FileAttachment.MaxFileSize)
            throw new FormatException("Bad piece size.");
        return m;
    });

    public static byte[] Encode(Fetch m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            w.WriteStartArray(2);
            w.WriteByteString(m.Hash);
            w.WriteStartArray(m.Hosts.Count);
            foreach (var h in m.Hosts) w.WriteByteString(h.Key.Bytes);
            w.WriteEndArray();
            w.WriteEndArray();
        });
    }

    public static Fetch DecodeFetch(byte[] body) => Read(body, r =>
    {
        if (RecordEncoding.ReadArrayLength(r) != 2) throw new FormatException("Malformed fetch.");
        var hash = r.ReadByteString();
        if (hash.Length != MerkleTree.HashLength) throw new FormatException("Bad piece hash.");
        var k = RecordEncoding.ReadArrayLength(r);
        if (k > FileAttachment.MaxHosts) throw new FormatException("Too many hosts.");
        var hosts = new NodeId[k];
        for (var i = 0; i < k; i++) hosts[i] = new NodeId(new PublicKey(r.ReadByteString()));
        r.ReadEndArray();
        r.ReadEndArray();
        return new Fetch(hash, hosts);
    });

    public static byte[] Encode(Limits m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w => { w.WriteStartArray(1); w.WriteInt64(m.MaxFileBytes); w.WriteEndArray(); });
    }

    public static Limits DecodeLimits(byte[] body) => Read(body, r =>
    {
        if (RecordEncoding.ReadArrayLength(r) != 1) throw new FormatException("Malformed file limits.");
        var m = new Limits(r.ReadInt64());
        r.ReadEndArray();
        return m;
    });

    private static byte[] Write(Action<CborWriter> write) { var w = RecordEncoding.NewWriter(); write(w); return w.Encode(); }

    private static T Read<T>(byte[] body, Func<CborReader, T> read)
    {
        try
        {
            var r = RecordEncoding.NewReader(body);
            var m = read(r);
            if (r.BytesRemaining != 0) throw new FormatException("Bytes after the file message.");
            return m;
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        { throw new FormatException("Malformed file message.", ex); }
    }
}
