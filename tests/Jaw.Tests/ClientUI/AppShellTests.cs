/*
 * Drives the rendered app shell with bUnit against an in-process test node, with a second person
 * started on the same node as the chat partner. ShellAsync builds the state the shell tests share:
 * a created identity that is connected and registered at the node, a rendered AppShell, a private
 * multi-channel room with a voice channel, and a sent direct message. It waits until both rail
 * items show before returning. Press clicks a control by CSS selector or by exact button text,
 * retrying until the control appears, so tests can chain clicks across asynchronous re-renders.
 * The tests cover navigation to each view, home-list ordering, the audio panel while a recording
 * start is pending, and sending, editing, deleting and paging back messages.
 */
using Bunit;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Client.UI.Shell;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using Jaw.Core.Rooms;
using Microsoft.Extensions.DependencyInjection;

namespace Jaw.Tests.ClientUI;

public class AppShellTests
{
    /// <summary>
    /// One upper bound for every retrying wait here, because node round trips and re-renders finish
    /// asynchronously and each assertion is retried until it passes or this time runs out.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>Ana's client as Home hands it to AppShell: unlocked and registered at the node, with
    /// a chat with Ben and a room of her own, shown.</summary>
    static async Task<(BunitContext Client, IRenderedComponent<AppShell> Shell, SealedObjectId Room)> ShellAsync(TestNode node, Person ben)
    {
        var client = HomeTests.Client(new Person.MemoryKeyStore());
        var identity = client.Services.GetRequiredService<IdentityService>();
        await identity.CreateAsync("correct horse battery", "Ana");
        var connection = client.Services.GetRequiredService<NodeConnection>();
        // The connection must succeed before registration, which is sent over it; asserting each
        // step stops the test where setup fails rather than at a later timeout.
        Assert.True(await connection.ConnectAsync(node.Endpoint, identity.Device!, node.Record.Id));
        // Builds the user and device records for this node's id, stamped with the current time,
        // which RegisterAsync then submits.
        var (user, devices) = identity.Device!.BuildRegistration(node.Record.Id, DateTimeOffset.UtcNow);
        Assert.True((await connection.RegisterAsync(user, devices)).Ok);
        var shell = client.Render<AppShell>();
        // The shell must show its welcome text before the room and chat exist, so they reach it as
        // later updates rather than in its first render.
        shell.WaitForAssertion(() => Assert.Contains("Welcome to Jaw", shell.Markup), Wait);
        var rooms = client.Services.GetRequiredService<RoomService>();
        var room = await rooms.CreateAsync("Night Owls", "", RoomKind.MultiChannel, RoomVisibility.Private);
        // CreateChannelAsync and SendAsync signal success with null. The voice channel "Lounge" is
        // what the navigation theory later opens by its button text.
        Assert.Null(await rooms.CreateChannelAsync(room, "Lounge", ChannelKind.Voice));
        Assert.Null(await client.Services.GetRequiredService<Messenger>().SendAsync(ben.Id, "hi Ben"));
        // Every test presses .rail-item.person or .rail-item.room, so both must be rendered before
        // the shell is handed back.
        shell.WaitForElement(".rail-item.person", Wait);
        shell.WaitForElement(".rail-item.room", Wait);
        return (client, shell, room);
    }

    /// <summary>Presses a control, once it shows: a CSS selector, or "button:" and a button's text.</summary>
    static void Press(IRenderedComponent<AppShell> shell, string control) => shell.WaitForAssertion(() =>
        (control.StartsWith("button:", StringComparison.Ordinal)
            ? shell.FindAll("button").First(b => b.TextContent.Trim() == control["button:".Length..])
            : shell.Find(control)).Click(), Wait);

