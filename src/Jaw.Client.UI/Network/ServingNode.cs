using System.Net.Http;
using System;
using System.Threading;
using System.Threading.Tasks;
using Jaw.Core.Identity;

namespace Jaw.Client.UI.Network;

/// <summary>
/// <para><see cref="ServingNode"/> is the node the client app is served from.</para>
/// </summary>
public sealed class ServingNode(Uri appAddress, INodeProbe probe)
{
    private INodeProbe _probe = probe;

    /// <summary>
    /// <para><see cref="Root" /> is the base URI with the path, query and fragment dropped.</para>
    /// </summary>
    public Uri Root { get; } = new UriBuilder(appAddress ?? throw new ArgumentNullException(nameof(appAddress)))
    {
        Path = "/",
        Query = "",
        Fragment = ""
    }.Uri;

    /// <summary>
    /// <para><see cref="ClientEndpoint" /> is where the client wire protocol is served.</para>
    /// </summary>
    public Uri ClientEndpoint => new UriBuilder(Root)
    {
        Scheme = Root.Scheme == "https" ? "wss" : "ws",
        Path = "/ws/client"
    }.Uri;

    /// <summary>
    /// <para><see cref="AskAsync" /> probes the node for its identity and returns both it and its info, or null when unreachable.</para>
    /// </summary>
    public async Task<(NodeId Id, NodeInfo Info)?> AskAsync(CancellationToken cancellationToken)
    {
        try
        {
            NodeInfo? info = await _probe.ProbeAsync(Root, cancellationToken);
            if (info is null)
                return null;

            // A node id that fails to parse is caught below, so the node counts as absent rather
            // than half-known.
            return (NodeId.Parse(info.NodeId), info);
        }
        catch (Exception ex) when (ex is 
            HttpRequestException or TaskCanceledException or 
            System.IO.IOException or ArgumentException or 
            FormatException or System.Text.Json.JsonException or 
            NotSupportedException)
        {
            // Cancellation surfaces as TaskCanceledException and so also yields null rather than
            // throwing, just like a timeout, a network failure or a malformed reply.
            return null;
        }
    }
}
