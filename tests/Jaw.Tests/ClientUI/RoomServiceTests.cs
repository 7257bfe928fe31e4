using Jaw.Client.UI.Messaging;
using Jaw.Core.Protocol;
using Jaw.Core.Rooms;

namespace Jaw.Tests.ClientUI;

public class RoomServiceTests
{
    [Fact]
    public async Task RoomMessagesAreSentEditedReactedToPinnedAndDeleted()
    {
        await using var node = new TestNode();
        await using var ana = await Person.StartAsync(node, "Ana");
        var room = await ana.Rooms.CreateAsync("Team", "", RoomKind.MultiChannel, RoomVisibility.Private);
        RoomState State() => ana.Rooms.Get(room)!.State!;

        Assert.Null(await ana.Rooms.SendAsync(room, "main", "hello"));
        var sent = Assert.Single(State().Messages);
        Assert.Null(await ana.Rooms.EditAsync(room, sent.Id, "hello there"));
        Assert.True(State().Message(sent.Id)!.Edited);

        RoomEvent? reaction = null;
        ana.Rooms.MessageSent += (_, e) => reaction = e.Kind == RoomEventKind.Reaction ? e : reaction;
        Assert.Null(await ana.Rooms.ReactAsync(room, sent.Id, "👍"));
        Assert.True(State().IsAccepted(reaction!.Id));

        Assert.Null(await ana.Rooms.PinMessageAsync(room, "main", sent.Id, true));
        Assert.True(State().IsPinned("main", sent.Id));
        Assert.Null(await ana.Rooms.DeleteAsync(room, sent.Id));
        Assert.Empty(State().Messages);
    }

    [Fact]
    public async Task AnInvitedPersonJoinsReadsGetsARoleAndIsKicked()
    {
        await using var node = new TestNode();
        await using var ana = await Person.StartAsync(node, "Ana");
        await using var ben = await Person.StartAsync(node, "Ben");
        var room = await ana.Rooms.CreateAsync("Team", "", RoomKind.MultiChannel, RoomVisibility.Private, [ben.Id]);
        RoomState Ana() => ana.Rooms.Get(room)!.State!;

        // The invitation's keys reach Ben through his mailbox; joining is his to do.
        await Person.Until(() => ben.Rooms.Get(room) is not null);
        Assert.Null(await ben.Rooms.AcceptInviteAsync(room));
        await Person.Until(() => Ana().IsMember(ben.Id));
        Assert.Null(await ana.Rooms.SendAsync(room, "main", "welcome"));
        await Person.Until(() => ben.Rooms.Get(room)?.State?.Messages.Any(m => m.Text == "welcome") == true);

        Assert.Null(await ana.Rooms.AssignRolesAsync(room, ben.Id, ["moderator"]));
        Assert.Contains(Ana().RolesOf(ben.Id), r => r.Id == "moderator");
        Assert.Null(await ana.Rooms.SetUserPermissionsAsync(room, "main", ben.Id, RoomPermissions.None, RoomPermissions.SendMessages));
        await Person.Until(() => ben.Rooms.Get(room)!.State!.UserOverrideFor("main", ben.Id).Deny == RoomPermissions.SendMessages);
        // The room takes no message from someone denied sending there, his own copy neither.
        await ben.Rooms.SendAsync(room, "main", "may I?");
        Assert.DoesNotContain(ben.Rooms.Get(room)!.State!.Messages, m => m.Text == "may I?");

        // Someone below the owner can't remove her; she can remove him.
        Assert.NotNull(await ben.Rooms.KickAsync(room, ana.Id));
        Assert.Null(await ana.Rooms.KickAsync(room, ben.Id));
        Assert.False(Ana().IsMember(ben.Id));
    }
}