    /// <summary>
    /// Each row is a '|'-separated path of controls pressed in order, then a selector that must
    /// appear. For example, ".rail-item.room|button:🔊 Lounge" opens the room, presses the button
    /// whose trimmed text is "🔊 Lounge", and expects .voice-channel.
    /// </summary>
    [Theory]
    [InlineData(".rail-item.home", ".settings.home")]
    [InlineData("[title='New chat']", ".picker")]
    [InlineData(".rail-item.person", "input[placeholder='Message Ben']")]
    [InlineData(".rail-item.room", "input[placeholder='Message #general']")]
    [InlineData(".rail-item.room|[title='Room options']|button:Room settings", ".room-picture-setting")]
    [InlineData(".rail-item.room|button:🔊 Lounge", ".voice-channel")]
    [InlineData(".rail-item.person|.message-avatar", ".profile-card")]
    [InlineData("[title='Create a room']", "input[placeholder='e.g. Night Owls']")]
    [InlineData("[title='Browse public rooms']", ".browse")]
    [InlineData("[title='Apps']", ".apps")]
    [InlineData("[title='Timeline']", ".timeline-view")]
    [InlineData("[title='Settings']|button:Profile", ".copyable")]
    [InlineData("[title='Settings']|button:General", "input[type=checkbox]")]
    [InlineData("[title='Settings']|button:Security", "button.danger")]
    [InlineData("[title='Settings']|button:Home node", "dl")]
    [InlineData("[title='Settings']|button:Developer", ".file-button")]
    public async Task EveryViewOpensFromItsNavigation(string controls, string shown)
    {
        // The node advertises the default features plus Timelines and NodeAppAdverts, matching the
        // Timeline and Apps rows.
        await using var node = new TestNode { Features = [.. new TestNode().Features, NodeFeatures.Timelines, NodeFeatures.NodeAppAdverts] };
        await using var ben = await Person.StartAsync(node, "Ben");
        var (client, shell, _) = await ShellAsync(node, ben);
        // Declared last, the client is disposed first, before Ben and the node it is connected to.
        await using var _ = client;
        // Each starts elsewhere, so opening is what shows it.
        Press(shell, controls.StartsWith(".rail-item.home") ? "[title='Browse public rooms']" : ".rail-item.home");
        // Presses run one after another. Press retries each click until its control shows, so a
        // control that only appears after the previous click is still found.
        foreach (var control in controls.Split('|')) Press(shell, control);
        shell.WaitForElement(shown, Wait);
    }

    [Fact]
    public async Task AGroupChatWithANewerMessageIsListedAboveAnOlderChat()
    {
        await using var node = new TestNode();
        await using var ben = await Person.StartAsync(node, "Ben");
        var (client, shell, _) = await ShellAsync(node, ben);
        await using var _ = client;
        var rooms = client.Services.GetRequiredService<RoomService>();
        // The group chat and its message are made after the chat with Ben that ShellAsync opened,
        // so the group chat holds the newer message.
        var club = await rooms.CreateAsync("Book Club", "", RoomKind.SingleChannel, RoomVisibility.Private);
        Assert.Null(await rooms.SendAsync(club, "main", "first chapter tonight"));

        Press(shell, ".rail-item.home");
        // Index 0 is the top row of the home list; the wait retries until the list has re-sorted
        // after the new message.
        shell.WaitForAssertion(() => Assert.Contains("Book Club", shell.FindAll(".home-list .chat-row")[0].TextContent), Wait);
    }

    [Fact]
    public async Task WhileATestRecordingStartsNeitherTheMeterNorASecondRecordingCan()
    {
        // Renders only the audio settings panel, with no node, and answers its JS module calls
        // from bUnit's interop mocks.
        await using var client = HomeTests.Client(new Person.MemoryKeyStore());
        var audio = client.JSInterop.SetupModule("./_content/Jaw.Client.UI/jaw-audio.js");
        audio.Setup<bool>("canRecord").SetResult(true);
        // Any arguments to "devices" get the text "null".
        audio.Setup<string>("devices", _ => true).SetResult("null");
        // "start" is set up with no result, so its interop call never completes and the panel
        // stays in the state where the recording has begun.
        audio.Setup<string>("start", _ => true); // the browser hasn't answered yet
        var panel = client.Render<AudioSettingsPanel>();
        AngleSharp.Dom.IElement Button(string text) => panel.FindAll("button").Single(b => b.TextContent.StartsWith(text, StringComparison.Ordinal));

        panel.WaitForAssertion(() => Button("Record 3 seconds").Click(), Wait);
        // While the start is pending, the microphone meter button must be disabled.
        Assert.True(Button("Test microphone").HasAttribute("disabled"));
        // The record button now reads "Recording"; pressing it again must not invoke "start" a
        // second time.
        Button("Recording").Click();
        Assert.Single(audio.Invocations["start"]);
    }

