using Jaw.Core.Crypto;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Peers;

/// <summary>
/// Spreads one kind of self-signed record between nodes over two frames of its own: a summary (author and sequence of
/// each record held, <see cref="RecordSummary"/>) and records (<see cref="SignedRecordBatch"/>). When a session opens
/// each side offers its summary, and a node that receives one sends back what the sender lacks or holds older; asked for
/// a reply, it offers its own summary too, so one round fills both sides. Records that arrive are verified and merged
/// into the directory, and each one new here is pushed on to every other peer; a record the directory refuses goes no
/// further.
/// </summary>
public abstract partial class RecordGossip<TId, TRecord> : IPeerProtocol, IRecordGossip
    where TId : notnull
    where TRecord : class, ISignedRecord<TId>
{
    /// <summary>A records frame stays under this many bytes, well inside what the peer link carries.</summary>
    private const int MaxBatchBytes = 512 * 1024;

    private readonly RecordDirectory<TId, TRecord> _directory;
    private readonly ILogger _logger;

    protected RecordGossip(RecordDirectory<TId, TRecord> directory, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(directory);
        ArgumentNullException.ThrowIfNull(logger);
        _directory = directory;
        _logger = logger;
    }

    /// <summary>The frame a summary of these records travels in.</summary>
    protected abstract FrameType SummaryFrame { get; }

    /// <summary>The frame the records themselves travel in.</summary>
    protected abstract FrameType RecordsFrame { get; }

    /// <summary>The most records one records frame carries; a peer sending more breaks the protocol.</summary>
    protected abstract int MaxRecordsPerFrame { get; }

    /// <summary>The key a summary names the record filed under <paramref name="id"/> by.</summary>
    protected abstract PublicKey KeyOf(TId id);

    /// <summary>The id a summary's key stands for.</summary>
    protected abstract TId IdOf(PublicKey key);

    protected abstract byte[] Encode(TRecord record);

    protected abstract TRecord Decode(ReadOnlyMemory<byte> data);

    /// <summary>Whether this rail carries the record; one it doesn't is neither offered, sent nor taken from it.</summary>
    protected virtual bool Carries(TRecord record) => true;

    /// <summary>Both sides send their summary as the session opens, so neither asks for a reply.</summary>
    public void OnConnected(PeerSession session, PeerManager peers) => SendSummary(session, wantReply: false);

    public void OnDisconnected(PeerSession session)
    {
    }

    /// <summary>A round of peer maintenance: the peer answers with its own summary, so records either side missed still
    /// cross.</summary>
    public void SendSummary(PeerSession session) => SendSummary(session, wantReply: true);

    public bool TryHandle(PeerSession session, Frame frame, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.Type == SummaryFrame)
        {
            var summary = RecordSummary.Decode(frame.Body);
            var held = new Dictionary<TId, ulong>(summary.Entries.Count);
            foreach (var (key, sequence) in summary.Entries)
                held[IdOf(key)] = sequence;
            // A store too big for one summary comes in several, each answered on its own: the peer drops as stale
            // whatever another part showed it holds.
            Send(session, _directory.MissingFrom(held).Where(Carries));
            if (summary.WantReply)
                SendSummary(session, wantReply: false);
            return true;
        }
        if (frame.Type != RecordsFrame)
            return false;

        var fresh = new List<TRecord>();
        foreach (var record in SignedRecordBatch.Decode(frame.Body, Decode, MaxRecordsPerFrame))
        {
            if (!Carries(record))
                continue;
            switch (_directory.Merge(record))
            {
                case MergeResult.Added or MergeResult.Updated:
                    fresh.Add(record);
                    break;
                case MergeResult.Invalid:
                    // A forged record is the sender's fault, not its author's: the sender passed on what it never checked.
                    LogInvalid(session.PeerId, RecordsFrame);
                    session.RecordInvalid();
                    break;
            }
            // Stale, expired, refused or over capacity: kept out, and so never passed on.
        }
        Spread(fresh, peers, session.PeerId);
        return true;
    }

    /// <summary>
    /// Merges records this node has, made here or handed in by a client, and pushes each one new here to every peer.
    /// Returns what the directory made of each, in order.
    /// </summary>
    public IReadOnlyList<MergeResult> Publish(IReadOnlyCollection<TRecord> records, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(peers);
        var results = new List<MergeResult>(records.Count);
        var fresh = new List<TRecord>();
        foreach (var record in records)
        {
            var result = _directory.Merge(record);
            results.Add(result);
            if (result is MergeResult.Added or MergeResult.Updated && Carries(record))
                fresh.Add(record);
        }
        Spread(fresh, peers, except: null);
        return results;
    }

    private void SendSummary(PeerSession session, bool wantReply)
    {
        var entries = _directory.All.Where(Carries)
            .Select(r => new KeyValuePair<PublicKey, ulong>(KeyOf(r.Id), r.Sequence));
        foreach (var summary in RecordSummary.Chunk(entries, wantReply))
            session.Send(new Frame(SummaryFrame, body: summary.Encode()));
    }

    /// <summary>Pushes records to every peer but the one they came from.</summary>
    private void Spread(IReadOnlyList<TRecord> records, PeerManager peers, Jaw.Core.Identity.NodeId? except)
    {
        if (records.Count == 0)
            return;
        var frames = Batches(records).ToList();
        foreach (var session in peers.ConnectedPeers)
        {
            if (session.PeerId == except)
                continue;
            foreach (var frame in frames)
                session.Send(frame);
        }
    }

    private void Send(PeerSession session, IEnumerable<TRecord> records)
    {
        foreach (var frame in Batches(records))
            session.Send(frame);
    }

    /// <summary>Records frames of at most <see cref="MaxRecordsPerFrame"/> records and about <see cref="MaxBatchBytes"/>
    /// bytes each.</summary>
    private IEnumerable<Frame> Batches(IEnumerable<TRecord> records)
    {
        var batch = new List<byte[]>();
        var bytes = 0;
        foreach (var record in records)
        {
            var encoded = Encode(record);
            if (batch.Count > 0 && (batch.Count == MaxRecordsPerFrame || bytes + encoded.Length > MaxBatchBytes))
            {
                yield return new Frame(RecordsFrame, body: SignedRecordBatch.Encode(batch, MaxRecordsPerFrame));
                batch = [];
                bytes = 0;
            }
            batch.Add(encoded);
            bytes += encoded.Length;
        }
        if (batch.Count > 0)
            yield return new Frame(RecordsFrame, body: SignedRecordBatch.Encode(batch, MaxRecordsPerFrame));
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Peer {Peer} sent a record that fails its signature on {Frame}")]
    private partial void LogInvalid(Jaw.Core.Identity.NodeId peer, FrameType frame);
}
