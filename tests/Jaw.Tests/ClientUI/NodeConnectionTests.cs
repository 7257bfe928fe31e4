/*
 * Runs a real NodeConnection over a WebSocket against an in-process TestNode to check the connect
 * handshake, where answers, refusals and pushes go, how a node that fails to prove itself or has
 * changed is handled, and when history restore is asked for. Each test builds its own node and
 * connection and disposes both through await using. Tests steer the node by setting node.Answer, a
 * function from request frame to reply frame, and then read node.Requests to see what the
 * connection actually sent.
 */
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Protocol;

namespace Jaw.Tests.ClientUI;

public class NodeConnectionTests
{
    /// <summary>
    /// Each test gets a fresh connection with a real ClientWebSocketConnector, so frames cross an
    /// actual socket to the TestNode.
    /// </summary>
    static NodeConnection Connection() => new(new ClientWebSocketConnector());

    [Fact]
    public async Task ConnectsProvingTheDeviceThenRoutesAnswersRefusalsAndPushes()
    {
        await using var node = new TestNode();
        await using var connection = Connection();
        using var device = LocalDevice.CreateFor(SigningKeyPair.Generate(), "Ana");
        // Passing node.Record.Id makes the connect also check which node answered; ProvenDevice
        // then shows the node saw this device's key proven.
        Assert.True(await connection.ConnectAsync(node.Endpoint, device, node.Record.Id));
        Assert.Equal(ConnectionState.Connected, connection.State);
        Assert.Equal(device.DeviceKey.PublicKey, node.ProvenDevice);
        // A TestNode with its default features advertises Files, as this assertion relies on.
        Assert.True(connection.Supports(NodeFeatures.Files));

        // A typed answer fills its field; a Response frame is a refusal with the node's words.
        node.Answer = f => f.Type == FrameType.GetFileLimits
            ? new Frame(FrameType.FileLimits, 0, FileMessages.Encode(new FileMessages.Limits(5_000_000)))
            : TestNode.Status(ClientStatus.Refused, "No room.");
        // GetFileLimits gets a typed FileLimits frame back, while PutPiece below falls through to
        // the Refused status.
        Assert.Equal(5_000_000, (await connection.GetFileLimitsAsync())!.MaxFileBytes);
        var put = await connection.PutPieceAsync(10, new byte[10]);
        // A refusal is not thrown: it comes back as Ok false together with the node's own message.
        Assert.Equal((false, "No room."), (put.Ok, put.Message));
        // The request still reached the node carrying the size 10, so the refusal came from the
        // node and not from a check in the client.
        Assert.Equal(10, FileMessages.DecodePut(node.Requests[^1].Body).FileSize);

        // A push is routed to its event, not taken for an answer.
        var pushed = new TaskCompletionSource<IReadOnlyList<MailboxMessages.Item>>();
        // TrySetResult keeps a second push from throwing inside the handler.
        connection.MailboxItemsPushed += items => pushed.TrySetResult(items);
        // This frame arrives unasked, so it must go to MailboxItemsPushed instead of being matched
        // to a waiting request.
        await node.PushAsync(new Frame(FrameType.MailboxPush, 0,
            MailboxMessages.Encode(new MailboxMessages.Items([new MailboxMessages.Item(7, [1, 2])]))));
        // The five-second bound makes a push sent to the wrong place fail the test instead of
        // hanging it.
        Assert.Equal(7ul, Assert.Single(await pushed.Task.WaitAsync(TimeSpan.FromSeconds(5))).Id);
    }

    [Fact]
    public async Task ALinkedDeviceProvesItsDeviceKey()
    {
        await using var node = new TestNode();
        await using var connection = Connection();
        // A linked device has a user id from a separate key plus its own device signing and
        // encryption keys.
        using var device = LocalDevice.CreateLinked(new Jaw.Core.Identity.UserId(SigningKeyPair.Generate().PublicKey),
            SigningKeyPair.Generate(), EncryptionKeyPair.Generate(), "Phone");
        Assert.True(await connection.ConnectAsync(node.Endpoint, device));
        // ProvenDevice is read only after the node signals Authenticated.
        await node.Authenticated.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(device.DeviceKey.PublicKey, node.ProvenDevice);
    }

