using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Client.UI.Network;

/// <summary>
/// What asking around about a would-be home node found: with <see cref="NeedsConfirmation"/> the
/// person is asked before it becomes theirs, and <see cref="Concerns"/> says why, for people.
/// </summary>
public sealed record NodeTrustReport(bool NeedsConfirmation, IReadOnlyList<string> Concerns);

/// <summary>
/// Vouches for a node before it becomes someone's home node. The home node answers their handle
/// lookups, so one outside the wider network could point them at the wrong person (whitepaper §3):
/// a node is vouched for when the bootstrap list holds its signed record, or when another node of
/// the list says it knows it. Otherwise the report says what was found.
/// </summary>
public sealed class NodeTrustAdvisor(INodeProbe probe, IBootstrapSource? bootstrap = null)
{
    public async Task<NodeTrustReport> AssessAsync(NodeId node, Uri endpoint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(endpoint);
        BootstrapList? list = null;
        if (bootstrap is not null)
            try { list = await bootstrap.LoadAsync(cancellationToken); }
            catch (Exception ex) when (ex is IOException or FormatException or HttpRequestException) { }
        if (list is not null && list.Nodes.Any(n => n.Id == node && n.VerifySignature()))
            return new NodeTrustReport(false, []);

        // The node itself, under whatever key, is no second opinion.
        var peers = list is null ? [] : SecondOpinions.Pick(list, node)
            .Where(peer => !string.Equals(peer.Host, endpoint.Host, StringComparison.OrdinalIgnoreCase)).ToList();
        var answers = await SecondOpinions.AskAsync(peers,
            (http, ct) => probe.AskAboutNodeAsync(http, node, ct), cancellationToken, probe.TimeoutFor);
        if (answers.Any(a => a.Known))
            return new NodeTrustReport(false, []);

        string concern = peers.Count == 0
            ? "Jaw knows no other node to ask about it."
            : answers.Count == 0
                ? $"None of the {peers.Count} other nodes asked about it answered."
                : $"None of the {answers.Count} other nodes that answered knows it.";
        return new NodeTrustReport(true, [concern]);
    }
}
