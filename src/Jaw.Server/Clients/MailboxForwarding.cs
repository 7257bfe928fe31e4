using Jaw.Core.Protocol;
using Jaw.Server.Peers;

namespace Jaw.Server.Clients;

/// <summary>
/// The peer side of mailboxes: a node whose account sent a delivery to someone at home elsewhere passes it on in a
/// <see cref="FrameType.MailboxForward"/> (the client's <see cref="MailboxMessages.Deliver"/> as it came), and the
/// recipient's home node takes it through <see cref="MailboxIntake.FromPeer"/>. Nothing is answered: the sender was
/// told it went on its way.
/// </summary>
public sealed partial class MailboxForwarding(MailboxIntake intake, ILogger<MailboxForwarding> logger) : IPeerProtocol
{
    public void OnConnected(PeerSession session, PeerManager peers)
    {
        // Nothing waits to be passed on: a delivery goes when it comes or not at all.
    }

    public void OnDisconnected(PeerSession session)
    {
    }

    public bool TryHandle(PeerSession session, Frame frame, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.Type != FrameType.MailboxForward) return false;
        MailboxMessages.Deliver deliver;
        try { deliver = MailboxMessages.DecodeDeliver(frame.Body); }
        catch (FormatException)
        {
            session.RecordInvalid();
            return true;
        }
        if (!intake.FromPeer(session.PeerId, deliver))
            LogDropped(session.PeerId);
        return true;
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Dropped a delivery peer {Peer} passed on (not for a device here, too fast, or a full mailbox)")]
    private partial void LogDropped(Jaw.Core.Identity.NodeId peer);
}
