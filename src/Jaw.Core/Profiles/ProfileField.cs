namespace Jaw.Core.Profiles;

public enum ProfileField
{
    /// <summary>
    /// Values start at 1, so a zero field is never valid.
    /// </summary>
    DisplayName = 1,
    Status = 2,
    StatusUntil = 3,
    Picture = 4,
    Bio = 5,
    // A list of personal links.
    Links = 6,
    // One room the holder promotes, or none.
    PromotedRoom = 7
}
