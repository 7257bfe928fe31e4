using System.Formats.Cbor;
using System.Linq;
using Jaw.Core.Identity;
using Jaw.Core.Naming;
using Jaw.Core.Records;

namespace Jaw.Core.Protocol;

/// <summary>
/// Handle queries/results: a node asks a server "who holds this name", and the
/// server answers with a signed claim chosen by quorum + proof-of-work
/// (<see cref="HandleClaim"/>). The client VERIFIES the result itself (signature,
/// work, witnesses) — the server is untrusted. Plus a batch of signed witness
/// statements for replicating between server nodes.
/// </summary>
public static class HandleMessages
{
    /// <summary>Upper bounds so a hostile peer cannot pin hours of signature
    /// verification with one frame (the node-map sync still uses its own bound).</summary>
    public const int MaxClaimsPerFrame = 1024;
    public const int MaxStatementsPerFrame = 1024;
    public const int MaxSearchResults = 8;
    public const int MinSearchLength = 2;

    /// <summary>
    /// The trimmed LOWERCASE search prefix from typed text — the live-resolve box
    /// calls this after every keystroke.
    /// </summary>
    public static string SearchPrefix(string typed)
    {
        // Text is trimmed, one run of leading '@' is dropped and it is lowercased before
        // filtering, so "  @Bob " gives "bob".
        var raw = (typed ?? "").Trim().TrimStart('@').ToLowerInvariant();
        var clean = new string(raw.Where(c => (c >= 'a' && c <= 'z')
                                              || (c >= '0' && c <= '9')
                                              || c == '_' || c == '.')
                                  .Take(Handle.MaxLength).ToArray());
        // Any character outside a-z, 0-9, '_' and '.', or more than 32 characters, yields an empty
        // string rather than a shortened prefix: "bo b" gives "".
        return clean.Length == raw.Length ? clean : "";
    }

    /// <summary>A short list of resolved holders — replies to a prefix SEARCH.</summary>
    public static byte[] EncodeSearchResults(IReadOnlyCollection<Result> results)
    {
        ArgumentNullException.ThrowIfNull(results);
        // Replies are capped at the same count the decoder accepts, so an oversized list fails
        // here instead of at every client.
        if (results.Count > MaxSearchResults)
        {
            throw new ArgumentException("Too many search results.", nameof(results));
        }

        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(results.Count);
        foreach (var r in results)
        {
            w.WriteByteString(Encode(r));
        }
        w.WriteEndArray();
        return w.Encode();
    }

    public static IReadOnlyList<Result> DecodeSearchResults(byte[] body, NameFamily? family = null)
    {
        // Only the outer list is read inside Read; each item is decoded afterwards, so its errors
        // arrive through DecodeResult's own Read call as FormatException.
        var parts = Read(body, r =>
        {
            var n = RecordEncoding.ReadArrayLength(r);
            if (n > MaxSearchResults)
            {
                throw new FormatException("Too many search results.");
            }
            var items = new byte[n][];
            for (var i = 0; i < n; i++)
            {
                items[i] = r.ReadByteString();
            }
            r.ReadEndArray();
            return items;
        });
        return parts.Select(p => DecodeResult(p, family)).ToArray();
    }

    /// <summary>Replication of signed, self-verifying witness statements — the
    /// quorum gathering itself, spread over the k nodes nearest the handle so
    /// no single node decides who may hold a name.</summary>
    public static byte[] EncodeStatements(IReadOnlyCollection<WitnessStatement> statements)
    {
        ArgumentNullException.ThrowIfNull(statements);
        return SignedRecordBatch.Encode(statements.Select(s => s.Encode()).ToList(), MaxStatementsPerFrame);
    }

    /// <summary>
    /// Without a family, statements are decoded as NameFamily.Handles, matching DecodeResult.
    /// </summary>
    public static IReadOnlyList<WitnessStatement> DecodeStatements(byte[] body, NameFamily? family = null) =>
        SignedRecordBatch.Decode(
            body,
            d => WitnessStatement.Decode(d, family ?? NameFamily.Handles),
            MaxStatementsPerFrame);

    /// <summary>
    /// A query: the handle to resolve. On decoding, an overlong handle is cut to
    /// 64 characters.
    /// </summary>
    public sealed record Query(string Handle);

    public static byte[] Encode(Query m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var w = RecordEncoding.NewWriter();
        w.WriteTextString(m.Handle);
        return w.Encode();
    }

    public static Query DecodeQuery(byte[] body) => Read(body, r =>
    {
        var h = r.ReadTextString();
        // Overlong handles are cut to 64 characters rather than rejected, so a peer gets an answer
        // for the truncated name.
        return new Query(h.Length <= 64 ? h : h[..64]);
    });

