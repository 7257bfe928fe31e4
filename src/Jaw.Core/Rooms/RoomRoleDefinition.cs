using System.Linq;

namespace Jaw.Core.Rooms;

/// <summary>
/// A role definition: a named set of permissions that room managers can assign to
/// principals. Before any room-manager action has committed, every room's role
/// table is the built-in set { everyone, worktree, voice, text } — see spec 004.
/// </summary>
public sealed record RoomRoleDefinition(string Id, string Name, uint Color, RoomPermissions Permissions, int Position)
{
    /// <summary>
    /// The role every principal implicitly holds — never stored as a principal
    /// object, always recognized by this literal string.
    /// </summary>
    public const string Everyone = "everyone";

    /// <summary>The default <c>everyone</c> role (spec 004 section 2).</summary>
    public static RoomRoleDefinition DefaultEveryone { get; } =
        new(Everyone, Everyone, 0, RoomPermissions.SendMessages | RoomPermissions.Invite
            // Formerly implicit: per-author message edit/delete and room visibility
            // were checked against raw principal ids before spec 004; now they go
            // through role permissions so every room needs grant/revoke/lockout
            // the same way as every other capability.
            | RoomPermissions.EditOwnMessages | RoomPermissions.DeleteOwnMessages | RoomPermissions.ViewChannel,
            Position: 0);

    /// <summary>Maximum length of a role id (spec 004 section 2).</summary>
    public const int MaxIdLength = 16;

    /// <summary>Maximum length of a role's display name.</summary>
    public const int MaxNameLength = 32;

    /// <summary>Maximum number of roles per room.</summary>
    public const int MaxRoles = 50;

    /// <summary>
    /// The permission bits that were formerly implicit (spec 004 decision 6) —
    /// <c>everyone</c>'s default permissions and the pinned-permission mask for
    /// <c>everyone</c> before any delta has committed.
    /// </summary>
    public const RoomPermissions FormerlyImplicit =
        RoomPermissions.EditOwnMessages | RoomPermissions.DeleteOwnMessages | RoomPermissions.ViewChannel;

    /// <summary>Built-in <c>worktree</c> role's default permissions (spec 004).</summary>
    public const RoomPermissions WorktreeDefaults = RoomPermissions.EditFiles | RoomPermissions.DeleteFiles;
    /// <summary>Built-in <c>voice</c> role's default permissions.</summary>
    public const RoomPermissions VoiceDefaults = RoomPermissions.Connect | RoomPermissions.Speak;
    /// <summary>Built-in <c>text</c> role's default permissions.</summary>
    public const RoomPermissions TextDefaults = RoomPermissions.EmbedApps;

    /// <summary>Whether this definition's id, name, color, and position are all within bounds.</summary>
    public bool IsValid =>
        Id.Length is > 0 and <= MaxIdLength &&
        Id.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-') &&
        Name.Length is > 0 and <= MaxNameLength &&
        Color <= 0xFFFFFF &&
        (Permissions & (RoomPermissions)0x7FF0_0000u) == 0 &&
        (Id == Everyone ? Position == 0 : Position > 0);
}
