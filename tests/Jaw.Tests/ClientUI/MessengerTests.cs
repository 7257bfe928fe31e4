namespace Jaw.Tests.ClientUI;

public class MessengerTests
{
    [Fact]
    public async Task ADirectMessageIsSentEditedAndDeleted()
    {
        await using var node = new TestNode();
        await using var ana = await Person.StartAsync(node, "Ana");
        await using var ben = await Person.StartAsync(node, "Ben");

        Assert.Null(await ana.Messenger.SendAsync(ben.Id, "hi Ben"));
        // Someone new is a request until it's accepted.
        await Person.Until(() => ben.Messenger.Requests.Contains(ana.Id));
        // Its messages come out once it's joined, not while the accept still syncs (an answer would accept it twice).
        var early = false;
        ben.Rooms.SealedCopiesReceived += (room, _, _) => early |= ben.Rooms.IsDirectRequest(room);
        Assert.Null(await ben.Messenger.AcceptRequestAsync(ana.Id));
        await Person.Until(() => ben.Messenger.Get(ana.Id)?.Messages.Any(m => m.Text == "hi Ben") == true);
        Assert.False(early);
        var sent = ana.Messenger.Get(ben.Id)!.Messages.Single();

        Assert.Null(await ana.Messenger.EditAsync(ben.Id, sent.Id, "hi, Ben"));
        await Person.Until(() => ben.Messenger.Get(ana.Id)!.Messages.Single().Text == "hi, Ben");
        Assert.Null(await ana.Messenger.DeleteAsync(ben.Id, sent.Id));
        await Person.Until(() => ben.Messenger.Get(ana.Id)!.Messages.Count == 0);

        // Only what you sent is yours to change.
        Assert.NotNull(await ben.Messenger.EditAsync(ana.Id, sent.Id, "hijacked"));

        // A message arriving while stopped waits for the history; stopped again and started, it neither blocks the start nor later messages.
        ben.Messenger.Stop();
        var arrived = false;
        ben.Rooms.SealedCopiesReceived += (_, _, _) => arrived = true;
        Assert.Null(await ana.Messenger.SendAsync(ben.Id, "while away"));
        await Person.Until(() => arrived);
        ben.Messenger.Stop();
        await ben.Messenger.StartAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Null(await ana.Messenger.SendAsync(ben.Id, "after"));
        await Person.Until(() => ben.Messenger.Get(ana.Id)?.Messages.Any(m => m.Text == "after") == true);
    }
}
