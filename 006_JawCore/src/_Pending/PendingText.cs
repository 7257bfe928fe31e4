// PLACEHOLDER (not for commit to main): replaced by the real members.
namespace Jaw.Core.Worktrees { partial class TextDocument { public bool IsCleanCut(TextRef cut) => throw new NotImplementedException(); void Link(int node, out int previous, out int following) => throw new NotImplementedException(); void Unlink(int node) => throw new NotImplementedException(); } }
namespace Jaw.Core.NodeApps { partial record ScreenAction { static bool Allowed(InputElement input, InputValue value) => throw new NotImplementedException(); } }
