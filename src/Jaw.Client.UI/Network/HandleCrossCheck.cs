using Jaw.Core.Identity;

namespace Jaw.Client.UI.Network;

/// <summary>
/// The result of asking the home node's peers who holds a handle (whitepaper §3). The people
/// directory is built to be served offline, so its entries go stale — a handle can be cached as
/// held by someone who no longer owns it. <b>Asked</b> is how many other approved nodes were
/// willing to answer; <b>Answered</b> is how many actually did. The holder counts of those who did:
/// <b>Agree</b> said this holder still holds it, <b>Disagree</b> named someone else.
/// </summary>
public sealed record HandleCrossCheckResult(int Asked, int Answered, int Agree, int Disagree)
{
    /// <summary>Someone else says they hold the handle — the directory entry resolved may be stale.</summary>
    public bool Conflict => Disagree > 0;

    /// <summary>No peer disagrees and at least one agrees.</summary>
    public bool Confirmed => Agree > 0 && Disagree == 0;
}

/// <summary>
/// Asks the approved peers who they say holds a handle. Peers only — the home node is never an
/// independent source for its own directory (whitepaper §3).
/// </summary>
public sealed class HandleCrossCheck(IBootstrapSource bootstrap, INodeProbe probe)
{
    /// <summary>
    /// Asked is the number of peers picked and Answered the number of replies, so a peer that stays
    /// silent counts only in Asked. With no replies at all, Agree and Disagree are both 0, and the
    /// result is neither Conflict nor Confirmed.
    /// </summary>
    public async Task<HandleCrossCheckResult> CheckAsync(string handle, UserId holder,
        NodeId homeNode, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(handle);
        ArgumentNullException.ThrowIfNull(holder);

        // A source with no usable list gives null: no peers to ask.
        var list = await bootstrap.LoadAsync(cancellationToken);
        var peers = list is null ? [] : SecondOpinions.Pick(list, homeNode);
        var answers = await SecondOpinions.AskAsync(peers,
            (http, ct) => probe.QueryHandleAsync(http, handle, ct), cancellationToken,
            probe.TimeoutFor);

        // Only an answer that actually holds the handle counts — a peer that holds nothing has not
        // given an opinion, it has not heard.
        var held = answers.Where(a => a.State is "held" or "locked" && a.UserId is not null).ToList();
        // Holders are compared by their string form. For example, three held answers with two
        // naming this holder give Agree 2, Disagree 1 and Conflict true.
        var agree = held.Count(a => a.UserId == holder.ToString());
        return new HandleCrossCheckResult(peers.Count, answers.Count, agree, held.Count - agree);
    }
}
