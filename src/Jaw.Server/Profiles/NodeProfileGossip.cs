using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Profiles;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Peers;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Profiles;

/// <summary>
/// The v1 node profile rail: version 1 records on the first node profile frames. Version 2 and later go on
/// <see cref="NodeProfileV2Gossip"/>.
/// </summary>
public sealed class NodeProfileGossip : RecordGossip<NodeId, NodeProfile>
{
    /// <summary>
    /// Caps each records frame at 256 node profiles.
    /// </summary>
    public const int MaxPerFrame = 256;

    public NodeProfileGossip(RecordDirectory<NodeId, NodeProfile> directory, ILogger<NodeProfileGossip> logger)
        : base(directory, logger)
    {
    }

    protected override FrameType SummaryFrame => FrameType.NodeProfileSummary;
    protected override FrameType RecordsFrame => FrameType.NodeProfiles;

    protected override int MaxRecordsPerFrame => MaxPerFrame;

    protected override PublicKey KeyOf(NodeId id) => id.Key;

    protected override NodeId IdOf(PublicKey key) => new(key);

    protected override byte[] Encode(NodeProfile record) => record.Encode();

    protected override NodeProfile Decode(ReadOnlyMemory<byte> data) => NodeProfile.Decode(data);

    /// <summary>
    /// Only version 1 records, so they never appear on the v2 node frames nor v2 ones here.
    /// </summary>
    protected override bool Carries(NodeProfile record) => record.Version == 1;
}
