namespace Jaw.Core.Messaging;

// The kind of direct message a payload carries.
public enum DirectMessageKind : uint
{
    /// <summary>
    /// Values are explicit, and reordering the members leaves them unchanged.
    /// </summary>
    Message = 0,
    Edit = 1,
    Delete = 2,
    LinkPreview = 3,
    File = 4
}
