namespace Jaw.Client.UI.Network;

/// <summary>
/// Result of GET /federation/known-nodes/{id}. Used by the connect flow to prove
/// that the user's gateway knows about this specific node.
/// </summary>
public sealed record KnownNodeInfo(
    string NodeId,
    bool Known,
    bool Connected,
    bool Self);
