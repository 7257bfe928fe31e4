using Jaw.Core.Identity;
using Jaw.Core.Worktrees;

namespace Jaw.Client.UI.Worktrees;

/// <summary>
/// Where someone else's caret is in the file, as we last heard it - shown as a marker you can
/// see travel as they type, which is most of what makes a shared document feel shared.
/// </summary>
public sealed record RemoteCursor(UserId User, TextRef Cursor, TextRef SelectionEnd, DateTimeOffset Seen);
