/*
 * Runs a node from its own Program with the first identity as owner. That owner packages the poll
 * template, signs it, installs it on the node and lists it. The test then creates a private
 * multi-channel room with an app channel in room-pseudonym mode, opens the channel and acts once.
 * A second person is invited and accepts, which makes the channel enter a new epoch. Reopening the
 * channel must still show the earlier action counted. Everything opened is tracked in _open and
 * disposed in reverse order.
 */
using Jaw.AppKit;
using Jaw.Client.UI.Files;
using Jaw.Client.UI.NodeApps;
using Jaw.Core.Crypto;
using Jaw.Core.Files;
using Jaw.Core.NodeApps;
using Jaw.Core.Rooms;
using Jaw.Tests.Server;

namespace Jaw.Tests.ClientUI;

// An app channel against the node's own Program, with the owner's app installed and listed there.
public sealed class AppChannelTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets a fresh temporary folder for the node's data and the template files;
    /// DisposeAsync deletes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("jaw-appchannel-").FullName;
    /// <summary>
    /// Disposed last-added first, so the people and the app client close before the node they use.
    /// </summary>
    private readonly List<IAsyncDisposable> _open = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var open in Enumerable.Reverse(_open))
            await open.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task OpenedAgainAfterAMemberJoinedTheSharedSessionCarriesOverToTheChannelsNewEpoch()
    {
        var identity = await Person.CreateAsync("Ana");
        // Jaw:Owners names the identity's user id, the same identity that then signs and installs
        // the app.
        var node = new NodeStartTests.StartedNode(Path.Combine(_root, "node"), new() { ["Jaw:Owners"] = identity.UserId!.ToString() });
        _open.Add(node);
        var ana = await Person.StartAsync(node.Endpoint, node.Id, "Ana", identity);
        var ben = await Person.StartAsync(node.Endpoint, node.Id, "Ben");
        _open.AddRange([ana, ben]);
        Templates.Create("poll", Path.Combine(_root, "poll"));
        var files = Directory.GetFiles(Path.Combine(_root, "poll")).Select(f => new PackageEntry(Path.GetFileName(f), File.ReadAllBytes(f))).ToList();
        var (package, _) = await new SignedFiles(identity, ana.Connection).PackageAsync("Poll", "1.0", files);
        // The install reply's Message is parsed as the app's public key, which the listing and the
        // channel then refer to.
        var app = PublicKey.Parse((await ana.Connection.InstallNodeAppAsync(package!)).Message);
        Assert.True((await ana.Connection.SetNodeAppListedAsync(app, true)).Ok);
        var room = await ana.Rooms.CreateAsync("Lunch", "", RoomKind.MultiChannel, RoomVisibility.Private);
        // Like the other room calls in these tests, a null result is asserted as success.
        Assert.Null(await ana.Rooms.CreateAppChannelAsync(room, "lunch", app, SessionMode.RoomPseudonyms));
        var channel = ana.Rooms.Get(room)!.State!.Channel("lunch")!;
        var apps = new AppChannelClient(ana.Connection, ana.Rooms, new NodeAppClient(ana.Connection, identity, ana.Store), ana.Store);
        _open.Add(apps);

        var (opened, error) = await apps.OpenAsync(ana.Rooms.Get(room)!, channel);
        Assert.True(opened is not null, error);
        // Acts once on the opened screen with the "vote-0" action and no inputs; the returned
        // result must carry a screen.
        Assert.NotNull((await apps.ActAsync(ana.Rooms.Get(room)!, channel, ScreenAction.Build(opened, "vote-0", new Dictionary<string, InputValue>()))).Screen);
        Assert.Null(await ana.Rooms.InviteAsync(room, ben.Id));
        await Person.Until(() => ben.Rooms.Get(room) is not null);
        Assert.Null(await ben.Rooms.AcceptInviteAsync(room));
        // The second person's joining is seen once the owner's room holds more than one epoch for
        // the "lunch" channel.
        await Person.Until(() => ana.Rooms.Get(room)!.Epochs.Count(e => e.IsChannel && e.Channel == "lunch") > 1);

        var (carried, _) = await apps.OpenAsync(ana.Rooms.Get(room)!, channel);
        // Walk yields every element of the screen. A ProgressElement labelled "Pizza: 1" shows
        // that the action taken before the new epoch still counts.
        Assert.Contains(carried!.Walk().Select(w => w.element).OfType<ProgressElement>(), p => p.Label == "Pizza: 1");
    }
}
