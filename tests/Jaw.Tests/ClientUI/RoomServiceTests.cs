/*
 * Drives RoomService against a TestNode with one, two or three people. It covers the message
 * lifecycle, invitations, roles and per-user channel permissions, leaving and kicking, channels,
 * uploading a file in pieces with progress reports, and a post retried after the node asked for
 * the room to be hosted. Calls return null on success and an error text otherwise.
 */
using Jaw.Client.UI.Messaging;
using Jaw.Core.Protocol;
using Jaw.Core.Rooms;

namespace Jaw.Tests.ClientUI;

public class RoomServiceTests
{
    [Fact]
    public async Task RoomMessagesAreSentEditedPinnedAndDeleted()
    {
        await using var node = new TestNode();
        await using var ana = await Person.StartAsync(node, "Ana");
        var room = await ana.Rooms.CreateAsync("Team", "", RoomKind.MultiChannel, RoomVisibility.Private);
        RoomState State() => ana.Rooms.Get(room)!.State!;

        Assert.Null(await ana.Rooms.SendAsync(room, "main", "hello"));
        // No waiting is needed: Ana's own state holds the message as soon as SendAsync returns.
        var sent = Assert.Single(State().Messages);
        Assert.Null(await ana.Rooms.EditAsync(room, sent.Id, "hello there"));
        Assert.True(State().Message(sent.Id)!.Edited);

        Assert.Null(await ana.Rooms.PinMessageAsync(room, "main", sent.Id, true));
        Assert.True(State().IsPinned("main", sent.Id));
        Assert.Null(await ana.Rooms.DeleteAsync(room, sent.Id));
        // Deleting removes the message outright, even though it was pinned.
        Assert.Empty(State().Messages);
    }

    [Fact]
    public async Task InvitedPeopleJoinReadGetRolesAndLeaveOrAreKicked()
    {
        await using var node = new TestNode();
        await using var ana = await Person.StartAsync(node, "Ana");
        await using var ben = await Person.StartAsync(node, "Ben");
        await using var cy = await Person.StartAsync(node, "Cy");
        var room = await ana.Rooms.CreateAsync("Team", "", RoomKind.MultiChannel, RoomVisibility.Private, [ben.Id, cy.Id]);
        RoomState Ana() => ana.Rooms.Get(room)!.State!;

        // The invitation's keys reach each through their mailbox; joining is theirs to do.
        foreach (var invited in new[] { ben, cy })
        {
            // Each invited person has to accept on their own; Ana's view changes only once the
            // join reaches her.
            await Person.Until(() => invited.Rooms.Get(room) is not null);
            Assert.Null(await invited.Rooms.AcceptInviteAsync(room));
            await Person.Until(() => Ana().IsMember(invited.Id));
        }
        Assert.Null(await ana.Rooms.SendAsync(room, "main", "welcome"));
        await Person.Until(() => ben.Rooms.Get(room)?.State?.Messages.Any(m => m.Text == "welcome") == true);

        Assert.Null(await ana.Rooms.AssignRolesAsync(room, ben.Id, ["moderator"]));
        Assert.Contains(Ana().RolesOf(ben.Id), r => r.Id == "moderator");
        // For channel main this allows nothing extra and denies SendMessages to Ben alone.
        Assert.Null(await ana.Rooms.SetUserPermissionsAsync(room, "main", ben.Id, RoomPermissions.None, RoomPermissions.SendMessages));
        // The wait is on Ben's own state, so the denial is in effect on his side before he tries
        // to send.
        await Person.Until(() => ben.Rooms.Get(room)!.State!.UserOverrideFor("main", ben.Id).Deny == RoomPermissions.SendMessages);
        // The room takes no message from someone denied sending there, his own copy neither.
        await ben.Rooms.SendAsync(room, "main", "may I?");
        // SendAsync's result is ignored; what matters is that Ben's own room state does not hold
        // the text.
        Assert.DoesNotContain(ben.Rooms.Get(room)!.State!.Messages, m => m.Text == "may I?");

        await ben.Rooms.LeaveAsync(room);
        await Person.Until(() => !Ana().IsMember(ben.Id));
        // Someone below the owner can't remove her; she can remove him.
        Assert.NotNull(await cy.Rooms.KickAsync(room, ana.Id));
        Assert.Null(await ana.Rooms.KickAsync(room, cy.Id));
        Assert.False(Ana().IsMember(cy.Id));
    }