    /// <summary>The outcome as seen by one node, or as assembled by a client.</summary>
    public sealed record Result(
        string Handle,
        string Problem,
        HandleState State,
        HandleClaim? Holder,
        int Backing,
        int Quorum,
        int Witnesses,
        int Difficulty,
        IReadOnlyList<WitnessStatement> Statements);

    public static byte[] Encode(Result m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var w = RecordEncoding.NewWriter();
        // The field order here must match DecodeResult exactly; the 9 is the count of fields that
        // follow.
        w.WriteStartArray(9);
        w.WriteTextString(m.Handle);
        w.WriteTextString(m.Problem);
        w.WriteUInt32((uint)m.State);
        if (m.Holder is null)
        {
            w.WriteNull();
        }
        else
        {
            w.WriteByteString(m.Holder.Encode());
        }
        w.WriteInt32(m.Backing);
        w.WriteInt32(m.Quorum);
        w.WriteInt32(m.Witnesses);
        w.WriteInt32(m.Difficulty);
        w.WriteStartArray(m.Statements.Count);
        foreach (var s in m.Statements)
        {
            w.WriteByteString(s.Encode());
        }
        w.WriteEndArray();
        w.WriteEndArray();
        return w.Encode();
    }

    public static Result DecodeResult(byte[] body, NameFamily? family = null) => Read(body, r =>
    {
        r.ReadStartArray();
        var handle = r.ReadTextString();
        var problem = r.ReadTextString();
        var state = (HandleState)r.ReadUInt32();
        HandleClaim? holder = null;
        // A CBOR null stands for "no holder"; anything else must be a byte string holding an
        // encoded claim.
        if (r.PeekState() == CborReaderState.Null)
        {
            r.ReadNull();
        }
        else
        {
            holder = HandleClaim.Decode(r.ReadByteString(), family ?? NameFamily.Handles);
        }
        var backing = r.ReadInt32();
        var quorum = r.ReadInt32();
        var witnesses = r.ReadInt32();
        var difficulty = r.ReadInt32();
        var n = RecordEncoding.ReadArrayLength(r);
        // At most 32 statements are decoded per result, which bounds signature checks in Verify.
        if (n > HandleRules.MaxStatementsPerClaim)
        {
            throw new FormatException("Too many statements.");
        }
        var statements = new WitnessStatement[n];
        for (var i = 0; i < n; i++)
        {
            statements[i] = WitnessStatement.Decode(r.ReadByteString(), family ?? NameFamily.Handles);
        }
        r.ReadEndArray();
        r.ReadEndArray();
        return new Result(handle, problem, state, holder, backing, quorum, witnesses, difficulty, statements);
    });

    /// <summary>
    /// Verifies a result INDEPENDENTLY — what a client does with whatever path-witnesses
    /// and relays returned. Checks: the holder's signature and proof-of-work (at least
    /// <paramref name="minimumDifficulty"/>), one statement per witness, each from
    /// that witness's own key, each for THIS claim, and — if the state claims a
    /// result — at least the quorum.
    /// Returns false on any doubt.
    /// </summary>
    public static bool Verify(Result result, int minimumDifficulty = HandleRules.DefaultDifficulty)
    {
        ArgumentNullException.ThrowIfNull(result);
        var holder = result.Holder;
        if (holder is null)
        {
            // Without a holder, only an unclaimed result with no statements passes; a holder-less
            // result claiming any other state fails.
            return result.State == HandleState.Unclaimed && result.Statements.Count == 0;
        }
        var key = Handle.Key(result.Handle);
        // The claim must be for the key of the handle being asked about, so a valid claim for
        // another name cannot be swapped in.
        if (holder.Key != key || !holder.VerifySignature() || !holder.HasValidWork(Math.Max(0, minimumDifficulty)))
        {
            return false;
        }
        var seen = new HashSet<NodeId>();
        foreach (var s in result.Statements)
        {
            // Every statement must be FOR this claim (claimant + handle)
            // and signed by its own witness's key.
            if (s.Claimant != holder.Id || s.HandleKey != key || !seen.Add(s.Witness) || !s.VerifySignature())
            {
                return false;
            }
        }
        // A pending result needs no quorum, but its statements above must still all check out.
        if (result.State == HandleState.Pending)
        {
            return true;
        }
        // A quorum of zero or below never passes, so a server cannot declare a claim settled with
        // no witnesses.
        return result.Statements.Count >= result.Quorum && result.Quorum >= 1;
    }

    private static T Read<T>(byte[] body, Func<CborReader, T> read)
    {
        try
        {
            // Read turns every CBOR, overflow, state or argument error into FormatException, so
            // callers handle one exception type.
            return read(RecordEncoding.NewReader(body));
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed handle message.", ex);
        }
    }
}
