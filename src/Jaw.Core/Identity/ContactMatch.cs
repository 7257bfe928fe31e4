namespace Jaw.Core.Identity;

// Whether an identity is one the user already talks to, a lookalike
// of such a contact, or unknown.
public enum ContactMatch
{
    /// <summary>
    /// Members have no explicit values, so reordering changes their numbers.
    /// </summary>
    Known,
    Lookalike,
    Unknown
}
