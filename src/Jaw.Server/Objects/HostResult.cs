/*
 * Two results a host request can report, with fixed numbers.
 */
namespace Jaw.Server.Objects;

public enum HostResult
{
    Hosted = 0,
    Deleted = 1,
}
