using Jaw.Core.Protocol;
using Jaw.Server.Peers;
using System.Security.Cryptography;

namespace Jaw.Server.Profiles;

/// <summary>
/// Serves picture bytes to peers asking the durable question: PictureWant (106) for stored
/// blobs, PictureData (107) in answer. Composed into the peer manager
/// beside the listing protocol; the mesh itself knows nothing about pictures.
/// </summary>
public sealed class PicturePeerProtocol : IPeerProtocol
{
    /// <summary>
    /// Largest PictureData body accepted; an empty or larger body is ignored before any hashing or
    /// storing.
    /// </summary>
    private const int MaxPictureBytes = 73728;

    private readonly PictureStore store;
    private readonly PictureRequests requests;

    public PicturePeerProtocol(PictureStore store, PictureRequests requests)
    {
        this.store = store;
        this.requests = requests;
    }

    public void OnConnected(PeerSession session, PeerManager peers)
    {
        // Pictures are asked for on demand, not re-synced at every hello: a bounded blob
        // per listing would make every connect heavier than the connections exist for.
    }

    public void OnDisconnected(PeerSession session)
    {
    }

    public bool TryHandle(PeerSession session, Frame frame, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frame);
        switch (frame.Type)
        {
            case FrameType.PictureWant:
                // A request body must be exactly one SHA-256 hash; anything else is consumed
                // without reply.
                if (frame.Body.Length == SHA256.HashSizeInBytes)
                {
                    byte[]? bytes = store.Get(frame.Body);
                    // An unknown hash gets no answer at all, so the asker cannot tell absence from
                    // delay.
                    if (bytes is not null)
                        session.Send(new Frame(FrameType.PictureData, 0, bytes));
                }
                // Returns true even when nothing is sent, so picture frames never fall through to
                // other protocols.
                return true;

            case FrameType.PictureData:
                if (frame.Body.Length is > 0 and <= MaxPictureBytes)
                {
                    // Accepted only because this node asked; the name is the SHA-256 of the
                    // received bytes, so whatever was sent must match what was listed.
                    byte[] hash = SHA256.HashData(frame.Body);
                    // IsExpected runs first so unrequested bytes are never stored; Complete runs
                    // only after the store accepted them.
                    if (requests.IsExpected(hash) && store.PutRemote(hash, frame.Body))
                        requests.Complete(hash, frame.Body);
                }
                return true;

            default:
                // Returning false leaves every other frame type to the other composed protocols.
                return false;
        }
    }
}
