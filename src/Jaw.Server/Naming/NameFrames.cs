using Jaw.Core.Protocol;

namespace Jaw.Server.Naming;

/// <summary>
/// Which wire frame types a namespace's naming protocol uses.
/// </summary>
public sealed record NameFrames(FrameType ClaimSummary, FrameType Claims, FrameType StatementSummary, FrameType Statements)
{
    /// <summary>
    /// Each set must use only its own namespace's frame types, so handle and AppId traffic never
    /// cross.
    /// </summary>
    public static readonly NameFrames Handles = new(FrameType.HandleClaimSummary, FrameType.HandleClaims, FrameType.WitnessSummary, FrameType.WitnessStatements);
    public static readonly NameFrames AppIds = new(FrameType.AppIdClaimSummary, FrameType.AppIdClaims, FrameType.AppIdWitnessSummary, FrameType.AppIdWitnessStatements);
}
