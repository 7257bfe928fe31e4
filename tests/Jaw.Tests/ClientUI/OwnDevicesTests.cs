/*
 * Sets up an accepted direct chat between Ana and Ben, then adds a second device to Ana's device
 * list on the node. It checks that her next message produces a sealed copy that only that new
 * device's keys can open.
 */
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Rooms;

namespace Jaw.Tests.ClientUI;

public class OwnDevicesTests
{
    [Fact]
    public async Task ADeviceLinkedAfterASendGetsACopyOfTheNext()
    {
        // Ben accepts Ana's request first, so the laptop is added to a chat that already exists.
        await using var node = new TestNode();
        await using var ana = await Person.StartAsync(node, "Ana");
        await using var ben = await Person.StartAsync(node, "Ben");
        Assert.Null(await ana.Messenger.SendAsync(ben.Id, "one"));
        await Person.Until(() => ben.Messenger.Requests.Contains(ana.Id));
        Assert.Null(await ben.Messenger.AcceptRequestAsync(ana.Id));
        await Person.Until(() => ben.Messenger.Get(ana.Id)?.Messages.Count == 1);

        // Ana's main device links a laptop, as DeviceLinker.ApproveAsync publishes it.
        using var laptopKey = SigningKeyPair.Generate();
        // The laptop's encryption key pair; the copy meant for it must open with this key.
        using var laptopBox = EncryptionKeyPair.Generate();
        var main = ana.Identity.Device!;
        var now = DateTimeOffset.UtcNow;
        // The new list names both the main device and the laptop and is signed by Ana's identity.
        // Its third argument is the clock in milliseconds plus one.
        var list = DeviceList.Create(main.Identity, [main.Certificate(now),
            DeviceCertificate.Create(main.Identity, laptopKey.PublicKey, laptopBox.PublicKey, now)],
            (ulong)now.ToUnixTimeMilliseconds() + 1, now);
        // Registering again with the same user record and the new list is what tells the node
        // about the laptop.
        Assert.True((await ana.Connection.RegisterAsync(main.BuildRegistration(node.Record.Id, now).Record, list)).Ok);

        var forLaptop = false;
        // The handler uses |= so that a later copy sealed for another device cannot reset the
        // flag. A copy counts only if it opens with the laptop's keys and carries "two".
        ben.Rooms.SealedCopiesReceived += (room, e, _) => forLaptop |=
            SealedCopies.TryOpenDirectMessage(e, (ana.Id, ben.Id), laptopBox, laptopKey.PublicKey, out var m) && m.Text == "two";
        Assert.Null(await ana.Messenger.SendAsync(ben.Id, "two"));
        await Person.Until(() => forLaptop);
    }
}
