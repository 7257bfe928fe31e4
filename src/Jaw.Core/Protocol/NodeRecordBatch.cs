using Jaw.Core.Records;

namespace Jaw.Core.Protocol;

/// <summary>
/// Batches of signed node-map records: the gossip / sync / random-sample reply
/// body (see <see cref="NodeRecord"/>).
/// </summary>
public static class NodeRecordBatch
{
    /// <summary>Maximum records carried in one batch; larger sets are split.</summary>
    public const int MaxRecords = 256;

    public static byte[] Encode(IReadOnlyCollection<NodeRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        // Each record is encoded up front; more than MaxRecords records throws
        // InvalidOperationException rather than splitting here.
        return SignedRecordBatch.Encode(records.Select(r => r.Encode()).ToList(), MaxRecords);
    }

    /// <summary>
    /// A record that fails its own decoding makes the whole batch fail, not just that entry.
    /// </summary>
    public static IReadOnlyList<NodeRecord> Decode(byte[] body) =>
        SignedRecordBatch.Decode(body, NodeRecord.Decode, MaxRecords);
}
