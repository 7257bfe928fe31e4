using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Naming;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Peers;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Naming;

/// <summary>
/// Spreads a name family's claims between nodes by summaries (claimant and sequence), like the other record gossips,
/// but merged through the registry (<see cref="HandleRegistry.MergeClaim"/>), which holds the work and the lock-in rule.
/// A claim new here is pushed on to every other peer, and where this node is one of its key's witnesses its statement
/// follows on <see cref="WitnessGossip"/>.
/// </summary>
public sealed partial class HandleClaimGossip : IPeerProtocol, IRecordGossip
{
    /// <summary>Most claims one claims frame carries.</summary>
    public const int MaxPerFrame = HandleMessages.MaxClaimsPerFrame;

    private const int MaxBatchBytes = 512 * 1024;

    private readonly HandleRegistry _registry;
    private readonly HandleWitness _witness;
    private readonly WitnessGossip _statements;
    private readonly ILogger<HandleClaimGossip> _logger;
    private readonly NameFrames _frames;

    public HandleClaimGossip(HandleRegistry registry, HandleWitness witness, WitnessGossip statements,
        ILogger<HandleClaimGossip> logger, NameFrames? frames = null)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(witness);
        ArgumentNullException.ThrowIfNull(statements);
        _registry = registry;
        _witness = witness;
        _statements = statements;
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
        if (frame.Type == _frames.ClaimSummary)
        {
            var summary = RecordSummary.Decode(frame.Body);
            var held = new Dictionary<UserId, ulong>(summary.Entries.Count);
            foreach (var (key, sequence) in summary.Entries)
                held[new UserId(key)] = sequence;
            Send(session, _registry.Claims.MissingFrom(held));
            if (summary.WantReply)
                SendSummary(session, wantReply: false);
            return true;
        }
        if (frame.Type != _frames.Claims)
            return false;

        var fresh = new List<HandleClaim>();
        foreach (var claim in SignedRecordBatch.Decode(frame.Body, d => HandleClaim.Decode(d, _registry.Family), MaxPerFrame))
        {
            switch (Merge(claim))
            {
                case MergeResult.Added or MergeResult.Updated:
                    fresh.Add(claim);
                    break;
                case MergeResult.Invalid:
                    LogInvalid(session.PeerId, frame.Type);
                    session.RecordInvalid();
                    break;
            }
        }
        Spread(fresh, peers, session.PeerId);
        Witness(fresh, peers);
        return true;
    }

    /// <summary>
    /// Takes a claim this node was handed (by a client, or the node's own), passes it on when it is new here, and backs
    /// it where this node witnesses its key. Returns what the registry made of it.
    /// </summary>
    public MergeResult Submit(HandleClaim claim, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(claim);
        ArgumentNullException.ThrowIfNull(peers);
        var result = Merge(claim);
        if (result is MergeResult.Added or MergeResult.Updated)
        {
            LogSubmitted(claim.Handle, claim.Id);
            Spread([claim], peers, except: null);
            Witness([claim], peers);
        }
        return result;
    }

    private MergeResult Merge(HandleClaim claim) => _registry.MergeClaim(claim, _witness.WitnessesFor);

    /// <summary>The statements this node has to make for the keys of claims new here go out after the claims.</summary>
    private void Witness(IEnumerable<HandleClaim> claims, PeerManager peers)
    {
        var made = claims.Select(c => c.Key).Distinct().Select(_witness.Witness).OfType<WitnessStatement>().ToList();
        if (made.Count > 0)
            _statements.Publish(made, peers);
    }

    private void SendSummary(PeerSession session, bool wantReply)
    {
        var entries = _registry.Claims.Summary()
            .Select(e => new KeyValuePair<PublicKey, ulong>(e.Key.Key, e.Value));
        foreach (var summary in RecordSummary.Chunk(entries, wantReply))
            session.Send(new Frame(_frames.ClaimSummary, body: summary.Encode()));
    }

    private void Spread(IReadOnlyList<HandleClaim> claims, PeerManager peers, NodeId? except)
    {
        if (claims.Count == 0)
            return;
        var frames = Batches(claims).ToList();
        foreach (var session in peers.ConnectedPeers.Where(s => s.PeerId != except))
            foreach (var frame in frames)
                session.Send(frame);
    }

    private void Send(PeerSession session, IEnumerable<HandleClaim> claims)
    {
        foreach (var frame in Batches(claims))
            session.Send(frame);
    }

    /// <summary>Claims frames of at most <see cref="MaxPerFrame"/> claims and about <see cref="MaxBatchBytes"/> bytes each.</summary>
    private IEnumerable<Frame> Batches(IEnumerable<HandleClaim> claims)
    {
        var batch = new List<byte[]>();
        var bytes = 0;
        foreach (var claim in claims)
        {
            var encoded = claim.Encode();
            if (batch.Count > 0 && (batch.Count == MaxPerFrame || bytes + encoded.Length > MaxBatchBytes))
            {
                yield return new Frame(_frames.Claims, body: SignedRecordBatch.Encode(batch, MaxPerFrame));
                batch = [];
                bytes = 0;
            }
            batch.Add(encoded);
            bytes += encoded.Length;
        }
        if (batch.Count > 0)
            yield return new Frame(_frames.Claims, body: SignedRecordBatch.Encode(batch, MaxPerFrame));
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Claim on @{Handle} by {User} taken and passed on")]
    private partial void LogSubmitted(string handle, UserId user);

    [LoggerMessage(Level = LogLevel.Information, Message = "Peer {Peer} sent a claim that doesn't check out on {Frame}")]
    private partial void LogInvalid(NodeId peer, FrameType frame);
}
