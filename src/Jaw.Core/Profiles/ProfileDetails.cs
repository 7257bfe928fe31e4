using Jaw.Core.Objects;

namespace Jaw.Core.Profiles;

/// <summary>
/// A profile's body: what a page is about, where else its author can be reached,
/// and the one room they promote.
/// </summary>
public sealed record ProfileDetails(string Bio, IReadOnlyList<ProfileLink> Links, SealedObjectId? PromotedRoom)
{
    /// <summary>The state a profile's record starts from, before its author has written anything.</summary>
    public static ProfileDetails None { get; } = new ProfileDetails("", Array.Empty<ProfileLink>(), null);
}
