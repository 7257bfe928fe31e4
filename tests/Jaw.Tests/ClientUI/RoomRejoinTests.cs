/*
 * Ana creates a private room and invites Ben, who accepts, and then kicks him. The test checks
 * that Ben's later key request leaves the count of State epochs unchanged. Ana then invites him
 * again, he accepts, and his next message reaches her.
 */
using Jaw.Client.UI.Messaging;
using Jaw.Core.Rooms;
using EpochKind = Jaw.Core.Objects.EpochKind;

namespace Jaw.Tests.ClientUI;

public class RoomRejoinTests
{
    [Fact]
    public async Task SomeoneKickedIsAskedBackAndTalksAgain()
    {
        await using var node = new TestNode();
        await using var ana = await Person.StartAsync(node, "Ana");
        await using var ben = await Person.StartAsync(node, "Ben");
        var room = await ana.Rooms.CreateAsync("Team", "", RoomKind.MultiChannel, RoomVisibility.Private, [ben.Id]);
        // These local helpers read Ana's view of the room again on every call, so each poll sees
        // the latest state.
        RoomState Ana() => ana.Rooms.Get(room)!.State!;
        // Counts only the epochs of kind State, which is where a turn of the keys would show.
        int StateKeys() => ana.Rooms.Get(room)!.Epochs.Count(e => e.Kind == EpochKind.State);
        // The invitation has arrived once the room appears in Ben's list; joining is a separate
        // step.
        await Person.Until(() => ben.Rooms.Get(room) is not null);
        Assert.Null(await ben.Rooms.AcceptInviteAsync(room));
        await Person.Until(() => Ana().IsMember(ben.Id));

        Assert.Null(await ana.Rooms.KickAsync(room, ben.Id));
        // Waits for Ben's own view to drop him, so the kick has reached his client.
        await Person.Until(() => ben.Rooms.Get(room)!.State!.IsMember(ben.Id) == false);
        // The kick turns the keys once, not again on each later change (here his asking again).
        var keys = StateKeys();
        await ben.Rooms.RequestKeysAsync(ben.Rooms.Get(room)!);
        // A fixed one-second pause, since the assertion checks that nothing changed and there is
        // nothing to poll for.
        await Task.Delay(1000);
        Assert.Equal(keys, StateKeys());

        // Asked back, he is offered the room as an invitation, joins and is heard.
        Assert.Null(await ana.Rooms.InviteAsync(room, ben.Id));
        // The room shows InvitedBy as Ana once the new invitation reaches Ben.
        await Person.Until(() => ben.Rooms.Get(room)!.InvitedBy == ana.Id);
        Assert.Null(await ben.Rooms.AcceptInviteAsync(room));
        Assert.Null(await ben.Rooms.SendAsync(room, "main", "back"));
        await Person.Until(() => Ana().Messages.Any(m => m.Text == "back"));
    }
}
