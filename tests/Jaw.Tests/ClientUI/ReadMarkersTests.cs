/*
 * Builds a direct chat in which Ben has two incoming messages from Ana, then checks ReadMarkers
 * over Ben's own store. It covers that a mark made before LoadAsync is ignored, that marking the
 * newest time clears the count, that a new instance over the same store keeps the mark, and that a
 * lower mark does not undo it.
 */
using Jaw.Client.UI.Messaging;

namespace Jaw.Tests.ClientUI;

public class ReadMarkersTests
{
    [Fact]
    public async Task UnreadCountsFallWhenAChatIsReadAndStayReadAfterARestart()
    {
        await using var node = new TestNode();
        await using var ana = await Person.StartAsync(node, "Ana");
        await using var ben = await Person.StartAsync(node, "Ben");
        Assert.Null(await ana.Messenger.SendAsync(ben.Id, "hi Ben"));
        await Person.Until(() => ben.Messenger.Requests.Contains(ana.Id));
        Assert.Null(await ben.Messenger.AcceptRequestAsync(ana.Id));
        Assert.Null(await ana.Messenger.SendAsync(ben.Id, "are you there?"));
        // This collects the send times in milliseconds of Ben's incoming messages only; it returns
        // an empty array while the chat does not exist yet.
        long[] Arrived() => [.. ben.Messenger.Get(ana.Id)?.Messages.Where(m => !m.Outgoing).Select(m => m.SentAt.ToUnixTimeMilliseconds()) ?? []];
        await Person.Until(() => Arrived().Length == 2);
        var chat = ReadMarkers.Dm(ana.Id);
        // Ben's store is used so that the second instance below reads what this one saved.
        var markers = new ReadMarkers(ben.Identity, ben.Store);

        // Nothing is marked before the store is open.
        await markers.MarkReadAsync(chat, Arrived().Max());
        await markers.LoadAsync();
        // Both messages still count as unread, which shows the mark made before loading was
        // dropped.
        Assert.Equal(2, markers.Unread(chat, Arrived()));
        await markers.MarkReadAsync(chat, Arrived().Max());
        Assert.Equal(0, markers.Unread(chat, Arrived()));

        // The new instance, over the same store, stands in for a restart.
        var restarted = new ReadMarkers(ben.Identity, ben.Store);
        await restarted.LoadAsync();
        Assert.Equal(0, restarted.Unread(chat, Arrived()));
        // A mark never goes back; what comes later is unread.
        await restarted.MarkReadAsync(chat, 0);
        // After the attempt to move the mark back to 0, only the third message should count as
        // unread.
        Assert.Null(await ana.Messenger.SendAsync(ben.Id, "hello?"));
        await Person.Until(() => Arrived().Length == 3);
        // The count is 1, not 3: the earlier mark held despite MarkReadAsync(chat, 0).
        Assert.Equal(1, restarted.Unread(chat, Arrived()));
    }
}
