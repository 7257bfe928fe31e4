using Jaw.Core.Files;
using Jaw.Core.Identity;

namespace Jaw.Core.Worktrees;

/// A new document version a worktree change created: the new content, who wrote it, and when.
public sealed record WorktreeVersion(FileAttachment Content, UserId Author, long SentAt,
    byte[] EventId);
