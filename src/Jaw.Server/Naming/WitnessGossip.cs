using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Naming;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Peers;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Naming;

/// <summary>
/// Spreads a name family's witness statements between nodes. A summary names each claimant with the fingerprint of the
/// statements held for it (<see cref="HandleRegistry.StatementSummary"/>); a node that holds a different set for a
/// claimant sends its statements for it, and the registry keeps each witness's earliest. Statements new here are
/// pushed on to every other peer.
/// </summary>
public sealed partial class WitnessGossip : IPeerProtocol, IRecordGossip
{
    private readonly HandleRegistry _registry;
    private readonly ILogger<WitnessGossip> _logger;
    private readonly NameFrames _frames;

    public WitnessGossip(HandleRegistry registry, ILogger<WitnessGossip> logger, NameFrames? frames = null)
    {
        ArgumentNullException.ThrowIfNull(registry);
        _registry = registry;
        _logger = logger;
        _frames = frames ?? NameFrames.Handles;
    }

    public void OnConnected(PeerSession session, PeerManager peers) => SendSummary(session, wantReply: false);

    public void OnDisconnected(PeerSession session)
    {
    }

    public void SendSummary(PeerSession session) => SendSummary(session, wantReply: true);

    public bool TryHandle(PeerSession session, Frame frame, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.Type == _frames.StatementSummary)
        {
            var summary = RecordSummary.Decode(frame.Body);
            var theirs = new Dictionary<PublicKey, ulong>(summary.Entries.Count);
            foreach (var (claimant, fingerprint) in summary.Entries)
                theirs[claimant] = fingerprint;
            Send(session, _registry.StatementSummary()
                .Where(s => !theirs.TryGetValue(s.Key, out var fingerprint) || fingerprint != s.Value)
                .SelectMany(s => _registry.StatementsFor(new UserId(s.Key))));
            if (summary.WantReply)
                SendSummary(session, wantReply: false);
            return true;
        }
        if (frame.Type != _frames.Statements)
            return false;

        var fresh = new List<WitnessStatement>();
        foreach (var statement in HandleMessages.DecodeStatements(frame.Body, _registry.Family))
        {
            switch (_registry.MergeStatement(statement))
            {
                case MergeResult.Added or MergeResult.Updated:
                    fresh.Add(statement);
                    break;
                case MergeResult.Invalid:
                    LogInvalid(session.PeerId, frame.Type);
                    session.RecordInvalid();
                    break;
            }
            // A statement for a claim not (yet) held here is stale; the next summary round brings it again.
        }
        Spread(fresh, peers, session.PeerId);
        return true;
    }

    /// <summary>Merges statements this node made or was handed and pushes each one new here to every peer.</summary>
    public IReadOnlyList<MergeResult> Publish(IReadOnlyCollection<WitnessStatement> statements, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(statements);
        ArgumentNullException.ThrowIfNull(peers);
        var results = statements.Select(_registry.MergeStatement).ToList();
        Spread([.. statements.Where((_, i) => results[i] is MergeResult.Added or MergeResult.Updated)], peers, except: null);
        return results;
    }

    private void SendSummary(PeerSession session, bool wantReply)
    {
        foreach (var summary in RecordSummary.Chunk(_registry.StatementSummary(), wantReply))
            session.Send(new Frame(_frames.StatementSummary, body: summary.Encode()));
    }

    private void Spread(IReadOnlyList<WitnessStatement> statements, PeerManager peers, NodeId? except)
    {
        if (statements.Count == 0)
            return;
        var frames = Batches(statements).ToList();
        foreach (var session in peers.ConnectedPeers.Where(s => s.PeerId != except))
            foreach (var frame in frames)
                session.Send(frame);
    }

    private void Send(PeerSession session, IEnumerable<WitnessStatement> statements)
    {
        foreach (var frame in Batches(statements))
            session.Send(frame);
    }

    private IEnumerable<Frame> Batches(IEnumerable<WitnessStatement> statements) =>
        statements.Chunk(HandleMessages.MaxStatementsPerFrame)
            .Select(batch => new Frame(_frames.Statements, body: HandleMessages.EncodeStatements(batch)));

    [LoggerMessage(Level = LogLevel.Information, Message = "Peer {Peer} sent a witness statement that fails its signature on {Frame}")]
    private partial void LogInvalid(NodeId peer, FrameType frame);
}
