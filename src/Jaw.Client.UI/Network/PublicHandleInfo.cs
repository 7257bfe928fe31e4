/*
 * Immutable record pairing four text fields with four integer counts; records compare equal when
 * every field matches.
 */
namespace Jaw.Client.UI.Network;

public sealed record PublicHandleInfo(
    string Handle,
    string Problem,
    string State,
    string UserId,
    int Backing,
    int Quorum,
    int Witnesses,
    int Difficulty);
