/*
 * Names four forwarding kinds, numbered from one, so zero names no kind.
 */
namespace Jaw.Core.Forwarding;

public enum ForwardKind : uint
{
    Echo = 1,
    Post = 2,
    Watch = 3,
    App = 4
}
