using Jaw.Core.Protocol;
using Jaw.Core.Updates;
using Jaw.Server.Peers;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Updates;

/// <summary>
/// Spreads releases between nodes over the peer link. Each side says which release of each product it holds newest
/// (<see cref="FrameType.ReleaseHave"/>) as a session opens and whenever <see cref="ReleaseAnnouncer"/> tells the peers
/// again; a node that sees a newer one asks for its bundle (<see cref="FrameType.ReleaseWant"/>), verifies it as a
/// submitted one is (<see cref="ReleaseStore.Begin"/>), then asks for its files a chunk at a time
/// (<see cref="FrameType.ReleaseChunkWant"/>) from where it stands, so a transfer a closed session cut off goes on with
/// the next peer that offers the release. Only held releases are served.
/// </summary>
public sealed partial class ReleaseSync(ReleaseStore releases, ILogger<ReleaseSync> logger) : IPeerProtocol
{
    private readonly ILogger _logger = logger;

    public void OnConnected(PeerSession session, PeerManager peers) => SendHave(session);

    public void OnDisconnected(PeerSession session)
    {
    }

    /// <summary>Tells every peer which releases this node holds.</summary>
    public void Announce(PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(peers);
        foreach (var session in peers.ConnectedPeers)
            SendHave(session);
    }

    public bool TryHandle(PeerSession session, Frame frame, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frame);
        switch (frame.Type)
        {
            case FrameType.ReleaseHave:
            {
                var held = releases.LatestPerProduct();
                foreach (var (product, release) in ReleaseMessages.DecodeHave(frame.Body).Latest)
                {
                    if (ReleaseProducts.IsKnown(product) && release > held.GetValueOrDefault(product))
                        session.Send(new Frame(FrameType.ReleaseWant,
                            body: ReleaseMessages.Encode(new ReleaseMessages.Ref(product, release))));
                }
                return true;
            }
            case FrameType.ReleaseWant:
            {
                var wanted = ReleaseMessages.DecodeRef(frame.Body);
                if (releases.Get(wanted.Product, wanted.Release) is { } bundle)
                    session.Send(new Frame(FrameType.ReleaseBundle, body: bundle.Encode()));
                return true;
            }
            case FrameType.ReleaseBundle:
            {
                var bundle = ReleaseBundle.Decode(frame.Body);
                var (accept, reason) = releases.Begin(bundle);
                if (accept == ReleaseAccept.Refused)
                    LogRefused(session.PeerId, bundle.Manifest.Product, bundle.Manifest.Release, reason);
                else
                    WantNext(session, bundle.Manifest.Product, bundle.Manifest.Release);
                return true;
            }
            case FrameType.ReleaseChunkWant:
            {
                var at = ReleaseMessages.DecodeChunkRef(frame.Body);
                if (releases.ReadChunk(at) is { } bytes)
                    session.Send(new Frame(FrameType.ReleaseChunk,
                        body: ReleaseMessages.Encode(new ReleaseMessages.Chunk(at, bytes))));
                return true;
            }
            case FrameType.ReleaseChunk:
            {
                var chunk = ReleaseMessages.DecodeChunk(frame.Body);
                if (releases.WriteChunk(chunk))
                {
                    WantNext(session, chunk.Ref.Product, chunk.Ref.Release);
                }
                else
                {
                    // Bytes that don't match the signed manifest are the sender's fault; it isn't asked again.
                    LogBadChunk(session.PeerId, chunk.Ref.Product, chunk.Ref.Release, chunk.Ref.File);
                    session.RecordInvalid();
                }
                return true;
            }
            default:
                return false;
        }
    }

    private void SendHave(PeerSession session) =>
        session.Send(new Frame(FrameType.ReleaseHave,
            body: ReleaseMessages.Encode(new ReleaseMessages.Have(releases.LatestPerProduct()))));

    /// <summary>Asks the peer for the next chunk of a release arriving here; nothing once it is held.</summary>
    private void WantNext(PeerSession session, string product, ulong release)
    {
        if (releases.Next(product, release) is { } next)
            session.Send(new Frame(FrameType.ReleaseChunkWant, body: ReleaseMessages.Encode(next)));
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Peer {Peer} offered release {Product} {Release}, refused: {Reason}")]
    private partial void LogRefused(Jaw.Core.Identity.NodeId peer, string product, ulong release, string reason);

    [LoggerMessage(Level = LogLevel.Information, Message = "Peer {Peer} sent bytes of release {Product} {Release} file {File} that don't match its manifest")]
    private partial void LogBadChunk(Jaw.Core.Identity.NodeId peer, string product, ulong release, int file);
}
