using Jaw.Core.Profiles;
using Jaw.Server.Peers;

namespace Jaw.Server.Profiles;

/// <summary>
/// Routes user profiles to the gossip rail that understands their version.
/// Version 1 profiles go to the v1 rail, version 2 and later to the v2 rail.
/// </summary>
public sealed class UserProfilePublisher
{
    private readonly UserProfileGossip v1;
    private readonly UserProfileV2Gossip v2;

    public UserProfilePublisher(UserProfileGossip v1, UserProfileV2Gossip v2)
    {
        this.v1 = v1;
        this.v2 = v2;
    }

    public void Publish(IReadOnlyCollection<UserProfile> profiles, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        // A version 0 or negative profile matches neither filter and is published nowhere.
        v1.Publish([.. profiles.Where(p => p.Version == 1)], peers);
        // The two filters never overlap, so each profile goes to at most one rail. An empty input
        // still calls both rails with empty lists.
        v2.Publish([.. profiles.Where(p => p.Version >= 2)], peers);
    }
}
