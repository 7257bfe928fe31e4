namespace Jaw.Core.Rooms;

// An interactive component attached to a message: a button or a
// select menu.
public enum ComponentKind : uint
{
    /// <summary>
    /// Values start at 1, so 0 is no component.
    /// </summary>
    Button = 1,
    Select = 2
}
