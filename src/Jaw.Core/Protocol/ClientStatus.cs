namespace Jaw.Core.Protocol;

// Outcomes of client exchanges, answered with a plain status word.
public enum ClientStatus : uint
{
    /// <summary>
    /// Zero is success, so a default status reads as Ok.
    /// </summary>
    Ok = 0,
    BadRequest = 1,
    NotRegistered = 2,
    NotFound = 3,
    Refused = 4
}
