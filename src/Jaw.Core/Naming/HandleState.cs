namespace Jaw.Core.Naming;

// The state of a handle claim as a node knows it.
public enum HandleState
{
    /// <summary>
    /// Numbered by declaration order; inserting a member renumbers the ones after it.
    /// </summary>
    Free,
    Pending,
    Held,
    Locked,
    Contested,
    Confirmed,
    /// <summary>No claim: the same state as <see cref="Free"/>.</summary>
    Unclaimed = Free
}
