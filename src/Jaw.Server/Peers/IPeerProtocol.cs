using Jaw.Core.Protocol;

namespace Jaw.Server.Peers;

/// <summary>
/// One protocol spoken over the authenticated link between two nodes. <see cref="PeerManager"/> tells every protocol
/// of each session that opens and closes, and offers each frame a peer sends to the protocols in turn until one takes it.
/// </summary>
public interface IPeerProtocol
{
    /// <summary>A session with a peer is up: what this protocol says first goes out here.</summary>
    void OnConnected(PeerSession session, PeerManager peers);

    /// <summary>The session has ended; per-session state goes.</summary>
    void OnDisconnected(PeerSession session);

    /// <summary>Handles a frame of a type this protocol owns and returns true (even when it drops the frame), so no
    /// other protocol is offered it; false for any other type.</summary>
    bool TryHandle(PeerSession session, Frame frame, PeerManager peers);
}
