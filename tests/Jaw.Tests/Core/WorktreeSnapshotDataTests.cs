using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Worktrees;

namespace Jaw.Tests.Core;

public class WorktreeSnapshotDataTests
{
    // A member loads another's snapshot to check it: a top-level item read back must hash and rebuild as written.
    [Fact]
    public void TopLevelItemReadBackHashesAndRebuilds()
    {
        var data = new WorktreeSnapshotData([new WorktreeSnapshotItem(new byte[16], WorktreeItemType.File, [], "notes.md",
            false, null!, false, new UserId(SigningKeyPair.Generate().PublicKey), 1, 1, new byte[Worktree.MaxDepth], null!, null!)]);
        var read = WorktreeSnapshotData.Decode(data.Encode());
        Assert.Equal(data.Hash(), read.Hash());
        Assert.NotNull(Worktree.FromData(read));
    }
}
