namespace Jaw.Core.Rooms;

// The declared appearance of a button.
public enum ButtonStyle : uint
{
    /// <summary>
    /// Values start at 1, so 0 is no style.
    /// </summary>
    Primary = 1,
    Secondary = 2,
    Danger = 3
}
