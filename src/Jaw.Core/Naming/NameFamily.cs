namespace Jaw.Core.Naming;

/// <summary>
/// The domains of one name system: claims under <c>ClaimDomain</c>, witness statements under
/// <c>StatementDomain</c>, proof of work under <c>WorkDomain</c>, witness sets under
/// <c>WitnessSetDomain</c>. Handles and application ids are separate families.
/// </summary>
public sealed record NameFamily(
    string Name,
    string ClaimDomain,
    string StatementDomain,
    string WorkDomain,
    string WitnessSetDomain)
{
    /// <summary>
    /// The domain strings are part of every signing input, so changing one invalidates every
    /// signature already made under it.
    /// </summary>
    public static readonly NameFamily Handles = new(
        "handle",
        "jaw/handle-claim/v1",
        "jaw/handle-witness/v1",
        "jaw/handle-pow/v1",
        "jaw/handle/v1");

    /// <summary>
    /// Distinct domains from handles mean a signed handle claim can never verify as an application
    /// id claim, or the reverse.
    /// </summary>
    public static readonly NameFamily AppIds = new(
        "AppID",
        "jaw/appid-claim/v1",
        "jaw/appid-witness/v1",
        "jaw/appid-pow/v1",
        "jaw/appid/v1");
}
