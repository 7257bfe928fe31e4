using Jaw.Core.Forwarding;
using Jaw.Core.Protocol;

namespace Jaw.Server.Forwarding;

/// <summary>
/// Answers a client's forwarder requests: a node's forwarder keys (this node's own, or asked of that node over the
/// peer link by the <see cref="ForwarderKeyFetcher"/>), and handing sealed bytes to a node's forwarder, which an
/// account at home here may do.
/// </summary>
public sealed class ForwarderClientHandler(ForwarderKeyFetcher fetcher)
{
    /// <summary>True for the forwarder requests.</summary>
    public static bool Owns(FrameType type) => type is FrameType.GetForwarderKeys or FrameType.SendToForwarder;

    /// <summary>Answers one request; <paramref name="registered"/> is whether the session's account is at home here.</summary>
    public async Task<Frame> HandleAsync(bool registered, Frame frame, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(frame);
        try
        {
            if (frame.Type == FrameType.GetForwarderKeys)
            {
                var node = ForwarderMessages.DecodeKeysRequest(frame.Body).Node;
                var sets = await fetcher.GetAsync(node, cancellationToken);
                return new Frame(FrameType.ForwarderKeysReply, body: ForwarderMessages.Encode(new ForwarderMessages.Keys(node, sets)));
            }
            if (!registered)
                return Status(ClientStatus.NotRegistered, "Register with this node first.");
            var send = ForwarderMessages.DecodeSendTo(frame.Body);
            return await fetcher.DeliverAsync(send.Node, send.Sealed, cancellationToken)
                ? Status(ClientStatus.Ok, "Handed on.")
                : Status(ClientStatus.Refused, "That forwarder can't be reached right now.");
        }
        catch (FormatException e)
        {
            return Status(ClientStatus.BadRequest, e.Message);
        }
    }

    private static Frame Status(ClientStatus status, string message)
        => new(FrameType.Response, body: ClientMessages.Encode(new ClientMessages.Response(status, message)));
}
