namespace Jaw.Client.UI.Network;

/// <summary>
/// Decoded result of GET /node-info. If the node gave us a non-empty identity
/// document (name/description/picture), those fields are populated.
/// </summary>
public sealed record NodeInfo(
    string NodeId,
    string Fingerprint,
    int ProtocolVersion,
    string Software,
    int ConnectedPeers,
    int KnownNodes,
    int RegisteredUsers,
    int MaxUsers,
    long UptimeSeconds,
    string? Name = null,
    string? Description = null,
    string? Picture = null);
