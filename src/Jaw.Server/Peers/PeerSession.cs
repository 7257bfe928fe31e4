using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;

namespace Jaw.Server.Peers;

/// <summary>
/// One authenticated link to another node, as <see cref="PeerManager"/> runs it: the peer's proven identity, a send
/// queue drained by one writer, and a count of the peer's faults that ends the link once it passes a limit.
/// </summary>
public sealed class PeerSession : FrameSession
{
    /// <summary>Malformed or forbidden frames a peer may send before the link is closed.</summary>
    public const int MaxInvalidFrames = 16;

    private int _invalid;

    internal PeerSession(FrameSocket socket, HandshakeResult handshake, HandshakeRole role, CancellationToken ending) : base(socket, ending)
    {
        PeerRecord = handshake.PeerRecord;
        Role = role;
    }

    /// <summary>The peer's node id, proven by the handshake.</summary>
    public NodeId PeerId => PeerRecord.Id;

    /// <summary>The node record the peer presented in the handshake.</summary>
    public NodeRecord PeerRecord { get; }

    /// <summary>Initiator when this node dialed the peer, Responder when the peer dialed in.</summary>
    public HandshakeRole Role { get; }

    /// <summary>Counts a frame the peer should not have sent; past <see cref="MaxInvalidFrames"/> the session closes.</summary>
    public void RecordInvalid()
    {
        if (Interlocked.Increment(ref _invalid) > MaxInvalidFrames)
            Close();
    }
}
