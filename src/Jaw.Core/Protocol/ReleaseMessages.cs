/*
 * Encodes and decodes the CBOR bodies of the release sync messages. Every encoder builds its body
 * through Write, and every decoder reads through Read, which turns the CBOR reader's exceptions
 * into FormatException. The decoders enforce limits on the incoming bytes: at most 16 products,
 * 64-character product and mode strings, chunks of at most ChunkSize bytes, at most MaxListed
 * releases, and valid chunk references. Status text is cut to 500 characters instead of being
 * rejected.
 */
using System.Formats.Cbor;
using Jaw.Core.Records;
using Jaw.Core.Updates;

namespace Jaw.Core.Protocol;

/// Message bodies of the released-package sync protocol.
public static class ReleaseMessages
{
    /// <summary>
    /// 524288 bytes. DecodeChunk accepts exactly this many bytes and rejects 524289.
    /// </summary>
    public const int ChunkSize = 512 * 1024;

    public sealed record Have(IReadOnlyDictionary<string, ulong> Latest);

    public sealed record Ref(string Product, ulong Release);

    public sealed record ChunkRef(string Product, ulong Release, int File, long Offset);

    public sealed record Chunk(ChunkRef Ref, byte[] Bytes);

    public sealed record NodeUpdate(string Mode, ulong Running, ReleaseBundle? Available, string Status);

    /// `Have` - a map of product -> latest release.
    /// The untrusted body is validated during parsing: at most 16 products.
    public static byte[] Encode(Have m)
    {
        ArgumentNullException.ThrowIfNull(m);

        return Write(w =>
        {
            w.WriteStartMap(m.Latest.Count);
            foreach (var (product, release) in m.Latest)
            {
                w.WriteTextString(product);
                w.WriteUInt64(release);
            }

            w.WriteEndMap();
        });
    }

    public static Have DecodeHave(byte[] body) => Read(body, r =>
    {
        // An indefinite-length map has no declared count, so count becomes 0 and no entries are
        // read. ReadEndMap then fails unless the map is empty, and Read reports that as
        // FormatException.
        var count = r.ReadStartMap().GetValueOrDefault();
        if (count > 16)
        {
            throw new FormatException("Too many products.");
        }

        var latest = new Dictionary<string, ulong>();
        for (var i = 0; i < count; i++)
        {
            // If a product appears twice, the indexer keeps the later release instead of throwing.
            latest[r.ReadTextString()] = r.ReadUInt64();
        }

        r.ReadEndMap();
        return new Have(latest);
    });

    /// `Ref` - a (product, release) pair.
    public static byte[] Encode(Ref m)
    {
        ArgumentNullException.ThrowIfNull(m);

        return Write(w =>
        {
            w.WriteStartArray(2);
            w.WriteTextString(m.Product);
            w.WriteUInt64(m.Release);
            w.WriteEndArray();
        });
    }