    [Theory]
    [InlineData(true, false)]   // the finish is signed by a key the record doesn't name
    [InlineData(false, true)]   // another node than the one expected answers
    public async Task ANodeThatDoesNotProveItselfFailsTheConnection(bool wrongKey, bool otherExpected)
    {
        // With wrongKey the node signs its finish with a fresh key that its record does not name.
        await using var node = new TestNode { SignFinishWith = wrongKey ? SigningKeyPair.Generate() : null };
        await using var connection = Connection();
        using var device = LocalDevice.CreateFor(SigningKeyPair.Generate(), "Ana");
        // A null expected id checks no particular node, so in the wrongKey case only the signature
        // can fail the connect.
        var expected = otherExpected ? new Jaw.Core.Identity.NodeId(SigningKeyPair.Generate().PublicKey) : null;
        Assert.False(await connection.ConnectAsync(node.Endpoint, device, expected));
        // Either failure leaves the state Failed and no node recorded.
        Assert.Equal(ConnectionState.Failed, connection.State);
        Assert.Null(connection.Node);
    }

    [Fact]
    public async Task AnotherNodeAtARememberedAddressWaitsForThePersonsAnswer()
    {
        await using var connection = Connection();
        using var device = LocalDevice.CreateFor(SigningKeyPair.Generate(), "Ana");
        int port;
        await using (var first = new TestNode())
        {
            // The port is kept so that a second node can start at the same address later.
            port = first.Port;
            Assert.True(await connection.ConnectAsync(first.Endpoint, device));
            await connection.DisconnectAsync();
        }
        // The second node has the same endpoint but a different record, so its id differs from the
        // one remembered.
        await using var second = new TestNode(port: port);
        // The connect returns false and holds the new node's id in NodeChanged.Answered, leaving
        // the state Disconnected rather than Failed.
        Assert.False(await connection.ConnectAsync(second.Endpoint, device));
        Assert.Equal(second.Record.Id, connection.NodeChanged!.Answered);
        Assert.Equal(ConnectionState.Disconnected, connection.State);

        // Accepting needs only the device; the connection already holds the pending address and
        // node, and afterwards Node is the second one.
        Assert.True(await connection.AcceptNodeChangeAsync(device));
        Assert.Equal(second.Record.Id, connection.Node!.Id);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task OlderHistoryIsAskedOfANodeThatRestoresIt(bool restores)
    {
        await using var node = new TestNode();
        // An empty feature list takes HistoryRestore away, so the false case sees a node that does
        // not restore history.
        node.Features = restores ? [NodeFeatures.HistoryRestore] : [];
        // Any room id serves here; the node's answer echoes back the room it was asked about.
        var room = new Jaw.Core.Objects.SealedObjectId(new byte[Jaw.Core.Objects.SealedObjectId.Length]);
        // The answer echoes the requested room and Max, so Asked can be compared with the 50
        // passed below.
        node.Answer = f => f.Type == FrameType.RestoreRoomHistory
            ? new Frame(FrameType.RoomHistoryInfo, 0, RoomMessages.Encode(new RoomMessages.HistoryInfo(
                RoomMessages.DecodeHistoryRequest(f.Body).Room, 0, RoomMessages.DecodeHistoryRequest(f.Body).Max, 2)))
            : TestNode.Status(ClientStatus.Ok, "");
        await using var connection = Connection();
        using var device = LocalDevice.CreateFor(SigningKeyPair.Generate(), "Ana");
        Assert.True(await connection.ConnectAsync(node.Endpoint, device));

        var info = await connection.RestoreRoomHistoryAsync(room, 50);
        // When the node restores, Asked equals the 50 requested; otherwise the call returns null.
        Assert.Equal(restores ? 50 : null, info?.Asked);
        // Without the feature, no RestoreRoomHistory frame is sent at all.
        Assert.Equal(restores, node.Requests.Any(f => f.Type == FrameType.RestoreRoomHistory));
    }
}
