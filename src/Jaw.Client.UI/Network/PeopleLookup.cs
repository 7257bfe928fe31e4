using Jaw.Core.Identity;
using Jaw.Core.Naming;

namespace Jaw.Client.UI.Network;

/// <summary>
/// How a person typed into the address box became a destination the client can verify all the
/// way down (whitepaper §3). It <b>always</b> verifies — there is no unverified mode, because a
/// wrong node here is total takeover.
/// </summary>
public sealed class PeopleLookup(NodeConnection connection, HandleCrossCheck crossCheck)
{
    /// <summary>
    /// The person, or a null user with the <see cref="ResolvedPerson.Problem"/> when there is no
    /// such address, no holder of the handle, or a peer names another holder. A null input is
    /// treated as an empty string.
    /// </summary>
    public async Task<ResolvedPerson> ResolveAsync(string typed)
    {
        typed = (typed ?? "").Trim();

        // ── 1. Try it as an address first ────────────────────────────────────────────────────
        // A 64-hex string *can* be a handle — handles allow [a-z0-9]<2,63> — so "is this a
        // handle?" is not a test for whether it is safe to treat as a User ID.
        UserId? asId = null;
        // Parse throws for anything that isn't a key's text, so that falls through to the handle
        // path.
        try { asId = UserId.Parse(typed); }
        catch (Exception e) when (e is FormatException or ArgumentException) { /* typed like an address, but isn't one — treat it as a handle */ }

        if (asId is not null)
        {
            // The node's answer is checked against the id (NodeConnection.LookupAsync).
            var known = (await connection.LookupAsync(asId)).Lookup?.User is not null;
            return new ResolvedPerson(known ? asId : null, "", known ? null : $"No one with the address {typed} is known.");
        }

        // ── 2. Otherwise it's a handle: the node's answer is verified before it is trusted ──
        // Every leading '@' is stripped, so "@alice" and "alice" ask the same.
        var handle = typed.TrimStart('@');
        var reply = await connection.QueryHandleAsync(handle);
        if (reply.Handle is not { State: HandleState.Confirmed or HandleState.Locked, Holder: { } claim })
            return new ResolvedPerson(null, handle, reply.Ok ? $"No one holds {typed}." : reply.Message);

        // ── 3. Compare this result against every other approved node's. A node the directory steers a
        //    person to is the one being asked, so a single answer proves nothing about correctness.
        var opinions = await crossCheck.CheckAsync(handle, claim.Id, connection.Node!.Id);
        // Only an outright disagreement stops the lookup. No answers, or answers holding nothing,
        // still resolve.
        if (opinions.Conflict)
            return new ResolvedPerson(null, handle, $"Other nodes disagree on who holds {typed}.");

        return new ResolvedPerson(claim.Id, handle, null);
    }
}