    public static Ref DecodeRef(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        // The array length is not checked here; ReadEndArray fails if the array holds extra items.
        var result = new Ref(Short(r.ReadTextString()), r.ReadUInt64());
        r.ReadEndArray();
        return result;
    });

    /// `ChunkRef` - a chunk reference.
    public static byte[] Encode(ChunkRef m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w => WriteChunkRef(w, m));
    }

    public static ChunkRef DecodeChunkRef(byte[] body) => Read(body, ReadChunkRef);

    /// `Chunk` - a chunk reference and up to 512 KiB of bytes.
    public static byte[] Encode(Chunk m)
    {
        ArgumentNullException.ThrowIfNull(m);

        return Write(w =>
        {
            w.WriteStartArray(2);
            WriteChunkRef(w, m.Ref);
            w.WriteByteString(m.Bytes);
            w.WriteEndArray();
        });
    }

    public static Chunk DecodeChunk(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var reference = ReadChunkRef(r);
        var bytes = r.ReadByteString();
        r.ReadEndArray();

        // The byte string is fully read before its size is checked, so an oversized chunk is
        // rejected only after it is decoded.
        return bytes.Length <= ChunkSize ? new Chunk(reference, bytes) : throw new FormatException("Chunk too large.");
    });

    /// `NodeUpdate` - a node's update state.
    public static byte[] Encode(NodeUpdate m)
    {
        ArgumentNullException.ThrowIfNull(m);

        return Write(w =>
        {
            w.WriteStartArray(4);
            w.WriteTextString(m.Mode);
            w.WriteUInt64(m.Running);
            if (m.Available is null)
            {
                w.WriteNull();
            }
            else
            {
                w.WriteByteString(m.Available.Encode());
            }

            w.WriteTextString(m.Status);
            w.WriteEndArray();
        });
    }

    public static NodeUpdate DecodeNodeUpdate(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var mode = Short(r.ReadTextString());
        var running = r.ReadUInt64();

        ReleaseBundle? available = null;
        // The third element is either CBOR null, meaning no bundle is available, or a byte string
        // that holds a separately encoded bundle.
        if (r.PeekState() == CborReaderState.Null)
        {
            r.ReadNull();
        }
        else
        {
            available = ReleaseBundle.Decode(r.ReadByteString());
        }

        var status = r.ReadTextString();
        r.ReadEndArray();
        // A 600-character status keeps its first 500 characters; a long mode is rejected by Short.
        return new NodeUpdate(mode, running, available, status.Length <= 500 ? status : status[..500]);
    });

    // Release listings are capped: bounded bytes and count, highest release first.
    public const int MaxListed = 12;
    /// <summary>
    /// 921600 bytes. This counts only the encoded bundles, not the array framing around them.
    /// </summary>
    private const int MaxListBytes = 900 * 1024;

    /// Encodes bundles - already highest-first - as an array, capped at <see cref="MaxListed" />
    /// entries and about 900 KiB: the same head of the list goes into both checks, so an
    /// oversized topmost release cannot make the answer too large.
    public static byte[] EncodeList(IEnumerable<ReleaseBundle> bundles)
    {
        ArgumentNullException.ThrowIfNull(bundles);
        var encoded = new List<byte[]>();
        var total = 0;
        foreach (var bundle in bundles)
        {
            var bytes = bundle.Encode();
            // Both limits are checked before the bundle is added, and the loop stops at the first
            // bundle that does not fit. Later, smaller bundles are never used to fill the gap, so
            // the result stays a prefix of the input. If the first bundle is 950 KiB, the result
            // is an empty array.
            if (encoded.Count == MaxListed || total + bytes.Length > MaxListBytes)
            {
                break;
            }

            encoded.Add(bytes);
            total += bytes.Length;
        }

        return Write(w =>
        {
            w.WriteStartArray(encoded.Count);
            foreach (var bytes in encoded)
            {
                w.WriteByteString(bytes);
            }

            w.WriteEndArray();
        });
    }

    public static IReadOnlyList<ReleaseBundle> DecodeList(byte[] body) => Read(body, r =>
    {
        // Same rule as DecodeHave: an indefinite-length array counts as 0 entries, and
        // ReadEndArray rejects it if it has any items.
        var count = r.ReadStartArray().GetValueOrDefault();
        if (count > MaxListed)
        {
            throw new FormatException("Too many releases.");
        }

        var result = new List<ReleaseBundle>(count);
        for (var i = 0; i < count; i++)
        {
            try
            {
                // The byte string is consumed before Decode runs, so a skipped bundle still moves
                // the reader past its element and the following entries stay aligned.
                result.Add(ReleaseBundle.Decode(r.ReadByteString()));
            }
            catch (FormatException)
            {
                // A listing merely omits a release it cannot parse.
            }
        }

        r.ReadEndArray();
        return result;
    });

    private static void WriteChunkRef(CborWriter w, ChunkRef m)
    {
        w.WriteStartArray(4);
        w.WriteTextString(m.Product);
        w.WriteUInt64(m.Release);
        w.WriteInt32(m.File);
        w.WriteInt64(m.Offset);
        w.WriteEndArray();
    }

    private static ChunkRef ReadChunkRef(CborReader r)
    {
        r.ReadStartArray();
        var result = new ChunkRef(Short(r.ReadTextString()), r.ReadUInt64(), r.ReadInt32(), r.ReadInt64());
        r.ReadEndArray();

        // The file index must be in [0, ReleaseManifest.MaxFiles) and the offset must be
        // non-negative. Either check failing rejects the whole message.
        return result.File is < 0 or >= ReleaseManifest.MaxFiles || result.Offset < 0
            ? throw new FormatException("Bad chunk reference.")
            : result;
    }

    private static string Short(string text) => text.Length <= 64 ? text : throw new FormatException("Too long.");

    private static byte[] Write(Action<CborWriter> write)
    {
        var w = RecordEncoding.NewWriter();
        write(w);
        return w.Encode();
    }

    /// Reads untrusted message bytes, surfacing only <see cref="FormatException" />.
    private static T Read<T>(byte[] body, Func<CborReader, T> read)
    {
        try
        {
            // Only the listed exception types become FormatException; any other exception from the
            // reader or the callback passes through unchanged.
            return read(RecordEncoding.NewReader(body));
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException
            or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed release message.", ex);
        }
    }
}
