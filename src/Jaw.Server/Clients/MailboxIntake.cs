using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Server.Timelines;

namespace Jaw.Server.Clients;

/// <summary>
/// Where deliveries come in, from this node's own accounts and from peers passing one on: each is checked (an item of
/// some bytes and at most <see cref="MailboxMessages.MaxItemLength"/>) and counted against its sender's minute before
/// <see cref="MailRouter"/> takes it. A peer's delivery is only ever put in a mailbox here, never passed on again.
/// </summary>
public sealed class MailboxIntake(MailRouter router)
{
    /// <summary>Deliveries one account may hand in a minute.</summary>
    public const int DeliveriesPerMinute = 600;

    /// <summary>Deliveries one peer may pass on in a minute.</summary>
    public const int ForwardsPerMinute = 6000;

    private readonly KeyedMinuteRate<UserId> _senders = new(DeliveriesPerMinute);
    private readonly KeyedMinuteRate<NodeId> _peers = new(ForwardsPerMinute);

    /// <summary>A delivery from an account at home here; the status and words to answer it with.</summary>
    public Task<(ClientStatus Status, string Message)> FromClientAsync(UserId sender, MailboxMessages.Deliver deliver,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sender);
        ArgumentNullException.ThrowIfNull(deliver);
        if (Problem(deliver) is { } problem)
            return Task.FromResult((ClientStatus.BadRequest, problem));
        if (!_senders.TryTake(sender))
            return Task.FromResult((ClientStatus.Refused, "Slow down: too many deliveries in the last minute."));
        return router.RouteAsync(deliver, cancellationToken);
    }

    /// <summary>A delivery a peer passed on; true when it went into a mailbox here.</summary>
    public bool FromPeer(NodeId peer, MailboxMessages.Deliver deliver)
    {
        ArgumentNullException.ThrowIfNull(peer);
        ArgumentNullException.ThrowIfNull(deliver);
        return Problem(deliver) is null && _peers.TryTake(peer) && router.DeliverHere(deliver).Status == ClientStatus.Ok;
    }

    private static string? Problem(MailboxMessages.Deliver deliver) =>
        deliver.Item.Length is 0 or > MailboxMessages.MaxItemLength
            ? $"A mailbox item is 1 to {MailboxMessages.MaxItemLength} bytes."
            : null;
}
