using Jaw.Core.Protocol;
using Jaw.Server.Peers;

namespace Jaw.Server.Voice;

/// <summary>
/// How the conversation plugs into the peer protocol. The peer layer knows nothing about
/// calls: it routes the Propose/Agreed frames here and reports the session's connections
/// coming and going. Both ends exist just from being peers, so there's nothing to announce
/// or withdraw, and no capabilities map to advertise: "can this node do calls" is one bit in
/// the reply to Propose.
/// </summary>
public sealed class VoicePeerProtocol : IPeerProtocol
{
    /// <summary>
    /// Only the provider is held, so CallSessions is looked up on every frame and may be absent.
    /// </summary>
    private readonly IServiceProvider _services;

    public VoicePeerProtocol(IServiceProvider services) => _services = services;

    // Resolved at use rather than taken in the constructor.
    private CallSessions? Calls => _services.GetService<CallSessions>();

    /// <summary>
    /// Part of IPeerProtocol; there is nothing to send when a peer connects.
    /// </summary>
    public void OnConnected(PeerSession session, PeerManager peers)
    {
        // Nothing to say: there's no list of hosted calls to advertise.
    }

    public void OnDisconnected(PeerSession session)
    {
        // Severing leaves a held call running; it is not "the other party left", and is not
        // reported as that.
    }

    /// <summary>
    /// Returns true for the four call frame types, consumed even when no CallSessions is
    /// registered; any other type returns false so the peer layer can offer it elsewhere.
    /// </summary>
    public bool TryHandle(PeerSession session, Frame frame, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frame);

        switch (frame.Type)
        {
            case FrameType.CallPropose:
            {
                // A proposal is always answered, so the proposer never waits without a reply.
                var proposal = VoiceMessages.DecodePropose(frame.Body);
                // Without CallSessions the answer is a refusal carrying the proposal's
                // correlation, so the proposer can match it to its request.
                var agreed = Calls is { } calls
                    ? calls.OnPropose(session.PeerId, proposal)
                    : new VoiceMessages.Agreed(proposal.Correlation, false,
                        "Their node doesn't host calls.", null);
                // The reply goes back on the same session the proposal arrived on.
                session.Send(new Frame(
                    FrameType.CallAgreed, 0, VoiceMessages.Encode(agreed)));
                return true;
            }

            case FrameType.VoiceClaim:
                // Claims, releases and agreements need no reply; without CallSessions they are
                // dropped silently.
                Calls?.OnClaim(session.PeerId, VoiceMessages.DecodeClaim(frame.Body));
                return true;

            case FrameType.VoiceRelease:
                Calls?.OnRelease(session.PeerId, VoiceMessages.DecodeRelease(frame.Body));
                return true;

            case FrameType.CallAgreed:
                Calls?.OnAgreed(session.PeerId, VoiceMessages.DecodeAgreed(frame.Body));
                return true;

            default:
                return false;
        }
    }
}