    [Fact]
    public async Task TheMessageListShowsSendsEditsAndDeletesMessages()
    {
        await using var node = new TestNode();
        await using var ben = await Person.StartAsync(node, "Ben");
        var (client, shell, room) = await ShellAsync(node, ben);
        await using var _ = client;

        // A chat shows what comes in.
        Press(shell, ".rail-item.person");
        var ana = client.Services.GetRequiredService<IdentityService>().UserId!;
        // Ana's first message reaches Ben as a request. Only once it is there can he accept it and
        // reply, and the reply must then appear in the chat Ana has open.
        await Person.Until(() => ben.Messenger.Requests.Contains(ana));
        Assert.Null(await ben.Messenger.AcceptRequestAsync(ana));
        Assert.Null(await ben.Messenger.SendAsync(ana, "hi Ana"));
        shell.WaitForAssertion(() => Assert.Contains(shell.FindAll(".message-text"), m => m.TextContent == "hi Ana"), Wait);

        // In a room: send, edit, delete, each from the list and the composer.
        // The message shows before its send ends, and the send's end closes an edit or delete begun meanwhile.
        void SendIsOver() => shell.WaitForAssertion(() => Assert.Equal("Send", shell.Find(".composer button[type=submit]").TextContent), Wait);
        Press(shell, ".rail-item.room");
        shell.WaitForElement("input[placeholder='Message #general']", Wait).Input("hello owls");
        // Submitting the form, rather than clicking its button, runs the composer's submit handler
        // directly.
        shell.Find(".composer form").Submit();
        shell.WaitForAssertion(() => Assert.Equal("hello owls", shell.Find(".message-text").TextContent), Wait);
        // The submit button reads "Send" again only when the send has finished; the edit below
        // starts only after that.
        SendIsOver();
        var rooms = client.Services.GetRequiredService<RoomService>();
        RoomState State() => rooms.Get(room)!.State!;
        // The room's state must agree with the list: exactly one message, with the sent text.
        Assert.Equal("hello owls", Assert.Single(State().Messages).Text);

        Press(shell, "[title='Edit this message']");
        // Choosing edit switches the submit label to "Save" and loads the message into the
        // composer input.
        shell.WaitForAssertion(() => Assert.Equal("Save", shell.Find(".composer button[type=submit]").TextContent), Wait);
        shell.Find(".composer input").Input("hello night owls");
        shell.Find(".composer form").Submit();
        // A saved edit marks the message head "(edited)" and replaces the shown text.
        shell.WaitForAssertion(() => Assert.Contains("(edited)", shell.Find(".message-head").TextContent), Wait);
        Assert.Equal("hello night owls", shell.Find(".message-text").TextContent);
        SendIsOver();

        Press(shell, "[title='Delete this message']");
        // Delete asks for confirmation; the message goes only after "Delete it" is pressed, from
        // both the list and the room state.
        Press(shell, "button:Delete it");
        shell.WaitForAssertion(() => Assert.Empty(shell.FindAll(".message")), Wait);
        Assert.Empty(State().Messages);

        // At the top of the list, the other members are asked for older messages.
        client.JSInterop.SetupModule("./_content/Jaw.Client.UI/jaw-scroll.js").Setup<bool>("atOldest", _ => true).SetResult(true);
        // With the mocked "atOldest" answering true, a scroll counts as reaching the top and
        // starts a request for older messages. Ben is not a room member, so no online member has
        // any, and the notice must say so.
        shell.Find(".message-list").TriggerEvent("onscroll", EventArgs.Empty);
        shell.WaitForAssertion(() => Assert.Contains("No member who is online had older messages", shell.Find(".older-history").TextContent), Wait);
    }
}
