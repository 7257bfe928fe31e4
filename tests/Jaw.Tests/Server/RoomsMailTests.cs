/*
 * Starts real nodes from ClientEndpointTests in folders under _root and puts people on them
 * through the client-side Person helper. It then checks rooms, direct messages, device linking,
 * public room listings, mailboxes, and the node's refusals of room requests, end to end.
 * StartAsync and JoinAsync both add what they open to _open, which also numbers the node folders.
 * DisposeAsync closes everything in reverse order before deleting the folder. Delivery between
 * clients runs on its own, so tests wait with Person.Until before checking what a second person
 * sees.
 */
using System.Net;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Core.Rooms;
using Jaw.Server.Objects;
using Jaw.Server.Peers;
using Jaw.Tests.ClientUI;
using Node = Jaw.Tests.Server.ClientEndpointTests.Node;

namespace Jaw.Tests.Server;

// Nodes on 127.0.0.1 as ClientEndpointTests starts them (client, peer and link doors), with people on them through the
// client's own NodeConnection, RoomService, Messenger and DeviceLinker.
public sealed class RoomsMailTests : IAsyncLifetime
{
    /// <summary>
    /// A temporary folder per test instance; each node gets a subfolder, and DisposeAsync deletes
    /// the tree.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("jaw-rooms-").FullName;
    /// <summary>
    /// Nodes, people and extra connections, in the order they were opened.
    /// </summary>
    private readonly List<IAsyncDisposable> _open = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Reverse order closes people and connections before the nodes they were opened on.
        foreach (var open in Enumerable.Reverse(_open))
            await open.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task TwoPeopleOnANodeMakeARoomTalkInItAndReadItsOlderHistory()
    {
        // The posting limit is set high enough that the burst of sends below stays within it.
        var node = await StartAsync(new() { ["Jaw:Rooms:MaxPostsPerMinute"] = "1000" });
        var ana = await JoinAsync(node, "Ana");
        var ben = await JoinAsync(node, "Ben");
        // Ben is invited at creation, so the room appears for him before he has accepted.
        var room = await ana.Rooms.CreateAsync("Team", "", RoomKind.MultiChannel, RoomVisibility.Private, [ben.Id]);
        await Person.Until(() => ben.Rooms.Get(room) is not null);
        // AcceptInviteAsync returns null when it succeeds.
        Assert.Null(await ben.Rooms.AcceptInviteAsync(room));
        await Person.Until(() => ana.Rooms.Get(room)!.State!.IsMember(ben.Id));

        Assert.Null(await ana.Rooms.SendAsync(room, "main", "hello Ben"));
        await Person.Until(() => Said(ben, room, "hello Ben"));
        Assert.Null(await ben.Rooms.SendAsync(room, "main", "hi Ana"));
        await Person.Until(() => Said(ana, room, "hi Ana"));

        // More than a page of it: read from the start, page after page, all of it comes back.
        for (var i = 0; i < RoomMessages.MaxItemsPerFrame; i++)
            Assert.Null(await ana.Rooms.SendAsync(room, "main", $"line {i}"));
        var (pages, items) = (0, 0);
        // Starts at 0 and follows each page's Next until an empty page comes back, counting pages
        // and entries.
        for (ulong from = 0; (await ben.Connection.FetchRoomAsync(room, from)).RoomItems is { Entries.Count: > 0 } page; from = page.Next)
            (pages, items) = (pages + 1, items + page.Entries.Count);
        Assert.True(pages > 1);
        // Paging returns every item the node's store holds for the room, no more and no fewer.
        Assert.Equal(node.Get<ObjectStore>().Ids(room).Count, items);
        // The last line sent must also reach Ben's own room view.
        await Person.Until(() => Said(ben, room, $"line {RoomMessages.MaxItemsPerFrame - 1}"));
    }

