/*
 * Outcomes of adding a temporary entry: added, already known, or refused.
 */
namespace Jaw.Server.Objects;

public enum TemporaryResult
{
    Added = 0,
    Known = 1,
    Refused = 2,
}
