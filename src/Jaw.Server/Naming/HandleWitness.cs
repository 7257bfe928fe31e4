using Jaw.Core.Identity;
using Jaw.Core.Naming;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Peers;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Naming;

/// <summary>
/// This node's part in a name family: it is a witness for the keys it sits XOR-closest to among the nodes it knows
/// (<see cref="HandleRegistry.WitnessesFor(string, IEnumerable{NodeId}, NameFamily)"/>), signs a statement for the one
/// claim it backs on such a key, and answers what it makes of a name from the claims and statements it holds.
/// </summary>
public sealed partial class HandleWitness
{
    private readonly LocalNode _local;
    private readonly RecordDirectory<NodeId, NodeRecord> _nodes;
    private readonly TimeProvider _time;
    private readonly ILogger<HandleWitness> _logger;

    public HandleWitness(HandleRegistry registry, LocalNode local, RecordDirectory<NodeId, NodeRecord> nodes,
        TimeProvider time, ILogger<HandleWitness> logger)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(nodes);
        Registry = registry;
        _local = local;
        _nodes = nodes;
        _time = time;
        _logger = logger;
    }

    public HandleRegistry Registry { get; }

    /// <summary>The witnesses of a key among the nodes this node holds records of, itself included.</summary>
    public IReadOnlyList<NodeId> WitnessesFor(string key) =>
        HandleRegistry.WitnessesFor(key, _nodes.All.Select(r => r.Id).Append(_local.Identity.Id), Registry.Family);

    /// <summary>
    /// This node's statement for the claim it backs on a key, unmerged: made when this node is one of the key's
    /// witnesses and backs no live claim on it yet, for the best-backed live claim (so a newcomer doesn't outbid the
    /// holder others already saw); null when there is nothing new to say.
    /// </summary>
    public WitnessStatement? Witness(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        var self = _local.Identity.Id;
        if (key.Length == 0 || Registry.BackedBy(self, key) is not null || !WitnessesFor(key).Contains(self))
            return null;
        if (Registry.CandidateToBack(key) is not { } claim)
            return null;
        LogWitnessed(claim.Handle, claim.Id);
        return WitnessStatement.Create(_local.Identity.Key, key, claim.Id, _time.GetUtcNow(), Registry.Family);
    }

    /// <summary>
    /// What this node makes of a name: its holder by the claims and statements held here, or free. A user id in place
    /// of a name asks for the name that user's current claim is on. <paramref name="difficulty"/> is the work a claim
    /// here must carry, told to the asker.
    /// </summary>
    public HandleMessages.Result Status(string handle, int difficulty)
    {
        ArgumentNullException.ThrowIfNull(handle);
        if (!Handle.TryNormalize(handle, out var name, out var problem))
        {
            if (!TryParseUser(handle, out var user) || !Registry.Claims.TryGet(user, out var claim) || claim!.IsRelease)
                return new HandleMessages.Result(handle, problem ?? "", HandleState.Free, null, 0, 0, 0, difficulty, []);
            name = claim.Handle;
        }
        var key = Handle.Key(name);
        var status = Registry.Resolve(key, WitnessesFor(key));
        return new HandleMessages.Result(name, "", status.State, status.Holder, status.Backing, status.Quorum,
            status.Witnesses, difficulty, status.Statements);
    }

    /// <summary>A user id's text form: the Base32 of a 32-byte key.</summary>
    private static bool TryParseUser(string text, out UserId user)
    {
        var ok = Jaw.Core.Encoding.Base32.TryDecode(text.Trim(), out var raw) && raw.Length == Jaw.Core.Crypto.PublicKey.Length;
        user = ok ? new UserId(new Jaw.Core.Crypto.PublicKey(raw)) : null!;
        return ok;
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Witnessing @{Handle} held by {User}")]
    private partial void LogWitnessed(string handle, UserId user);
}
