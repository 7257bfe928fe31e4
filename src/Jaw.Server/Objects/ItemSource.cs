/*
 * Sources an item can be attributed to, each with a fixed number.
 */
namespace Jaw.Server.Objects;

public enum ItemSource
{
    App = 0,
    Peer = 1,
    Restore = 2,
    Migration = 3,
}
