using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Client.UI.Network;

/// <summary>
/// Asks a node's public web endpoints about itself, a handle, another node, and the nodes and
/// profiles it knows.
/// </summary>
public interface INodeProbe
{
    /// <summary>How long a probe of this address may take.</summary>
    TimeSpan TimeoutFor(Uri baseAddress);

    Task<NodeInfo> ProbeAsync(Uri baseAddress, CancellationToken cancellationToken);

    Task<PublicHandleInfo?> QueryHandleAsync(Uri baseAddress, string handle, CancellationToken cancellationToken);

    Task<KnownNodeInfo?> AskAboutNodeAsync(Uri baseAddress, NodeId node, CancellationToken cancellationToken);

    Task<BootstrapList?> ExportNodesAsync(Uri baseAddress, CancellationToken cancellationToken);

    Task<IReadOnlyDictionary<NodeId, Core.Profiles.NodeProfile>?> ExportProfilesAsync(
        Uri baseAddress, CancellationToken cancellationToken);
}
