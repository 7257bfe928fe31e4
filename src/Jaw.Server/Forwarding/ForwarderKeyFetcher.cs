using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Jaw.Core.Forwarding;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Server.Peers;

namespace Jaw.Server.Forwarding;

/// <summary>
/// Fetches a node's <see cref="ForwarderKeys" />: this node's own keys straight from
/// <see cref="ForwarderIdentity" />, a cached answer when one is held, otherwise by asking the
/// node itself over a direct peer link (connecting first when needed) and waiting a bounded time.
/// </summary>
public sealed class ForwarderKeyFetcher
{
    /// <summary>How long to wait for the node to answer a request.</summary>
    public static readonly TimeSpan AnswerWithin = TimeSpan.FromSeconds(10);

    private readonly ForwarderKeyExchange _exchange;
    private readonly ForwarderIdentity _identity;
    private readonly PeerManager _manager;
    private readonly PeerConnector _connector;
    private readonly LocalNode _local;
    private readonly ForwarderRooms _rooms;

    public ForwarderKeyFetcher(
        ForwarderKeyExchange exchange, ForwarderIdentity identity,
        PeerManager manager, PeerConnector connector, LocalNode local, ForwarderRooms rooms)
    {
        _exchange = exchange;
        _identity = identity;
        _manager = manager;
        _connector = connector;
        _local = local;
        _rooms = rooms;
    }

    /// <summary>
    /// Hands a sealed envelope to the forwarder <paramref name="node" />: straight into this
    /// node's own rooms when it is this node, otherwise in a message over a direct
    /// peer link, connecting first when no link is open.
    /// </summary>
    public async Task<bool> DeliverAsync(NodeId node, byte[] sealedBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sealedBytes);
        // Deliveries addressed to this node skip the peer link entirely.
        if (node == _local.Identity.Id)
        {
            return _rooms.TakeDelivery(sealedBytes);
        }

        var frame = new Frame(FrameType.ForwarderDelivery, requestId: 0, sealedBytes);
        if (_manager.TrySend(node, frame))
        {
            return true;
        }

        // Reached only when no open link accepted the frame; returns false when connecting fails
        // or the retried send is refused.
        var connected = await _connector.EnsureConnectedAsync(node, cancellationToken);
        return connected && _manager.TrySend(node, frame);
    }

    /// <summary>
    /// Returns an empty list when the node cannot be reached or does not answer in time.
    /// </summary>
    public async Task<IReadOnlyList<ForwarderKeys>> GetAsync(NodeId node, CancellationToken cancellationToken)
    {
        if (node == _local.Identity.Id)
        {
            return _identity.PublicKeys;
        }
        if (_exchange.Cached(node) is { } cached)
        {
            return cached;
        }

        // The waiter is registered before the request goes out, so an answer arriving right after
        // sending is not missed.
        var answer = _exchange.WaitFor(node);
        var request = new Frame(FrameType.ForwarderKeysRequest, requestId: 0,
            ForwarderMessages.Encode(new ForwarderMessages.KeysRequest(node)));
        try
        {
            // A send is tried first; only when it fails is a connection ensured and the send tried
            // once more.
            if (!_manager.TrySend(node, request)
                && (!await _connector.EnsureConnectedAsync(node, cancellationToken)
                    || !_manager.TrySend(node, request)))
            {
                return Array.Empty<ForwarderKeys>();
            }

            return await answer.WaitAsync(AnswerWithin, cancellationToken);
        }
        catch (TimeoutException)
        {
            // A node that does not answer within AnswerWithin yields an empty list instead of an
            // error; cancellation is not caught and still propagates.
            return Array.Empty<ForwarderKeys>();
        }
        finally
        {
            // Runs on every exit path, including a failed send, a timeout or cancellation, so no
            // waiter for this node is left registered.
            _exchange.StopWaiting(node);
        }
    }
}
