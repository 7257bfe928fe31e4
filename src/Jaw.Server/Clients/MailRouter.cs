using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Peers;

namespace Jaw.Server.Clients;

/// <summary>
/// Takes a delivery to where its recipient lives: into the device's mailbox here when the account is at home on this
/// node, otherwise on to the first home node its user record names that a peer link reaches
/// (<see cref="MailboxForwarding"/>), which puts it in the mailbox there.
/// </summary>
public sealed partial class MailRouter(
    Mailboxes mailboxes,
    HomeUsers homeUsers,
    RecordDirectory<UserId, UserRecord> users,
    RecordDirectory<UserId, DeviceList> devices,
    IServiceProvider services,
    LocalNode local,
    ILogger<MailRouter> logger)
{
    /// <summary>The peer link, taken at call time rather than held: the peer manager runs the peer protocols, this
    /// router's own (<see cref="MailboxForwarding"/>) among them.</summary>
    private PeerManager Peers => services.GetRequiredService<PeerManager>();

    private PeerConnector Connector => services.GetRequiredService<PeerConnector>();

    /// <summary>Delivers here or passes the delivery on; the status and words the sender is answered with.</summary>
    public async Task<(ClientStatus Status, string Message)> RouteAsync(MailboxMessages.Deliver deliver,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(deliver);
        if (homeUsers.Contains(deliver.Recipient))
            return DeliverHere(deliver);

        List<NodeId> homes = users.TryGet(deliver.Recipient, out var record)
            ? [.. record!.HomeNodes.Where(n => n != local.Identity.Id)]
            : [];
        if (homes.Count == 0)
            return (ClientStatus.NotFound, "This node doesn't know that person's home node.");
        var frame = new Frame(FrameType.MailboxForward, body: MailboxMessages.Encode(deliver));
        foreach (var home in homes)
        {
            // The link is opened when none is up; the first home it reaches takes the delivery.
            if (await Connector.EnsureConnectedAsync(home, cancellationToken) && Peers.TrySend(home, frame))
                return (ClientStatus.Ok, "Sent on to their home node.");
        }
        LogUnreachable(deliver.Recipient);
        return (ClientStatus.NotFound, "Couldn't reach that person's home node; try again later.");
    }

    /// <summary>Puts a delivery in the mailbox here of a device on the list of an account at home here.</summary>
    public (ClientStatus Status, string Message) DeliverHere(MailboxMessages.Deliver deliver)
    {
        ArgumentNullException.ThrowIfNull(deliver);
        if (!homeUsers.Contains(deliver.Recipient))
            return (ClientStatus.NotFound, "That person isn't at home on this node.");
        if (!devices.TryGet(deliver.Recipient, out var list) || list!.Devices.All(c => c.DeviceKey != deliver.RecipientDevice))
            return (ClientStatus.NotFound, "That device isn't on the person's device list.");
        return mailboxes.TryPut(deliver.RecipientDevice, deliver.Item)
            ? (ClientStatus.Ok, "Delivered.")
            : (ClientStatus.Refused, "That device's mailbox is full.");
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Couldn't reach a home node of {User} to pass a delivery on")]
    private partial void LogUnreachable(UserId user);
}
