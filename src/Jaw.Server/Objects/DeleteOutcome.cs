/*
 * Outcomes a delete can report, numbered explicitly from zero to three.
 */
namespace Jaw.Server.Objects;

public enum DeleteOutcome
{
    Deleted = 0,
    AlreadyDeleted = 1,
    NotHere = 2,
    Refused = 3,
}
