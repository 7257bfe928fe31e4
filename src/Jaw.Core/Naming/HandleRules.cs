using System.Security.Cryptography;

namespace Jaw.Core.Naming;

/// <summary>
/// Defaults to DefaultDifficulty, so a claim costs about 2^10 = 1024 hashes unless a caller sets
/// another value.
/// </summary>
public sealed record HandleRules(int Difficulty = HandleRules.DefaultDifficulty, int MaxClaims = 200_000)
{
    /// <summary>
    /// Default proof-of-work: 2^k hashes per claim.
    /// </summary>
    public const int DefaultDifficulty = 10;

    /// <summary>A claim becomes <see cref="HandleState.Locked"/> after this long unchallenged.</summary>
    public static readonly TimeSpan LockAfter = TimeSpan.FromHours(6);

    /// <summary>Independent witnesses a claim is published to, and asked about.</summary>
    public const int WitnessCount = 7;

    /// <summary>Witnesses that saw a claim, or an authority claim is descended from — more than half, so two quorums always share a member.</summary>
    public static int Quorum(int witnesses) => witnesses / 2 + 1;

    /// <summary>How many witness statements one claim carries. Dropping supporters then means dropping the claim under them.</summary>
    public const int MaxStatementsPerClaim = 32;
}

/// <summary>
/// What one node concludes about one name, from every notarized claim it has heard. A key can read
/// <see cref="HandleState.Contested"/> on one node that has seen a rival and <see cref="HandleState.Locked"/>
/// on another that hasn't — each is right about what it knows, and the record only reconciles when the
/// rival reaches it. HandleResolver has the half about gossip, acceptance and epochs.
/// </summary>
public sealed record HandleStatus(
    string Key,
    HandleState State,
    HandleClaim? Holder,
    int Backing,
    int Quorum,
    int Witnesses,
    IReadOnlyList<WitnessStatement> Statements)
{
    /// <summary>
    /// A contested name still counts as taken, so no new claim can slip in while a rival is being
    /// resolved; a name in any other state reads as free.
    /// </summary>
    public bool IsTaken => State is HandleState.Locked or HandleState.Contested;
}