    [Fact]
    public async Task ADirectMessageReachesSomeoneOnTheSameNodeAndSomeoneOnAnother()
    {
        var (a, b) = (await StartAsync(), await StartAsync());
        // A needs B's node record before it can dial B.
        a.Get<RecordDirectory<NodeId, NodeRecord>>().Merge(b.Get<LocalNode>().Record);
        Assert.True(await a.Get<PeerConnector>().EnsureConnectedAsync(b.Id, CancellationToken.None));
        var ana = await JoinAsync(a, "Ana");
        var ben = await JoinAsync(a, "Ben");
        var bo = await JoinAsync(b, "Bo");
        // Each node learns the other's accounts over the peer link.
        await Person.Until(() => a.Get<RecordDirectory<UserId, DeviceList>>().TryGet(bo.Id, out _)
                                 && b.Get<RecordDirectory<UserId, DeviceList>>().TryGet(ana.Id, out _));

        // Ben is on A with Ana and Bo is on B. For each, Ana's first message arrives as a request,
        // and the text shows only after it is accepted.
        foreach (var (to, text) in new[] { (ben, "hi Ben"), (bo, "hi Bo") })
        {
            Assert.Null(await ana.Messenger.SendAsync(to.Id, text));
            await Person.Until(() => to.Messenger.Requests.Contains(ana.Id));
            Assert.Null(await to.Messenger.AcceptRequestAsync(ana.Id));
            await Person.Until(() => to.Messenger.Get(ana.Id)?.Messages.Any(m => m.Text == text) == true);
        }
    }

    [Fact]
    public async Task ADeviceLinkOfferAndItsReplyPassThroughTheNode()
    {
        var node = await StartAsync();
        var ana = await JoinAsync(node, "Ana");
        // The home-node memory records this node so the linker can serve as the existing device on
        // Ana's account.
        var home = new HomeNodeMemory(ana.Identity, ana.Store);
        await home.SaveAsync(node.Endpoint, node.Id);
        // One linker plays both devices: the new one only needs the meeting node, the old one its account.
        var linker = new DeviceLinker(ana.Identity, ana.Connection, ana.Messenger, ana.Rooms, home);

        // StartAsync takes the meeting node's address and the new device's name.
        var (link, error) = await linker.StartAsync(node.Endpoint.ToString(), "Phone");
        Assert.Null(error);
        // Before any approval, polling reports nothing to collect.
        Assert.False(await linker.PollAsync(link!));
        var (offer, problem) = await linker.FetchOfferAsync(link!.Code);
        Assert.Null(problem);
        // ApproveAsync returns null when it succeeds, after which the poll completes and carries
        // Ana's account.
        Assert.Null(await linker.ApproveAsync(link.Code, offer!));
        Assert.True(await linker.PollAsync(link));
        Assert.Equal(ana.Id, link.Bundle!.User);

        // A reply needs an offer waiting under its id.
        using var http = new HttpClient();
        // A reply is sent under an id that no offer was made under.
        using var stray = await http.PutAsync($"http://127.0.0.1:{node.Endpoint.Port}/api/link/00ff/reply", new ByteArrayContent([1]));
        Assert.Equal(HttpStatusCode.Conflict, stray.StatusCode);
    }

    [Fact]
    public async Task APublicRoomIsListedFoundBySearchAndPinnedOnlyByAnOwner()
    {
        // The owner identity is made before the node so its id can go into Jaw:Owners; JoinAsync
        // then reuses it for Ana.
        var owner = await Person.CreateAsync("Ana");
        var node = await StartAsync(new() { ["Jaw:Owners"] = owner.UserId!.ToString() });
        var ana = await JoinAsync(node, "Ana", owner);
        var bo = await JoinAsync(node, "Bo");
        var room = await ana.Rooms.CreateAsync("Knitting Circle", "yarn", RoomKind.MultiChannel, RoomVisibility.Public,
            description: "Patterns and help", tags: ["crafts"]);

        Assert.Contains((await bo.Rooms.ListRoomsAsync()).Listings, l => l.Id == room);
        // The two search words match the room's name and its tag, and a word found in neither
        // returns nothing.
        Assert.Equal(room, Assert.Single(await bo.Rooms.SearchAsync("knitting crafts")).Id);
        Assert.Empty(await bo.Rooms.SearchAsync("chess"));

        // A non-owner gets the refusal text back instead of null.
        Assert.Equal("Only this node's owners can pin rooms.", await bo.Rooms.PinAsync(room, true));
        Assert.Null(await ana.Rooms.PinAsync(room, true));
        Assert.Equal(new[] { room }, (await bo.Rooms.ListRoomsAsync()).Pinned);
    }

