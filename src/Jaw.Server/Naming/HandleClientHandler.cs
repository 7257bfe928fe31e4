using Jaw.Core.Naming;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Peers;

namespace Jaw.Server.Naming;

/// <summary>
/// Answers a client's handle requests: take a claim (its signature and work checked by the registry, and refused when
/// the name is another's here), say what this node makes of a name or of a user's name, and find held names by prefix.
/// </summary>
public sealed class HandleClientHandler(
    HandleWitness witness,
    HandleClaimGossip claims,
    HandleOptions options,
    PeerManager peers)
{
    /// <summary>True for the handle requests.</summary>
    public static bool Owns(FrameType type) =>
        type is FrameType.ClaimHandle or FrameType.QueryHandle or FrameType.SearchHandles;

    public Frame Handle(Frame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        try
        {
            return frame.Type switch
            {
                FrameType.ClaimHandle => Claim(HandleClaim.Decode(frame.Body)),
                FrameType.QueryHandle => new Frame(FrameType.HandleResult, body: HandleMessages.Encode(
                    witness.Status(HandleMessages.DecodeQuery(frame.Body).Handle, options.Difficulty))),
                FrameType.SearchHandles => Search(HandleMessages.DecodeQuery(frame.Body).Handle),
                _ => Status(ClientStatus.BadRequest, "Unknown request."),
            };
        }
        catch (FormatException e)
        {
            return Status(ClientStatus.BadRequest, e.Message);
        }
    }

    private Frame Claim(HandleClaim claim)
    {
        // A name another claimant holds here, settled or still gathering witnesses, is theirs; a release names none.
        if (!claim.IsRelease && witness.Status(claim.Handle, options.Difficulty) is
                { State: not HandleState.Free, Holder: { } holder } && holder.Id != claim.Id)
            return Status(ClientStatus.Refused, holder.Handle == claim.Handle
                ? $"@{claim.Handle} is taken."
                : $"@{claim.Handle} is too close to @{holder.Handle}, which is taken.");
        return claims.Submit(claim, peers) switch
        {
            MergeResult.Added or MergeResult.Updated or MergeResult.Stale =>
                Status(ClientStatus.Ok, claim.IsRelease ? "Released." : "Claimed."),
            MergeResult.Invalid => Status(ClientStatus.BadRequest,
                $"The claim doesn't check out: its signature, or its work (at least {options.Difficulty} bits here)."),
            MergeResult.Expired or MergeResult.FromFuture =>
                Status(ClientStatus.BadRequest, "The claim's time is off; check this device's clock."),
            MergeResult.Refused => Status(ClientStatus.Refused, "Your handle is locked in; it can't move to another name yet."),
            _ => Status(ClientStatus.Refused, "This node holds all the claims it can."),
        };
    }

    /// <summary>The held names starting with the typed prefix, each as this node resolves it.</summary>
    private Frame Search(string typed)
    {
        var prefix = HandleMessages.SearchPrefix(typed);
        var results = prefix.Length < HandleMessages.MinSearchLength
            ? []
            : witness.Registry.Claims.All
                .Where(c => !c.IsRelease && c.Handle.StartsWith(prefix, StringComparison.Ordinal))
                .DistinctBy(c => c.Key)
                .Select(c => witness.Status(c.Handle, options.Difficulty))
                .Where(r => r.Holder is not null)
                .Take(HandleMessages.MaxSearchResults)
                .ToList();
        return new Frame(FrameType.HandleSearchResults, body: HandleMessages.EncodeSearchResults(results));
    }

    private static Frame Status(ClientStatus status, string message)
        => new(FrameType.Response, body: ClientMessages.Encode(new ClientMessages.Response(status, message)));
}