    [Fact]
    public async Task ChannelsAreCreatedRenamedAndDeleted()
    {
        await using var node = new TestNode();
        await using var ana = await Person.StartAsync(node, "Ana");
        var room = await ana.Rooms.CreateAsync("Team", "", RoomKind.MultiChannel, RoomVisibility.Private);
        RoomState State() => ana.Rooms.Get(room)!.State!;

        // "Design Notes" is reached below as the id "designnotes", and "Files" as "files", so ids
        // come out lower-cased with the space removed.
        Assert.Null(await ana.Rooms.CreateChannelAsync(room, "Design Notes"));
        Assert.Null(await ana.Rooms.CreateChannelAsync(room, "Files", ChannelKind.Worktree));
        Assert.Equal(ChannelKind.Worktree, State().Channel("files")!.Kind);
        // A Worktree channel also gets worktree state in the room.
        Assert.NotNull(State().Worktree("files"));
        // Used on an existing id, AddChannelAsync sets its name and topic, as the next assertion
        // reads back.
        Assert.Null(await ana.Rooms.AddChannelAsync(room, "designnotes", "Design", "what we draw"));
        Assert.Equal(("Design", "what we draw"), (State().Channel("designnotes")!.Name, State().Channel("designnotes")!.Topic));
        Assert.Null(await ana.Rooms.DeleteChannelAsync(room, "designnotes"));
        Assert.Null(State().Channel("designnotes"));
    }

    [Fact]
    public async Task AFileGoesUpInPiecesAndComesBackWhole()
    {
        await using var node = new TestNode();
        await using var ana = await Person.StartAsync(node, "Ana");
        await using var ben = await Person.StartAsync(node, "Ben");
        var room = await ana.Rooms.CreateAsync("Team", "", RoomKind.MultiChannel, RoomVisibility.Private);
        // 1,300,000 random bytes go up as three pieces, as the progress list shows.
        var data = System.Security.Cryptography.RandomNumberGenerator.GetBytes(1_300_000);

        var progress = new List<(int, int)>();
        Assert.Null(await ana.Rooms.SendFileAsync(room, "main", "the plan", "plan.bin", "application/octet-stream",
            data, [], 0, 0, (done, all) => progress.Add((done, all))));
        // Progress is reported after each piece as (done, total).
        Assert.Equal([(1, 3), (2, 3), (3, 3)], progress);
        var file = Assert.Single(Assert.Single(ana.Rooms.Get(room)!.State!.Messages).Event.Files);
        // Ben reads the file back through his own connection, using the file reference taken from
        // Ana's message.
        Assert.Equal(data, await ben.Rooms.GetFileAsync(file));

        // A piece the node won't keep stops the upload with its words, and nothing is posted.
        node.Answer = f => f.Type == FrameType.PutPiece ? TestNode.Status(ClientStatus.Refused, "Full.") : node.Serve(f);
        // The node's refusal text comes back as the result.
        Assert.Equal("Full.", await ana.Rooms.SendFileAsync(room, "main", "", "b.bin", "", [1, 2, 3], [], 0, 0));
        // Still one message, because a failed upload posts nothing.
        Assert.Single(ana.Rooms.Get(room)!.State!.Messages);
    }

    [Fact]
    public async Task APostToANodeNotHostingTheRoomHostsItAndTriesAgain()
    {
        await using var node = new TestNode();
        await using var ana = await Person.StartAsync(node, "Ana");
        var room = await ana.Rooms.CreateAsync("Team", "", RoomKind.MultiChannel, RoomVisibility.Private);
        var refused = 0;
        // refused++ == 0 is true only for the first PostRoomItem, so the first post is refused and
        // the retry is served.
        node.Answer = f => f.Type == FrameType.PostRoomItem && refused++ == 0
            ? TestNode.Status(ClientStatus.NotFound, "Ask this node to host the room first.")
            : node.Serve(f);
        // This is a baseline, because creating the room may already have sent HostRoom frames.
        var hosted = node.Requests.Count(f => f.Type == FrameType.HostRoom);

        Assert.Null(await ana.Rooms.SendAsync(room, "main", "hello"));
        // Exactly one more HostRoom frame was sent, between the refused post and the retry that
        // went through.
        Assert.Equal(hosted + 1, node.Requests.Count(f => f.Type == FrameType.HostRoom));
    }
}