    [Fact]
    public async Task ADeliveryToAFullMailboxIsRefusedUntilItsDeviceReads()
    {
        var owner = await Person.CreateAsync("Ana");
        var node = await StartAsync(new()
        {
            ["Jaw:Owners"] = owner.UserId!.ToString(),
            ["Jaw:Mailboxes:MaxItemsPerDevice"] = "10",
        });
        var ana = await JoinAsync(node, "Ana", owner);
        var ben = await JoinAsync(node, "Ben");
        // Ben's device reads nothing for now, so what comes for it waits.
        ben.Messenger.Stop();
        // Deliveries are addressed to Ben's one device by its public key.
        var device = ben.Identity.Device!.DeviceKey.PublicKey;
        Task<NodeReply> Deliver() => ana.Connection.DeliverAsync(ben.Id, device, [1, 2, 3]);

        // Ten deliveries fill the device's limit of 10.
        for (var i = 0; i < 10; i++)
            Assert.True((await Deliver()).Ok);
        var full = await Deliver();
        Assert.Equal((ClientStatus.Refused, "That device's mailbox is full."), (full.Status, full.Message));
        // Ana's own device is not one of Ben's, so the node answers NotFound rather than storing
        // the delivery.
        Assert.Equal(ClientStatus.NotFound, (await ana.Connection.DeliverAsync(ben.Id, ana.Identity.Device!.DeviceKey.PublicKey, [1])).Status);
        var info = (await ana.Connection.GetMailboxSettingsAsync())!;
        // Ana, an owner, sees the limit of 10, one mailbox in use, and 30 bytes: ten deliveries of
        // 3 bytes each, with nothing from the refused one.
        Assert.Equal((10, 1, 30L), (info.Current.ItemsPerDevice, info.Mailboxes, info.BytesUsed));
        // Ben is not an owner, so he gets no settings at all.
        Assert.Null(await ben.Connection.GetMailboxSettingsAsync());

        var waiting = await ben.Connection.FetchMailboxAsync();
        Assert.Equal(10, waiting.Count);
        // Acknowledging one waiting item frees a place, and the next delivery is accepted.
        Assert.True((await ben.Connection.AckAsync([waiting[0].Id])).Ok);
        Assert.True((await Deliver()).Ok);
    }

    [Fact]
    public async Task RoomRequestsNeedAnAccountHereAHostedRoomItsHeaderAndARoomNotDeleted()
    {
        var node = await StartAsync();
        var ana = await JoinAsync(node, "Ana");
        using var eve = await Person.CreateAsync("Eve");
        // Eve connects with her own device but never registers on this node.
        var stranger = new NodeConnection(new ClientWebSocketConnector());
        _open.Add(stranger);
        Assert.True(await stranger.ConnectAsync(node.Endpoint, eve.Device!, node.Id));

        // Makes an id for a room that was never created, so no node hosts it.
        var (room, _) = SealedObjectId.New(ana.Id, eve.Device!.DeviceKey.PublicKey);
        Assert.Equal(ClientStatus.NotRegistered, (await stranger.HostRoomAsync(room, [])).Status);
        var request = RoomKeyRequest.Create(room, ana.Id, ana.Identity.Device!.DeviceKey, DateTimeOffset.UtcNow).ToItem();
        // Checks come in order: first the room must be hosted here, then its header must be
        // present.
        Assert.Equal("Ask this node to host the room first.", (await ana.Connection.PostRoomItemAsync(request)).Message);
        Assert.True((await ana.Connection.HostRoomAsync(room, [])).Ok);
        Assert.Equal("This node doesn't have this object's header yet.", (await ana.Connection.PostRoomItemAsync(request)).Message);

        var deleted = await ana.Rooms.CreateAsync("Old", "", RoomKind.MultiChannel, RoomVisibility.Private);
        Assert.Null(await ana.Rooms.DeleteAsync(deleted));
        // Once deleted, a room cannot be hosted again.
        var again = await ana.Connection.HostRoomAsync(deleted, []);
        Assert.Equal((ClientStatus.Refused, "This room was deleted."), (again.Status, again.Message));
    }

    private static bool Said(Person who, SealedObjectId room, string text) =>
        who.Rooms.Get(room)?.State?.Messages.Any(m => m.Text == text) == true;

    private async Task<Node> StartAsync(Dictionary<string, string?>? settings = null)
    {
        // Folders are numbered by how much is already open; the first node gets "node0", and a
        // node started after two joins gets "node3".
        var node = await Node.StartAsync(Path.Combine(_root, $"node{_open.Count}"), settings ?? []);
        _open.Add(node);
        return node;
    }

    private async Task<Person> JoinAsync(Node node, string name, IdentityService? identity = null)
    {
        // Passing an identity lets a person join under one made earlier, such as a node owner.
        var person = await Person.StartAsync(node.Endpoint, node.Id, name, identity);
        _open.Add(person);
        return person;
    }
}
