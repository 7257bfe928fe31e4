/*
 * Splits node profiles by version, sending version 1 to one gossip publisher and version 2 or
 * later to the other.
 */
using Jaw.Core.Profiles;
using Jaw.Server.Peers;

namespace Jaw.Server.Profiles;

public sealed class NodeProfilePublisher
{
    private readonly NodeProfileGossip v1;
    private readonly NodeProfileV2Gossip v2;

    public NodeProfilePublisher(NodeProfileGossip v1, NodeProfileV2Gossip v2)
    {
        this.v1 = v1;
        this.v2 = v2;
    }

    public void Publish(IReadOnlyCollection<NodeProfile> profiles, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        // Versions below 1 match neither filter and are never published.
        v1.Publish([.. profiles.Where(p => p.Version == 1)], peers);
        v2.Publish([.. profiles.Where(p => p.Version >= 2)], peers);
    }
}
