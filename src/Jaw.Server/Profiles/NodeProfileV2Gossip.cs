/*
 * Adapts the generic record gossip base to node profiles of version 2 or later, supplying their
 * own summary and records frame types, a 256-record frame cap, node ID to public key mapping, and
 * the profile's binary codec.
 */
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Profiles;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Peers;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Profiles;

public sealed class NodeProfileV2Gossip : RecordGossip<NodeId, NodeProfile>
{
    public const int MaxPerFrame = 256;

    public NodeProfileV2Gossip(RecordDirectory<NodeId, NodeProfile> directory, ILogger<NodeProfileV2Gossip> logger)
        : base(directory, logger)
    {
    }

    protected override FrameType SummaryFrame => FrameType.NodeProfileV2Summary;
    protected override FrameType RecordsFrame => FrameType.NodeProfilesV2;

    protected override int MaxRecordsPerFrame => MaxPerFrame;

    protected override PublicKey KeyOf(NodeId id) => id.Key;

    /// <summary>
    /// Inverse of KeyOf, rebuilding a node ID from the key it wraps.
    /// </summary>
    protected override NodeId IdOf(PublicKey key) => new(key);

    protected override byte[] Encode(NodeProfile record) => record.Encode();

    protected override NodeProfile Decode(ReadOnlyMemory<byte> data) => NodeProfile.Decode(data);

    protected override bool Carries(NodeProfile record) => record.Version >= 2;
}
