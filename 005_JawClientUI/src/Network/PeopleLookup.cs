using System.Security.Cryptography;
using Jaw.Core.Identity;
using Jaw.Core.Naming;
using static Jaw.Core.Protocol.HandleMessages;

namespace Jaw.Client.UI.Network;

/// <summary>
/// How a person typed into the address box became a destination the client can verify all the
/// way down (whitepaper §3). It <b>always</b> verifies — there is no unverified mode, because a
/// wrong node here is total takeover.
/// </summary>
public sealed class PeopleLookup(NodeConnection connection, HandleCrossCheck crossCheck)
{
    /// <summary>
    /// Throws HandleClaimInvalidException when there is no claim, no holder at the claimed home, or
    /// a peer names another holder. A null input is treated as an empty string.
    /// </summary>
    public async Task<ResolvedPerson> ResolveAsync(string typed)
    {
        typed = (typed ?? "").Trim();

        // ── 1. Try it as an address first ────────────────────────────────────────────────────
        // A 64-hex string *can* be a handle — handles allow [a-z0-9]<2,63> — so "is this a
        // handle?" is not a test for whether it is safe to treat as a User ID.
        UserId? asId = null;
        // TryParse can throw FormatException as well as return false, so both outcomes fall
        // through to the handle path.
        try { asId = UserId.TryParse(typed, out var id) ? id : (UserId?)null; }
        catch (FormatException) { /* typed like an address, but isn't one — treat it as a handle */ }

        if (asId is not null)
        {
            var verified = await connection.ResolveUserHomeNodeAsync(asId);
            // Only this path computes a safety label; the handle path returns without one.
            var sLabel = Fingerprint.Format(SafetyNumber.OfIdentityKeys(connection.Identity.UserKey, verified.UserKey));
            return new ResolvedPerson(asId, verified.HomeNode, verified.HomeUrl, null, sLabel);
        }

        // ── 2. Otherwise it's a handle: verify the claim, then find the holder ──────────────
        var domain = "localhost";
        // Every leading '@' is stripped. "@alice" gives node "alice" on "localhost", and
        // "alice@example" gives node "alice" on "example".
        var node = typed.TrimStart('@');
        var at = node.IndexOf('@');
        // The split is at the first remaining '@', so "a@b@c" gives node "a" and domain "b@c".
        if (at >= 0) { domain = node[(at + 1)..]; node = node[..at]; }

        var reply = await connection.FindHandleHoldersAsync(node, domain);
        if (reply.Holders.Count == 0)
            throw new HandleClaimInvalidException($"no handle claim found for {typed}");

        // The highest Sequence wins. OrderByDescending is stable, so ties keep the reply's order.
        var claim = reply.Holders.Select(h => h.Claim).OrderByDescending(c => c.Sequence).First();

        // ── 3. Ask the claim's home node which user holds this handle ────────────────────────
        // The claim's own "home" text is only a hint for naming the holder — resolve it through
        // the trusted directory. A self-asserted host address must never be the *only* place the
        // holder's keys are taken from: dial a directory node directly, verify the handle claim
        // against the keys that node returns, and read the claim's home text only as a label. An
        // unverifiable serving node stops the lookup; the claim's own text is never followed as an
        // address.
        var serving = await connection.ResolveHomeNodeAsync(claim.Home,
            sameNameAs: connection.Identity.UserKey);
        // The query uses the chosen claim's node and domain, not the typed text.
        var asked = await HandleRpc.FindAsync(serving.Http, new HandleFindRequest { Node = claim.Node, Domain = claim.Domain });
        if (asked.Results.Count == 0)
            throw new HandleClaimInvalidException($"no holder found at claimed home for {typed}");

        // ── 4. Find the result matching the chosen claim ─────────────────────────────────────
        var matched = asked.Results.FirstOrDefault(r => r.Claim.UserId == claim.UserId)
            ?? asked.Results.First();

        // ── 5. Verify the signed chain ────────────────────────────────────────────────────────
        var verifiedHolder = HandleClaimVerification.Verify(
            claim, matched.UserKey, claim.Node.ToString() + '@' + claim.Domain.ToString());

        // 6. Compare this result against every other approved node's. A node the directory steers a
        //    person to is the one being asked, so a single answer proves nothing about correctness.
        var opinions = await crossCheck.CheckAsync(node + "@" + domain, verifiedHolder.UserId, matched.HomeNode);
        // Only an outright disagreement stops the lookup. No answers, or answers holding nothing,
        // still resolve.
        if (opinions.Conflict)
            throw new HandleClaimInvalidException($"other nodes disagree on who holds {typed}");

        return new ResolvedPerson(verifiedHolder.UserId, matched.HomeNode, matched.HomeUrl, claim);
    }
}
