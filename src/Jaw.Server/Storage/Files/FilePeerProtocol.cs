using System.Security.Cryptography;
using Jaw.Core.Protocol;
using Jaw.Server.Peers;

namespace Jaw.Server.Storage.Files;

/// <summary>
/// File pieces between nodes: a node asks for a piece by its hash (<see cref="FrameType.PieceWant"/>) and a node that
/// holds it answers with its bytes (<see cref="FrameType.PieceData"/>). Serving and the transfers this node asked for
/// (<see cref="PieceFetcher"/>) share it. A piece nobody here asked for is not taken.
/// </summary>
public sealed class FilePeerProtocol(PieceStore store, PieceRequests requests) : IPeerProtocol
{
    public void OnConnected(PeerSession session, PeerManager peers)
    {
        // Pieces are asked for when a client wants one, never offered.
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
            case FrameType.PieceWant:
                if (frame.Body.Length != SHA256.HashSizeInBytes)
                    throw new FormatException("A piece is asked for by its SHA-256 hash.");
                // A piece not held gets no answer: the asker waits out its time, or another host answers.
                if (store.Get(frame.Body) is { } piece)
                    session.Send(new Frame(FrameType.PieceData, body: piece));
                return true;
            case FrameType.PieceData:
            {
                if (frame.Body.Length is 0 or > FileMessages.MaxPieceBytes)
                    throw new FormatException("No piece is that size.");
                // The piece is named by its bytes' hash, so what arrives is exactly what was asked for or nothing
                // anyone waits for; late answers to a fetch already over fall here too.
                var hash = SHA256.HashData(frame.Body);
                if (requests.IsExpected(hash) && store.PutRemote(hash, frame.Body))
                    requests.Complete(hash, frame.Body);
                return true;
            }
            default:
                return false;
        }
    }
}
