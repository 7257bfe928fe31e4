using System.Formats.Cbor;
using Jaw.Core.Records;

namespace Jaw.Core.Protocol;

/// <summary>
/// A batch of governed, SELF-SIGNED records — the node map and the witness/backing
/// statements (Kademlia-style redundancy). Each record carries its author's own
/// signature internally, so this is plain replication: nothing to trust in the
/// transport or the sender, a forged record simply fails to decode. The batch
/// itself is written and read as canonical CBOR.
/// </summary>
public static class SignedRecordBatch
{
    /// <summary>
    /// Callers pass already-encoded records; each becomes one byte string in the array, so the
    /// batch adds no signature of its own.
    /// </summary>
    public static byte[] Encode(IReadOnlyCollection<byte[]> encodedRecords, int maxRecords)
    {
        ArgumentNullException.ThrowIfNull(encodedRecords);
        // The limit is checked before writing so a sender splits oversized sets instead of
        // emitting a batch every reader would reject.
        if (encodedRecords.Count > maxRecords)
        {
            throw new InvalidOperationException($"A batch holds at most {maxRecords} records; split it.");
        }

        var w = new CborWriter(CborConformanceMode.Canonical, convertIndefiniteLengthEncodings: false);
        w.WriteStartArray(encodedRecords.Count);
        foreach (var d in encodedRecords)
        {
            w.WriteByteString(d);
        }
        w.WriteEndArray();
        return w.Encode();
    }

    public static IReadOnlyList<T> Decode<T>(byte[] body, Func<ReadOnlyMemory<byte>, T> decode, int maxRecords)
    {
        ArgumentNullException.ThrowIfNull(decode);
        try
        {
            var r = new CborReader(body, CborConformanceMode.Canonical);
            // The declared count is checked against the limit before the result array is sized, so
            // a forged length cannot force a large allocation.
            var n = RecordEncoding.ReadArrayLength(r);
            if (n > maxRecords)
            {
                throw new FormatException("Too many records in batch.");
            }
            var result = new T[n];
            for (var i = 0; i < n; i++)
            {
                result[i] = decode(r.ReadByteString());
            }
            r.ReadEndArray();
            return result;
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed record batch.", ex);
        }
    }
}
