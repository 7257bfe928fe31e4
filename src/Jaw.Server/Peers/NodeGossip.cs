using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Peers;

/// <summary>The node map: every node's signed record (its key and the endpoints it is reached at), spread so any node
/// can dial any other. The directory keeps a record only while it is fresh and, on a public-only node, only with a
/// public endpoint.</summary>
public sealed class NodeGossip : RecordGossip<NodeId, NodeRecord>
{
    /// <summary>
    /// Caps how many node records one records frame carries.
    /// </summary>
    public const int MaxPerFrame = 256;

    public NodeGossip(RecordDirectory<NodeId, NodeRecord> directory, ILogger<NodeGossip> logger)
        : base(directory, logger)
    {
    }

    protected override FrameType SummaryFrame => FrameType.RecordSummary;
    protected override FrameType RecordsFrame => FrameType.NodeRecords;
    protected override int MaxRecordsPerFrame => MaxPerFrame;
    protected override PublicKey KeyOf(NodeId id) => id.Key;
    protected override NodeId IdOf(PublicKey key) => new(key);
    protected override byte[] Encode(NodeRecord record) => record.Encode();
    protected override NodeRecord Decode(ReadOnlyMemory<byte> data) => NodeRecord.Decode(data);
}
