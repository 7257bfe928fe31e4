using System.Collections.Concurrent;
using System.Net.WebSockets;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Peers;

/// <summary>
/// Opens a session with a known node when something needs to reach it: the node's record gives the endpoint, the
/// dialer the socket, and <see cref="PeerManager"/> runs the session from there. Callers asking for the same node while
/// a dial is under way share that dial.
/// </summary>
public sealed partial class PeerConnector
{
    /// <summary>How long a dial and its handshake may take; through tor a first dial also waits for tor to start.</summary>
    public static readonly TimeSpan DialTimeout = TimeSpan.FromSeconds(90);

    private readonly PeerManager _peers;
    private readonly IPeerDialer _dialer;
    private readonly RecordDirectory<NodeId, NodeRecord> _nodes;
    private readonly LocalNode _local;
    private readonly ILogger<PeerConnector> _logger;
    private readonly ConcurrentDictionary<NodeId, Lazy<Task<bool>>> _dials = new();

    public PeerConnector(PeerManager peers, IPeerDialer dialer, RecordDirectory<NodeId, NodeRecord> nodes,
        LocalNode local, ILogger<PeerConnector> logger)
    {
        _peers = peers;
        _dialer = dialer;
        _nodes = nodes;
        _local = local;
        _logger = logger;
    }

    /// <summary>
    /// True once a session with the node is up: at once when one is, otherwise after a dial to the endpoint in its
    /// record. False when this node holds no record for it, none of its endpoints may be dialed, or the dial or the
    /// handshake fails. Cancelling stops this caller's wait, not a dial that others share.
    /// </summary>
    public Task<bool> EnsureConnectedAsync(NodeId node, CancellationToken cancellationToken)
    {
        if (_peers.IsConnected(node))
            return Task.FromResult(true);
        if (node == _local.Identity.Id)
            return Task.FromResult(false);
        // The dial starts only once its entry is in place, and takes the entry out when it ends.
        return _dials.GetOrAdd(node, id => new Lazy<Task<bool>>(() => DialAsync(id))).Value.WaitAsync(cancellationToken);
    }

    private async Task<bool> DialAsync(NodeId node)
    {
        try
        {
            if (!_nodes.TryGet(node, out var record) || record is null)
            {
                LogUnknown(node);
                return false;
            }
            var endpoint = EndpointScope.Dialable(record, _local.PublicOnly,
                preferOnion: _local.Onion.EverythingThroughTor, allowInsecure: _local.AllowInsecureEndpoints);
            if (endpoint is null)
            {
                LogNoEndpoint(node);
                return false;
            }

            using var timeout = new CancellationTokenSource(DialTimeout);
            WebSocket socket;
            try
            {
                socket = await _dialer.ConnectAsync(endpoint, timeout.Token);
            }
            catch (Exception e) when (e is WebSocketException or HttpRequestException or IOException or OperationCanceledException)
            {
                LogDialFailed(node, endpoint, e.Message);
                return false;
            }

            var established = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The session outlives this dial: it runs until either side ends it or the node stops.
            _ = Task.Run(async () =>
            {
                using (socket)
                    await _peers.RunSessionAsync(socket, HandshakeRole.Initiator, node, established);
            });
            return await established.Task.WaitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            LogDialFailed(node, null, "timed out");
            return false;
        }
        finally
        {
            _dials.TryRemove(node, out _);
        }
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Can't dial node {Node}: no record of it")]
    private partial void LogUnknown(NodeId node);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Can't dial node {Node}: none of its endpoints may be dialed from here")]
    private partial void LogNoEndpoint(NodeId node);

    [LoggerMessage(Level = LogLevel.Information, Message = "Couldn't reach node {Node} at {Endpoint}: {Reason}")]
    private partial void LogDialFailed(NodeId node, Uri? endpoint, string reason);
}
