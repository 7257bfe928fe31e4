using Jaw.Core.Identity;

namespace Jaw.Core.Messaging;

/// <summary>
/// Text to draw and, when set, the user it names.
/// </summary>
public readonly record struct MentionPart(string Text, UserId? User);
