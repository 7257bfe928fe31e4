namespace Jaw.Server.Peers;

/// <summary>
/// A protocol that spreads one kind of signed record by summaries: a node offers its peer the sequence it holds per
/// record, and the peer asks back for what it lacks or holds older. Besides the summary sent when a session opens, the
/// node's peer maintenance offers it again from time to time, so records a peer missed still reach it.
/// </summary>
public interface IRecordGossip
{
    /// <summary>Offers the peer this node's summary of the records it holds.</summary>
    void SendSummary(PeerSession session);
}
