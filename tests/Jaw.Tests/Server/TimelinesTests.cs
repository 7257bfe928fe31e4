/*
 * Tests TimelineStore. One test checks that a reply deleted by its author is not re-admitted when
 * the same entry is accepted again. The other checks that a large set of blocked users survives
 * saving to a directory and loading into a new store.
 */
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Timelines;
using Jaw.Server.Timelines;

namespace Jaw.Tests.Server;

public class TimelinesTests
{
    [Fact]
    public void AReplyItsAuthorDeletedStaysOutOfTheThreadWhenAPeerRelaysItAgain()
    {
        using var a = SigningKeyPair.Generate();
        using var b = SigningKeyPair.Generate();
        UserId ana = new(a.PublicKey), ben = new(b.PublicKey);
        // Entries signed with the account key itself need no device list.
        var store = new TimelineStore(new TimelineOptions(), _ => true, _ => null!, _ => true, TimeProvider.System, null);
        var now = DateTimeOffset.UtcNow;
        var post = TimelineEntry.Post(a, ana, "post", null, null, now);
        // The reply names the post's Ref as its parent, so it is listed under the post's thread.
        var reply = TimelineEntry.Post(b, ben, "reply", null, post.Ref, now);
        store.Accept(post);
        store.Accept(reply);
        Assert.Single(store.Thread(post.Ref, null)!.Replies);

        // The delete is signed by the reply's own author.
        store.Accept(TimelineEntry.Delete(b, ben, reply.Ref, now));
        Assert.Empty(store.Thread(post.Ref, null)!.Replies);
        // Accepting the identical reply again must not bring it back into the thread.
        store.Accept(reply);
        Assert.Empty(store.Thread(post.Ref, null)!.Replies);
    }

    [Fact]
    public void EveryBlockedTimelineIsStillBlockedAfterARestart()
    {
        var directory = Directory.CreateTempSubdirectory("jaw-timelines-").FullName;
        try
        {
            TimelineStore Start() => new(new TimelineOptions(), _ => true, _ => null!, _ => true, TimeProvider.System, directory);
            var store = Start();
            // 600 users, each with a freshly generated key, so all ids are distinct.
            var blocked = Enumerable.Range(0, 600).Select(_ => new UserId(SigningKeyPair.Generate().PublicKey)).ToList();
            foreach (var user in blocked) Assert.Null(store.SetBlocked(user, true));
            // Save writes to the directory; a second store over the same directory must get the
            // full set back from Load.
            store.Save();

            var again = Start();
            again.Load();
            // Compared as sets, so the order in which blocks come back doesn't matter.
            Assert.Equal(blocked.ToHashSet(), again.Blocked.ToHashSet());
        }
        finally { Directory.Delete(directory, recursive: true); }
    }
}
